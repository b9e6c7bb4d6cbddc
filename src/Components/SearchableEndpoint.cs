/*
 * Shows one code endpoint as a row in a searchable, grouped list, and opens an editor dialog where
 * it can be changed, tested, downloaded or deleted. The constructor builds the row and its group
 * text once, from the access flags and the compile status. EditAsync loads the endpoint from the
 * server and builds the dialog. Inside that dialog, Test, Download and Save share one local
 * cancellation source, so starting any of them cancels the run before it. Saving compiles the
 * code, then deletes the endpoint and recreates it at the same path. _onChange is invoked after a
 * successful delete or update so the owner can refresh.
 */
using H5;
using H5.Core;
using Mosaik.FrontEnd.Desktop;
using Mosaik.Helpers;
using Mosaik.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tesserae;
using TNT;
using UID;
using static H5.Core.es5;
using static TNT.T;

namespace Mosaik.Components
{
    public sealed class SearchableEndpoint : ISearchableGroupedItem
    {
        /// <summary>
        /// Declarations handed to the code editor for live error checking and completion when the
        /// endpoint uses the advanced interface, so names such as Graph, Q(), Body, Header and
        /// Logger resolve while editing.
        /// </summary>
        internal const string ExtraCodeForAdvancedAPI = @"
Mosaik.GraphDB.Safe.Graph Graph; 
Mosaik.GraphDB.Safe.Graph G; 
Mosaik.GraphDB.IQuery Query() => null; 
Mosaik.GraphDB.IQuery Q() => null; 
Mosaik.GraphDB.Safe.ChatAI ChatAI;
Mosaik.GraphDB.QueryTracker Tracker;
System.Threading.CancellationToken CancellationToken;
bool IsCancellationRequested;
System.Action ThrowIfCancellationRequested;
UID.UID128 UID(string uid) => default;
Microsoft.Extensions.Logging.ILogger Logger;
string Body;
Microsoft.AspNetCore.Http.IHeaderDictionary Header;
string GetDownloadTokenForFile(UID128 fileUID, TimeSpan validity) => null;
";
        /// <summary>
        /// Counterpart of the advanced declarations, used when UseSimpleInterface is true; it
        /// exposes the simple graph, Run, Body, Header and the node-based download token helper.
        /// </summary>
        internal const string ExtraCodeForSimpleAPI = @"
Curiosity.Library.SimpleGraph Graph;
Curiosity.Library.SimpleGraph G;
Curiosity.Library.IQueryResults Run(Action<Curiosity.Library.IQuery> query) => null;
string Body;
Microsoft.AspNetCore.Http.IHeaderDictionary Header;
string GetDownloadTokenForFile(Node fileNode, TimeSpan validity) => null;
";

        private readonly bool _isAdmin;
        private readonly bool _allowUnauthenticatedAccess;
        /// <summary>
        /// Invoked only after a successful delete or update; a failed attempt leaves it uncalled.
        /// </summary>
        private readonly Action _onChange;
        /// <summary>
        /// When false, the group text gets a compilation error suffix, so broken endpoints fall
        /// into their own group.
        /// </summary>
        private readonly bool _isCompiling;
        private readonly UID128 _uid;
        private readonly string _path;
        /// <summary>
        /// Used only for search matching; the editor loads fresh code from the server instead of
        /// using this value.
        /// </summary>
        private readonly string _code;
        /// <summary>
        /// Built once in the constructor and returned unchanged by every Render call.
        /// </summary>
        private readonly IComponent _rendered;
        private readonly string _group;

        /// <summary>
        /// Identity replacer: JSON.stringify keeps every key and value, so only the indentation of
        /// test output changes.
        /// </summary>
        private static JSON.stringifyFn jsonReplacerFn = (string k, object v) => v;

