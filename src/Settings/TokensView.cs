/*
 * Lists, creates and revokes API tokens on a settings page. The constructor starts a load without
 * awaiting it. The load fills an observable list and sets a loaded flag, and the deferred area
 * redraws the rows from that list. Each row's revoke action asks for confirmation, deletes that
 * token on the server and reloads the list. NewToken is static and takes the scope and the
 * creation call as arguments. It opens a modal that collects a name, shows the returned secret
 * once and then calls the optional callback so the caller can refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using Tesserae;
using static Tesserae.UI;
using TNT;
using static H5.Core.dom;

namespace Mosaik.Settings
{
    /// <summary>
    /// The API tokens page: lists the tokens the server has issued, creates new ones and revokes
    /// them. A new token is shown once, when it is created.
    /// </summary>
    class TokensView : IComponent
    {
        /// <summary>One issued token as the server lists it; the token itself is never listed.</summary>
        public sealed class TokenInfo
        {
            /// <summary>
            /// Used as the last path segment of the delete request when the token is revoked.
            /// </summary>
            public string UID { get; set; }
            public string Name { get; set; }
            public string Scope { get; set; }
            /// <summary>
            /// Sort key for the list, newest first; rows show it converted to local time.
            /// </summary>
            public DateTimeOffset Created { get; set; }
        }

        /// <summary>
        /// Built once in the constructor; Render only renders it again.
        /// </summary>
        readonly IComponent _content;
        /// <summary>
        /// Starts empty and is cleared and refilled as a whole on every load, never edited row by
        /// row.
        /// </summary>
        readonly ObservableList<TokenInfo> _tokens = new ObservableList<TokenInfo>(Array.Empty<TokenInfo>());
        /// <summary>
        /// Lets RenderTokens tell "not loaded yet" apart from "the server has no tokens", since the
        /// list is empty in both cases. It is not observed itself, so it never triggers a redraw.
        /// </summary>
        readonly SettableObservable<bool> _loaded = new SettableObservable<bool>(false);

        public TokensView()
        {
            // Not awaited, so the first render runs with the loaded flag still false and shows the
            // loading text.
            LoadTokensAsync().FireAndForget();

            // The deferred area calls RenderTokens with the current list each time the list
            // changes, so every load redraws the whole area.
            _content = Mosaik.UI.SettingsPage(
                Mosaik.UI.SettingArea(T.t("API Tokens"),
                    Defer(_tokens, tokens => RenderTokens(tokens).AsTask()).WS()));
        }

        async Task LoadTokensAsync()
        {
            var tokens = await REQ.New("tokens").GetAsync<TokenInfo[]>();
            // The flag is set before the list is touched, so the redraw caused by Clear and
            // AddRange already sees it as true.
            _loaded.Value = true;
            _tokens.Clear();
            // Newest first: a token created on the 2nd is listed above one created on the 1st.
            _tokens.AddRange(tokens.OrderByDescending(t => t.Created));
        }

        IComponent RenderTokens(System.Collections.Generic.IReadOnlyList<TokenInfo> tokens)
        {
            // Rebuilt on every render. It passes the "API" scope and Tokens.CreateForLibrary to
            // NewToken, and its callback reloads the list so the new token appears.
            var btnNew = Button(T.t("Create API Token")).SetIcon(UIcons.Key).Primary()
                .OnClick(() => NewToken(T.t("API"), Tokens.CreateForLibrary, () => LoadTokensAsync().FireAndForget()));

            var stack = VStack().WS().Children(
                TextBlock(T.t("API tokens authenticate external connectors and scripts that access this workspace. Revoke a token to stop it from working.")).Secondary().PB(16));

            // Three states: still loading, loaded and empty, or one row per token.
            if (!_loaded.Value)
            {
                stack.Add(TextBlock(T.t("Loading...")));
            }
            else if (tokens.Count == 0)
            {
                stack.Add(TextBlock(T.t("No API tokens have been created yet.")).PB(16));
            }
            else
            {
                foreach (var token in tokens)
                {
                    // A blank or whitespace name shows the "Unnamed token" text and a null scope
                    // shows as empty text. The revoke button spins for the whole of RevokeAsync,
                    // including the time the confirmation dialog is open.
                    stack.Add(HStack().WS().AlignItemsCenter().PB(8).Children(
                        Icon(UIcons.Key).PR(8),
                        TextBlock(string.IsNullOrWhiteSpace(token.Name) ? T.t("Unnamed token") : token.Name).SemiBold().MinWidth(200.px()),
                        TextBlock(token.Scope ?? "").Secondary().MinWidth(100.px()),
                        TextBlock(T.t($"Created {token.Created.ToLocalTime():yyyy-MM-dd HH:mm}")).Secondary().Grow(1),
                        Button(T.t("Revoke")).SetIcon(UIcons.Trash).Danger()
                            .OnClickSpinWhile(() => RevokeAsync(token))));
                }
            }

            // Added after every branch, so the create button sits below the list in all three
            // states.
            stack.Add(btnNew);
            return stack;
        }

        async Task RevokeAsync(TokenInfo token)
        {
            var response = await Dialog(T.t($"Revoke the token '{token.Name}'? Anything using it will no longer be able to access this workspace."))
                .OkCancelAsync(b => b.SetText(T.t("Revoke")).SetIcon(UIcons.Trash).Danger());

            // Cancelling or closing the dialog gives a response other than Ok and leaves the token
            // in place.
            if (response != Tesserae.Dialog.Response.Ok)
                return;

            // If this request throws, the success toast and the reload below are skipped.
            await REQ.New("tokens", token.UID).DeleteAsync();
            Toast().Success(T.t("Token revoked"));
            // Reloads from the server instead of removing the row locally, so the page shows what
            // the server now holds.
            await LoadTokensAsync();
        }

        /// <summary>
        /// Asks for a name, has the server create a token through <paramref name="createToken"/>
        /// and shows the token it returns.
        /// </summary>
        public static void NewToken(string scope, Func<string, Task<string>> createToken, Action onCreated = null)
        {
            var modal = Modal(TextBlock(T.t($"New {scope} Token")).SemiBold()).ShowCloseButton().MinWidth(500.px());
            var validator = Validator();
            // The empty-name rule is attached to the validator, which the create button checks on
            // each click.
            var name = TextBox("").SetPlaceholder(T.t("Token name")).Validation(Validation.NotEmpty, validator);
            // Holds the name field at first; after a successful creation it is cleared and
            // refilled with the secret, so the name field disappears.
            var result = VStack().WS();

            // Local function that shares the modal, the result stack and onCreated with the rest
            // of NewToken.
            async Task CreateAsync(string tokenName)
            {
                string token;
                try
                {
                    token = await createToken(tokenName);
                }
                catch (Exception e)
                {
                    // On failure the exception message is shown in an error toast and the modal
                    // keeps its current content and footer.
                    Toast().Error(T.t("Failed to create token"), e.Message);
                    return;
                }

                // A null answer becomes empty text. Surrounding whitespace and double quotes are
                // removed, so a JSON string reply of "tok_1" with its quotes shows as tok_1.
                token = (token ?? "").Trim().Trim('"');
                result.Clear();
                result.Add(TextBlock(T.t("Your new token is shown below. Copy it now: it will not be shown again.")).PB(8));
                result.Add(TextBox(token).Disabled().WS());
                // Replaces the create button with a Done button that only hides the modal.
                modal.SetFooter(Button(T.t("Done")).Primary().OnClick(() => modal.Hide()));
                Toast().Success(T.t("Token created"));
                // Runs only after a successful creation; callers may pass null.
                onCreated?.Invoke();
            }

            var btnCreate = Button(T.t("Create")).Primary().SetIcon(UIcons.Key);
            btnCreate.OnClickSpinWhile(async () =>
            {
                // Validates again at click time, so an untouched empty name is caught before any
                // request is sent.
                validator.Revalidate();
                if (!validator.IsValid)
                    return;
                // Both controls are disabled before the request, so a second click cannot create a
                // second token while the first is pending.
                name.Disabled();
                btnCreate.Disabled();
                // The name is trimmed before it is sent: "  build " becomes "build".
                await CreateAsync(name.Text.Trim());
            });
            result.Add(Label(T.t("Name")).Inline().AutoWidth().SetContent(name));
            // The footer is set to the create button first and swapped for Done only after
            // success.
            modal.SetFooter(btnCreate);
            modal.Content(result);
            modal.Show();
        }

        public HTMLElement Render() => _content.Render();
    }
}
