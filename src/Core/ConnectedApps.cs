/*
 * Lists the connected apps and allows new ones, through the apps endpoint. CreateAppsList returns
 * a deferred component that fetches the apps matching the three flags and shows one row per app
 * with a Remove button. It also adds an Allow App button. Removing an app and allowing a new one,
 * through ShowAddApp, both refresh the same deferred list, which then reloads from the server.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Tesserae;
using TNT;
using static Tesserae.UI;

namespace Mosaik
{
    /// <summary>
    /// The apps connected to this workspace: external front ends and tools that call its API from
    /// their own address. An app must be allowed before it may do so.
    /// </summary>
    public static class ConnectedApps
    {
        /// <summary>One connected app as the server lists it.</summary>
        public sealed class AppInfo
        {
            public string UID { get; set; }
            public string Name { get; set; }
            public string Url { get; set; }
            public bool Allowed { get; set; }
            public bool Generic { get; set; }
            public bool Export { get; set; }
        }

        /// <summary>
        /// The list of apps chosen by the three flags (generic apps, export apps, allowed apps),
        /// with a button to allow a new app and one to remove each app.
        /// </summary>
        public static Task<IComponent> CreateAppsList(bool generic, bool export, bool allowed)
        {
            // Declared before it is assigned, so the lambdas inside the deferred body can call
            // list.Refresh.
            IDefer list = null;
            list = Defer(async () =>
            {
                // Each flag is sent as the string "true" or "false".
                var apps = await REQ.New("apps")
                    .WithParameter("generic", generic ? "true" : "false")
                    .WithParameter("export", export ? "true" : "false")
                    .WithParameter("allowed", allowed ? "true" : "false")
                    .GetAsync<AppInfo[]>();

                var stack = VStack().WS();

                // An empty answer shows a message, but the Allow App button is still added below
                // it.
                if (apps.Length == 0)
                {
                    stack.Add(TextBlock(T.t("No apps have been allowed yet.")).Secondary().PB(16));
                }

                // Rows are sorted by Name using the default comparer.
                foreach (var app in apps.OrderBy(a => a.Name))
                {
                    stack.Add(HStack().WS().AlignItemsCenter().PB(8).Children(
                        Icon(UIcons.ShieldCheck).PR(8),
                        TextBlock(app.Name).SemiBold().MinWidth(200.px()),
                        TextBlock(app.Url ?? "").Secondary().Grow(1),
                        Button(T.t("Remove")).SetIcon(UIcons.Trash).Danger()
                            .OnClickSpinWhile(async () =>
                            {
                                var response = await Dialog(T.t($"Remove the app '{app.Name}'? It will no longer be allowed to access this workspace."))
                                    .OkCancelAsync(b => b.SetText(T.t("Remove")).SetIcon(UIcons.Trash).Danger());
                                // Cancelling or dismissing the dialog leaves the app in place.
                                if (response != Tesserae.Dialog.Response.Ok)
                                    return;
                                // The app is deleted by its UID. If the request fails, the code
                                // that follows is skipped and the list is not refreshed.
                                await REQ.New("apps", app.UID).DeleteAsync();
                                Toast().Success(T.t($"App {app.Name} removed"));
                                list.Refresh();
                            })));
                }

                stack.Add(Button(T.t("Allow App")).Primary().SetIcon(UIcons.Add)
                    .OnClick(() => ShowAddApp(generic, export, () => list.Refresh())));

                return stack;
            });

            // The request runs inside the deferred component, so the returned task is already
            // complete when this method returns.
            return Task.FromResult<IComponent>(list.WS());
        }

        static void ShowAddApp(bool generic, bool export, Action onAdded)
        {
            var validator = Validator();
            var name = TextBox("").SetPlaceholder(T.t("App name")).Validation(Validation.NotEmpty, validator);
            var url = TextBox("").SetPlaceholder("https://app.example.com").Validation(tb =>
                Uri.TryCreate(tb.Text.Trim(), UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https")
                    ? null
                    : T.t("Enter the app's address, starting with http:// or https://"), validator);

            var modal = Modal(TextBlock(T.t("Allow App")).SemiBold()).ShowCloseButton().LightDismiss().MinWidth(500.px());

            var btnAdd = Button(T.t("Allow")).Primary().SetIcon(UIcons.Check)
                .OnClickSpinWhile(async () =>
                {
                    // Revalidating shows errors on fields the user never touched before the check.
                    validator.Revalidate();
                    if (!validator.IsValid)
                        return;

                    // A posted app always has Allowed set to true and no UID. The list's allowed
                    // flag is not passed on.
                    await REQ.New("apps")
                        .WithBody(new AppInfo { Name = name.Text.Trim(), Url = url.Text.Trim(), Allowed = true, Generic = generic, Export = export })
                        .PostAsync();

                    Toast().Success(T.t($"App {name.Text.Trim()} allowed"));
                    // The modal closes and the list refreshes only when the post succeeds. A
                    // failing post throws before this point, which leaves the modal open.
                    modal.Hide();
                    onAdded();
                });

            modal.Content(VStack().WS().Children(
                Label(T.t("Name")).Inline().AutoWidth().SetContent(name),
                Label(T.t("Address")).Inline().AutoWidth().SetContent(url)));
            modal.SetFooter(btnAdd);
            modal.Show();
        }
    }
}