        public SearchableEndpoint(UID128 uid, string path, string code, bool isCompiling, bool isAdmin, bool allowUnauthenticatedAccess, Action onChange)
        {
            _uid = uid;
            _path = path;
            _code = code;
            _isCompiling = isCompiling;
            _isAdmin = isAdmin;
            _allowUnauthenticatedAccess = allowUnauthenticatedAccess;
            _onChange = onChange;          
            // The icon follows the same precedence as the group text: admin-only wins over
            // unauthenticated access, and a lock is the fallback.
            _rendered = UI.HStack().AlignItemsCenter().PL(8).WS().Children(
            UI.Button(_path).Tooltip(t("Click to Edit")).SetIcon(_isAdmin ? UIcons.Verified_user : _allowUnauthenticatedAccess ? UIcons.Lock_open : UIcons.Lock).MinWidth(200.px()).W(10.px()).Grow().Ellipsis().TextLeft().OnClickSpinWhile(EditAsync),
            UI.Button("").SetIcon(UIcons.Trash, "var(--tss-danger-background-color)").LessPadding().OnClickSpinWhile(DeleteAsync));
            // Example: an admin-only endpoint that fails to compile gets "Restricted to admin
            // users Compilation Error 🐞"; a compiling one with unauthenticated access gets just
            // "Unrestricted".
            _group = ((_isAdmin ? t("Restricted to admin users") : _allowUnauthenticatedAccess ? t("Unrestricted") : t("Restricted to users")) + (_isCompiling ? "" : " " + t("Compilation Error 🐞")));
           }

        /// <summary>
        /// Deletes only after the user answers Yes; any other answer does nothing, and a failed API
        /// call shows an error toast without calling _onChange.
        /// </summary>
        private async Task DeleteAsync()
        {
            Dialog.Response resp = await UI.Dialog(t("Delete Endpoint"), true).Content(UI.TextBlock(t($"Confirm deleting endpoint {_path}?")).Small()).YesNoAsync(
                b => b.SetText(t("Delete")).SetIcon(UIcons.Trash).Danger(),
                b => b);
            if (resp == Dialog.Response.Yes)
            {
                try
                {
                    await API.Endpoints.Delete(_uid);
                    UI.Toast().Success(t("Endpoint deleted"));
                    _onChange?.Invoke();
                }
                catch (Exception e)
                {
                    UI.Toast().Error(t("Failed to delete endpoint"), e.Message);
                    return;
                }
            }

        }
        /// <summary>
        /// Fetches the current endpoint and builds a modal with the code editor on the left and the
        /// request body and test output on the right. Buttons under the split save the code and
        /// cache duration, test the endpoint, download its result and show usage help.
        /// </summary>
        private async Task EditAsync()
        {
            // The server copy is loaded here, so edits made elsewhere since the row was built are
            // shown.
            CodeEndpoint endpoint = await API.Endpoints.Get(_uid);
            Stack titleStack = UI.HStack().WS().AlignItemsCenter().Children(
            
             UI.TextBlock(t($"Endpoint: {_path}")).SemiBold()
             .W(10).Grow());

            Modal md = UI.Modal(titleStack)
            .LightDismiss()
            .NoAnimation();

            IComponent renderedBodyEditor = null;
            // hasBody and hasOutput drive showSplit, which decides whether the right pane gets
            // space.
            SettableObservable<bool> hasBody = new SettableObservable<bool>(false);
            SettableObservable<bool> hasOutput = new SettableObservable<bool>(false);
            // Shared by the Save, Test and Download closures; each one cancels and disposes the
            // previous source before its own work starts.
            CancellationTokenSource lastTestRunCancellationTokenSource = null;

            CodeEditor jsonEditor = new Mosaik.Helpers.CodeEditor(false);

            // The same extra declarations, chosen by UseSimpleInterface, feed both the live error
            // check and completion.
            CodeEditor codeEditor = new Mosaik.Helpers.CodeEditor(true)
            .SetLanguage("csharp")
            .SetText(endpoint.Code)
            .ShowCompilationErrorsAsContentIsEntered(
               (c) => Mosaik.API.Endpoints.GetErrors(c, endpoint.UseSimpleInterface),
               endpoint.UseSimpleInterface ? ExtraCodeForSimpleAPI : ExtraCodeForAdvancedAPI)
            .OnCompletion((m, p) => CodeEditor.DefaultCSharpCompletion(m, p, endpoint.UseSimpleInterface ? ExtraCodeForSimpleAPI : ExtraCodeForAdvancedAPI, isEndpoint: true, isQuery: endpoint.UseSimpleInterface));

            CodeEditor resultsEditor = new Mosaik.Helpers.CodeEditor(false);

            jsonEditor.SetText("{\n}").SetLanguage("json");

            Stack resultsEditorWrapper = UI.Stack().WS().Children(

                resultsEditor.Build().H(400.px())
                ).Collapse();

            renderedBodyEditor = jsonEditor.Build().Height(200.px());

            Label lblBody = UI.Label(t("Request Body")).Tooltip(t("Use it for testing the endpoint, JSON or free text"));
            Raw resultsAsHtml = UI.Raw().Collapse();

            Raw testRunProgressText = UI.Raw().Collapse().PT(4).PB(4).PL(16).PR(16);

            Label lblResponse = UI.Label(t("Test Output"));

            // The left pane starts at full width, so the body and output pane is hidden until
            // showSplit changes.
            SplitView splitArea = UI.SplitView().LeftIsSmaller(100.percent()).WS();

            CombinedObservable<bool, bool> showSplit = new CombinedObservable<bool, bool>(hasBody, hasOutput);

            // A plain substring check: any occurrence of the text Body, even inside a comment or
            // string, shows the request body editor.
            if (endpoint.Code.Contains("Body"))
            {
                lblBody.SetContent(renderedBodyEditor).Show();
                hasBody.Value = true;
            }
            else
            {
                lblBody.SetContent(UI.Raw()).Collapse();
                hasBody.Value = false;
            }

            // Only later changes are observed. Once body or output is present the panes split
            // 50/50 and become resizable; when both are absent the left pane returns to full width
            // without a splitter.
            showSplit.ObserveFutureChanges(v =>
            {
                if (v.Item1 || v.Item2)
                {
                    splitArea.LeftIsSmaller(50.percent()).Resizable();
                }
                else
                {
                    splitArea.LeftIsSmaller(100.percent()).NoSplitter();

                }
            });

            // Help content listing three ways to call the endpoint: from front-end code, by POST
            // URL and by a curl command.
            IComponent info = UI.VStack().WS().Children(
             Label(t("Call from front-end"))
               .SetContent(UI.TextBlock("var response = await API.Endpoints.CallAsync<string>(\"" + endpoint.EndpointPath + "\");", selectable: true).Small()),
              Label(t("POST url"))
               .SetContent(UI.TextBlock(REQ.New("endpoints", "token", "run", endpoint.EndpointPath).GetURL(), selectable: true).Small()),
              Label(t("POST with curl"))
               .SetContent(UI.TextBlock("curl -X POST -H \"Accept: application/json\" -H \"Content-Type: application/json\" -H \"Authorization: Bearer ${TOKEN}\" --data \"${BODY}\" " + REQ.New("cce", "token", "run", endpoint.EndpointPath).GetURL(), selectable: true).Small())

                );

            // The validator accepts only a non-negative integer, and Save proceeds only when it is
            // valid, which is what lets uint.Parse below succeed.
            var val = new Validator();
            TextBox cacheDurationTextBox = UI.TextBox(endpoint.CacheDurationInSeconds.ToString()).TextCenter()
                .Validation(Validation.NotNegativeInteger, val)
                .Tooltip(t("How long to cache results for. Set to 0 to disable caching"))
                .W(50);
            Button btnSave = UI.Button(t("Save"))
            .SetIcon(UIcons.Check)
            .Small()
            .Primary();

            // Stops any running test or download, then updates; on success the button fades out
            // and collapses until another edit shows it again.
            btnSave.OnClickSpinWhile(async () =>
            {
                if (val.IsValid)
                {
                    if (lastTestRunCancellationTokenSource != null)
                    {
                        lastTestRunCancellationTokenSource.Cancel();
                        lastTestRunCancellationTokenSource.Dispose();
                    }
                    var updated = await UpdateEndpoint(endpoint, codeEditor, uint.Parse(cacheDurationTextBox.Text));
                    if (updated) btnSave.FadeThenCollapse();
                }
            }).Collapse();

            // Loaded lazily; Test and Download call its Refresh after a failure so newly recorded
            // exceptions appear.
            IDefer exceptions = GetExceptionsContent();

            lblResponse.SetContent(
                UI.Stack().Children(
                testRunProgressText,
                resultsEditorWrapper,
                resultsAsHtml
                ));

            splitArea.Left(UI.VStack().S().ScrollY().Children(
                UI.Label(endpoint.UseSimpleInterface ? t("Code (Simple API)") : t("Code (Advanced API)")),
                codeEditor.Build().H(400.px()).Grow().NoShrink().MB(16),
                UI.TextBlock(t("Access the request body as a string using the variable 'Body', or convert to a specific type using 'Body.FromJson<MyClass>()'")).Tiny().Secondary(),
                exceptions));

            splitArea.Right(UI.VStack().S().ScrollY().Children(
                lblBody.WS(),
                lblResponse.WS()
                ));

            // Any edit shows Save and re-checks for Body. It also stops light dismiss and darkens
            // the modal, so a click outside no longer closes it.
            codeEditor.OnChanged(() =>
            {
                btnSave.Show();
                if (codeEditor.Text.Contains("Body"))
                {
                    lblBody.SetContent(renderedBodyEditor).Show();
                    hasBody.Value = true;

                }
                else
                {
                    lblBody.SetContent(UI.Raw()).Collapse();
                    hasBody.Value = false;
                }

                md.NoLightDismiss().Dark();

            });

            // Changing the cache duration also counts as an unsaved change.
            cacheDurationTextBox.OnInput((_, __) => btnSave.Show());

            titleStack.Add(btnSave);
            md.Content(UI.VStack().S().Children(
            splitArea.WS().H(10).Grow(),
            UI.HStack().AlignItemsCenter().Children(
            Label(t("Cache Results for"))
              .SetContent(UI.HStack().AlignItemsCenter().Children(
                cacheDurationTextBox,
                UI.TextBlock(t("seconds")).PL(4))),
            UI.Empty().Grow(),
            UI.Button(t("Test")).SetIcon(UIcons.Flask_round_potion).Small().OnClick(() =>
            {
                // Replacing the source before starting means only the newest run can still update
                // the output; the task is fire-and-forget, so the click returns at once.
                if (lastTestRunCancellationTokenSource != null)
                {
                    lastTestRunCancellationTokenSource.Cancel();
                    lastTestRunCancellationTokenSource.Dispose();
                }

                lastTestRunCancellationTokenSource = new CancellationTokenSource();

                TestEndpoint(hasOutput, endpoint, jsonEditor.Text, resultsEditor, resultsEditorWrapper, resultsAsHtml, testRunProgressText, exceptions.Refresh, lastTestRunCancellationTokenSource.Token).FireAndForget();
            }),

            UI.Button(t("Download")).SetIcon(UIcons.Download).Small().OnClick(() =>
            {
                if (lastTestRunCancellationTokenSource != null)
                {
                    lastTestRunCancellationTokenSource.Cancel();
                    lastTestRunCancellationTokenSource.Dispose();
                }

                lastTestRunCancellationTokenSource = new CancellationTokenSource();

                // Same cancel-and-replace step as Test; the download runs fire-and-forget with its
                // own fresh token.
                DownloadEndpointResult(endpoint, jsonEditor.Text, testRunProgressText, exceptions.Refresh, lastTestRunCancellationTokenSource.Token).FireAndForget();
            }),

             UI.Button(t("How to use?")).OnClick(() => UI.Modal().Content(info).LightDismiss().W(80.vw()).H(30.vh()).ShowCloseButton().LightDismiss().Show())
            )).MR(4)
            );

            md.Height(90.vh()).Width(90.vw()).Show();
        }

        /// <summary>
        /// Inline, auto-width label with a semibold caption, used for the field captions in the
        /// dialog.
        /// </summary>
        internal static Label Label(string text) =>
            UI.Label(UI.TextBlock(text).SemiBold().PR(16))
            .Inline()
            .AutoWidth()
            .PB(8);

        /// <summary>
        /// Hides earlier output, shows a progress line that the server's status messages overwrite,
        /// then calls the endpoint with the body text. The response is shown as JSON, as HTML in an
        /// iframe, or as plain text.
        /// </summary>
        private static async Task TestEndpoint(SettableObservable<bool> hasOutput, CodeEndpoint endpoint, string body, CodeEditor resultsEditor, IComponent resultsEditorWrapper, Raw resultsAsHtml, Raw testRunProgressText, Action refreshExceptions, CancellationToken cancellationToken)
        {
            try
            {
                resultsEditorWrapper.Collapse();
                resultsAsHtml.Collapse();

                TextBlock progressText = new TextBlock(t("Running.."));

                testRunProgressText.Content(progressText).Show();

                string response = await API.Endpoints.CallAsync<string>(endpoint.EndpointPath, body, (message) => progressText.Text = message, cancellationToken: cancellationToken);

                // Results are applied only while the output wrapper is still in the page, so a run
                // that ends after the modal closes changes nothing visible.
                if (UI.IsMounted(resultsEditorWrapper.Render()))
                {
                    // JSON is recognised only by its first and last characters. Example: "[1,2]"
                    // is parsed and re-printed with two-space indentation. A text like "{oops}"
                    // also matches, and JSON.parse then throws into the generic catch below.
                    if ((response.StartsWith("{") && response.EndsWith("}")) || (response.StartsWith("[") && response.EndsWith("]")))

                    {
                        response = JSON.stringify(JSON.parse(response), jsonReplacerFn, 2);
                        resultsEditor.SetLanguage("json");
                        resultsEditor.SetText(response);
                        resultsEditorWrapper.Show();
                        hasOutput.Value = true;
                    }
                    else
                    {
                        // HTML is recognised only by these two exact prefixes; any other text,
                        // such as "<HTML>", goes to the plain text branch.
                        if (response.StartsWith("<!DOCTYPE html") || response.StartsWith("<html>"))
                        {
                            // Beginnings of an inline IFrame implementation
                            var iframe = UI.IFrame(UI._("border-0 w-100"));
                            // The sandbox allows same-origin access, which the onload handler
                            // relies on to write into contentWindow.document and read the body
                            // height; scripts in the response do not run, so they cannot reach
                            // the host page.
                            iframe.setAttribute("sandbox", "allow-same-origin");
                            // Scrolling is turned off inside the frame; instead its height is set
                            // from the body's scrollHeight below.
                            iframe.style.minHeight = "100px";
                            iframe.setAttribute("scrolling", "no");

                            // The response is written once the empty frame has loaded, and only
                            // then are the resize, link and selection hooks attached to its
                            // document.
                            iframe.onload = _ =>
                            {
                                iframe.contentWindow.document.write(response);

                                // Adjust the height to fit the content onload (sometimes nested iframe elements may take a few moments to load)
                                iframe.contentWindow.onload = __ => (iframe.style.height = iframe.contentDocument.body.scrollHeight + "px");

                                iframe.contentWindow.onfocus = __ => (iframe.style.height = iframe.contentDocument.body.scrollHeight + "px");

                                // Re-measures at 300, 600 and 900 ms to catch content that grows
                                // later, and skips a measurement if the document is already gone.
                                dom.setTimeout(_ => { if (iframe.contentDocument == null) return; iframe.style.height = iframe.contentDocument.body.scrollHeight + "px"; }, 300);
                                dom.setTimeout(_ => { if (iframe.contentDocument == null) return; iframe.style.height = iframe.contentDocument.body.scrollHeight + "px"; }, 600);
                                dom.setTimeout(_ => { if (iframe.contentDocument == null) return; iframe.style.height = iframe.contentDocument.body.scrollHeight + "px"; }, 900);

                                // Hooks link clicks and text selection in the written document
                                // into the host app's handlers.
                                ElectronBridge.CaptureLinkClicks(iframe.contentWindow.document);
                                ChatAIView.HookSelectionHandler(iframe.contentWindow.document, iframe);
                            };

                            resultsAsHtml.Content(iframe).Show();
                            hasOutput.Value = true;
                        }
                        else
                        {
                            resultsEditor.SetLanguage("");
                            resultsEditor.SetText(response);
                            resultsEditorWrapper.Show();
                            hasOutput.Value = true;
                        }

                    }
                }
                
            }
            catch (TaskCanceledException) { } // do nothing
            catch (Exception e)
            {
                // Any other failure reports the message, reloads the exceptions list and clears
                // hasOutput, which collapses the right pane if there is no body editor either.
                UI.Toast().Error(t("Failed"), e.Message);
                refreshExceptions?.Invoke();
                hasOutput.Value = false;
            }
            finally
            {
                // The progress line is hidden whether the run succeeded, failed or was cancelled.
                testRunProgressText.Collapse();
            }
        }

        /// <summary>
        /// Posts the body to the endpoint's run path and saves the result as results.json. A false
        /// result from the download is turned into an exception so it is reported like any other
        /// failure.
        /// </summary>
        private static async Task DownloadEndpointResult(CodeEndpoint endpoint, string body, Raw testRunProgressText, Action refreshExceptions, CancellationToken cancellationToken)
        {
            TextBlock progressText = new TextBlock(t("Running.."));

            testRunProgressText.Content(progressText).Show();
            try
            {
                if (!await REQ.New("cce", "run", endpoint.EndpointPath).WithStringBody(body).LongRunningStatus(message => progressText.Text = message).WithCancellationToken(cancellationToken).TryToDownloadViaPostAsync("results.json"))
                    throw new Exception("Download failed");
            }
            catch (TaskCanceledException) { } // do nothing
            catch (Exception e)
            {
                UI.Toast().Error(t("Failed"), e.Message);
                refreshExceptions?.Invoke();
            }
            finally
            {
                testRunProgressText.Collapse();
            }
        }

        /// <summary>
        /// Returns true only when compilation and recreation both succeed; every failure ends in an
        /// error toast and false, leaving Save visible.
        /// </summary>
        private async Task<bool> UpdateEndpoint(CodeEndpoint endpoint, CodeEditor codeEditor, uint cacheDurationInSeconds)
        {
            // The text is captured before awaiting, so later edits don't affect what gets
            // compiled.
            var code = codeEditor.Text;

            try
            {
                var errors = await API.Endpoints.GetErrors(code, endpoint.UseSimpleInterface);

                if (errors.Any())
                {
                    // Markers are placed only if the editor still holds the compiled text, so
                    // errors never land on newer code.
                    if (codeEditor.Text == code)
                        codeEditor.SetModelMarkers(errors, "");

                    var error = errors.First();

                    throw new Exception(t($"Failed to compile: {error.Message} on line {error.Location.Start.Line + 1}"));
                }

                // The endpoint is removed and then created again with its original settings. Only
                // the code and the cache duration come from the dialog.
                await API.Endpoints.Delete(_uid);

                // recreate it using the same path, with new code
                var result = await API.Endpoints.CreateCodeEndpointAsync(
                    endpoint.AdminOnly,
                    cacheDurationInSeconds,
                    endpoint.EndpointPath,
                    endpoint.UseSimpleInterface,
                    code,
                    endpoint.AllowUnauthenticatedAccess,
                    endpoint.RunSyncWithRequest);

                // When creation fails, the first compile error of the creation is reported.
                if (!result.Success)
                {
                    if (codeEditor.Text == code)
                        codeEditor.SetModelMarkers(result.Errors, "");

                    var error = result.Errors.First();

                    throw new Exception(t($"Failed to compile: {error.Message} on line {error.Location.Start.Line + 1}"));
                }

                UI.Toast().Success(t("Endpoint updated"), "POST to /api/cce/run/" + _path);

                _onChange?.Invoke();

                return true;
            }
            catch (Exception e)
            {

                UI.Toast().Error(t("Error updating endpoint"), e.Message);

                return false;
            }
        }

        /// <summary>
        /// An H5 object literal, so the JSON response maps onto a plain object with an Exceptions
        /// array.
        /// </summary>
        [ObjectLiteral]
        private class ExceptionsResponse
        {
            public ReadOnlyArray<Node> Exceptions { get; set; }
        }

        /// <summary>
        /// Deferred content that fetches the endpoint's recorded exceptions and shows nothing when
        /// the list is null or empty. Each entry gets a View button that shows its timestamp,
        /// message and stack trace in an error toast, separated by dashed lines.
        /// </summary>
        private IDefer GetExceptionsContent()
        {
            return UI.Defer(async () =>
            {
                ExceptionsResponse exceptionsResponse = await REQ.New("cce", "get", _uid, "exceptions").GetAsync<ExceptionsResponse>();
                if (exceptionsResponse.Exceptions is null || !exceptionsResponse.Exceptions.Any()) return UI.Empty();

                return UI.Label(t("Exceptions")).SetContent(UI.VStack().Children(exceptionsResponse.Exceptions.Select(exception =>


                    UI.Label("Exception: " + exception.GetString("ExceptionType"))
                    .Inline()
                    .SetContent(UI.Button(t("View")).SetIcon(UIcons.Eye).OnClick((_, __) => UI.Toast().Error(exception.Timestamp.ToString() + "\n----------------\n" + exception.GetString("Message") + "\n----------------\n" + exception.GetString("StackTrace"))))))

                    );
            });

        }

        #region ISearchableItem

        public string Group { get => _group; }


        /// <summary>
        /// Case-insensitive match on the path, the code or the group text. Example: "unrestricted"
        /// matches every endpoint that allows unauthenticated access, through its group.
        /// </summary>
        public bool IsMatch(string searchTerm)
        {
            string lower = searchTerm.ToLower();
            return _path.ToLower().Contains(lower) || this._code.ToLower().Contains(lower) || this.Group.ToLower().Contains(lower);
        }



        public IComponent Render()
        {
            return _rendered;
        }

        #endregion
    }
}
