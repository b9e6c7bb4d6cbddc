/*
 * Builds two code-running UIs: a modal that turns a server run into emitted nodes for a callback,
 * and a split view that shows the raw result beside the editor. Both take the editor text, save it
 * in a local storage history, and post it through the REQ that serverCallInitialiser builds. They
 * then deserialize a CodeExecutionResult and, on failure, put compile error markers into the
 * editor. In this file the history is read only by GetHistory and written only by AddToHistory. It
 * is stored under the caller's key as a JSON string array, newest entry first and at most 10
 * entries long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Tesserae;

using Mosaik.Helpers;

using static TNT.T;
using Mosaik.Schema;
using Newtonsoft.Json;
using H5;
using static H5.Core.dom;
using static H5.Core.es5;
using static TNT.Internal.TemplateString;
using static Mosaik.Settings.SchemaEditor;
using TNT.Internal;

namespace Mosaik.Components
{
    static class ExecutableCodeViewRenderer
    {
        /// <summary>
        /// Shows a modal with one editor. Run saves the text to history, executes it, and passes
        /// the nodes and the Replace Existing checkbox state to onResult. The modal closes only
        /// when both the run and onResult complete. Any exception from either is shown as an error
        /// alert, and the modal stays open so the code can be edited.
        /// </summary>
        public static void ShowSimpleModal(CodeLanguage language, string errorPopupTitle, string initialCode, bool tryTakeLatestFromHistory, Func<object, object, IPromise> onCompletion, 
            Func<string, Task<ReadOnlyArray<CompileError>>> verifier, Func<string, REQ> serverCallInitialiser, Func<EmittedNode[], bool, Task> onResult, string extraCode, string localStorageKeyForHistory = null
        )
        {
            // Only Json maps to "json"; CSharp and any other enum value fall back to "csharp".
            var language_ = language switch { CodeLanguage.CSharp => "csharp", CodeLanguage.Json => "json", _ => "csharp" };

            // With a history key and a non-empty history, the newest saved entry replaces
            // initialCode. Otherwise initialCode is used unchanged.
            if(tryTakeLatestFromHistory)
            {
                var history = GetHistory(localStorageKeyForHistory);

                if(history.Any()) initialCode = history.FirstOrDefault();
            }
            var codeEditor = new CodeEditor().SetLanguage(language_).SetText(initialCode).ShowCompilationErrorsAsContentIsEntered(verifier, extraCode).OnCompletion(onCompletion);        

            // Stays null until the history modal has been opened once. The ?. in Run then reloads
            // that list so the code just run appears in it.
            IDefer deferredHistory = null;

            var editorControl = codeEditor.Build(null, "100%", "100%").MinWidth(800.px()).Render();

            Tesserae.Modal modal = null;

            // Each click builds a new history modal. Every entry row has a copy button that
            // replaces the editor text with that entry and closes only the history modal.
            void ShowHistory(Button b, MouseEvent me)
            {
                var historyModal = Tesserae.UI.Modal(t("Code History")).NoAnimation();
                deferredHistory = Tesserae.UI.Defer(async() => 
                {
                    var history = GetHistory(localStorageKeyForHistory);                
                    
                    return Tesserae.UI.Stack(Tesserae.Stack.Orientation.Vertical).Children(history.Select(entry => Tesserae.UI.HStack().Children(new IComponent[]{
                        Tesserae.UI.Button("").Tooltip("Copy to current", showDelay:250).SetIcon(UIcons.DocumentCopyTwoPages).OnClick((s, e2) =>
                        {
                            codeEditor.SetText(entry);
                            historyModal.Hide();
                        }).AlignCenter(),
                        Tesserae.UI.Raw(Tesserae.UI.Pre(Tesserae.UI._(text: entry, styles: s => s.fontSize = "80%"))).Grow(1).AlignCenter()
                    }).PB(16)).ToArray());
                }).ScrollY();

                historyModal.Content(Tesserae.UI.Raw(deferredHistory)).Show();
            }

            var replaceExistingCheckBox = Tesserae.UI.CheckBox(t("Replace Existing")).Checked(false);

            modal = Tesserae.UI.Modal(t("Query")).NoAnimation();

            // The history button is added only when a storage key exists; otherwise an empty Raw
            // takes its slot beside the close button.
            modal.Height(60.vh())
            .SetHeaderCommands(
                localStorageKeyForHistory != null ? Tesserae.UI.Button("").SetIcon(UIcons.DocumentCopyTwoPages).Tooltip(t("Query History"), showDelay:250).OnClick(ShowHistory) : Tesserae.UI.Raw()
                ,
                Tesserae.UI.Button("").SetIcon(UIcons.Cross).OnClick((btn, be)=>modal.Hide())
            )
            .SetFooterCommands(
                replaceExistingCheckBox,
                Tesserae.UI.Button("").SetIcon(UIcons.External).Tooltip(t("Open shell a new tab"), showDelay:250).OnClick((s, e)=>
                {
                    // Opens the admin shell in a new tab with tab=query and the current editor
                    // text URL-encoded into the code parameter.
                    window.open(DefaultRoutes.WithQueryParams("#/admin/shell", new Dictionary<string, string>{{"tab", "query"}, { "code", CodeUrlQueryEncoder.UrlEncodeCode(codeEditor.Text) }}));
                }),
                Tesserae.UI.Button(t("Run")).Primary().SetIcon(UIcons.Plus).
                    OnClickSpinWhile(async ()=>
                    {
                        // History is written before the run, so code that fails to compile is
                        // still kept.
                        AddToHistory(localStorageKeyForHistory, codeEditor.Text);
                        deferredHistory?.Refresh();

                        try
                        {
                            var allNodes = await RunCodeToResultAsync(codeEditor, serverCallInitialiser);

                            await onResult(allNodes, replaceExistingCheckBox.IsChecked);

                            modal.Hide();
                        }
                        catch(Exception e)
                        {
                            Alert.Error(errorPopupTitle, e.Message);
                        }
                    })
            )
            .Content
            (
                Tesserae.UI.Raw(editorControl).HS()
            )
            .Show();
        }
        /// <summary>
        /// Posts the code, deserializes the CodeExecutionResult and, on success, flattens every
        /// node list in R into one array. Emitted counts in C are not returned; they only raise a
        /// warning toast. On failure it throws, and the caller decides how to report it.
        /// </summary>
        static async Task<EmittedNode[]> RunCodeToResultAsync(CodeEditor codeEditor, Func<string, REQ> serverCallInitialiser)
        {
            // The text is captured before the await so the marker check below can tell whether the
            // user edited during the request.
            var code = codeEditor.Text;

            var rawResult = await serverCallInitialiser(code).PostAsync();

            var codeExecutionResult = JsonConvert.DeserializeObject<CodeExecutionResult>(rawResult);

            if(codeExecutionResult.Success)
            {
                var graphWrapper = codeExecutionResult.Result as string;

                QueryResults resultObj;

                // A string result holds the query results already serialized, so that string is
                // parsed as QueryResults. Otherwise the result object is reserialized and parsed
                // into that shape.
                if(graphWrapper != null)
                {
                    resultObj = JsonConvert.DeserializeObject<QueryResults>(graphWrapper);
                }
                else
                {
                    resultObj = JsonConvert.DeserializeObject<QueryResults>(JSON.stringify(codeExecutionResult.Result));
                }

                // Each dictionary value is a node list and they are concatenated; for example,
                // keys with 2 and 3 nodes give an array of 5.
                EmittedNode[] allNodes = resultObj.R.Values.SelectMany(ems=>ems).ToArray();

                if(resultObj.C != null && resultObj.C.Any())
                {
                    Tesserae.UI.Toast().Warning("Ignoring emitted counts with the keys: " + string.Join(",", resultObj.C.Keys));
                }

                return allNodes;
            }
            else
            {
                if(codeExecutionResult.Errors != null)
                {
                    // Markers are applied only when the editor still holds the exact code that was
                    // sent, so they cannot land on edited text.
                    if(codeEditor.Text == code) codeEditor.SetModelMarkers(codeExecutionResult.Errors, "");

                    var firstError = codeExecutionResult.Errors[0];

                    throw new Exception($"Failed to compile: {firstError.Message} on line {firstError.Location.Start.Line + 1}");
                }
                else
                {
                    // Without an Errors list, the string form of Result becomes the exception
                    // message.
                    throw new Exception(codeExecutionResult.Result.ToString());
                }
            }
        }
        /// <summary>
        /// Builds a resizable split view with the code editor and toolbar on the left and a results
        /// editor on the right. Run, F5, Download and View on Graph each save the text to history
        /// before running. historyActionTrigger is set to ShowHistory, or to null without a history
        /// key, so a control outside this view can open the history.
        /// </summary>
        public static IComponent CreateView(SettableObservable<Action> historyActionTrigger, CodeLanguage language, string errorPopupTitle, string initialCode, Func<object, object, IPromise> onCompletion, 
            Func<string, Task<ReadOnlyArray<CompileError>>> verifier, Func<string, REQ> serverCallInitialiser, Func<string, Task<bool>> runnerForDownload, string extraCode, string localStorageKeyForHistory = null, bool simpleGraphQueryResults = false)
        {
            var language_ = language switch { CodeLanguage.CSharp => "csharp", CodeLanguage.Json => "json", _ => "csharp" };

            var codeEditor = new CodeEditor().SetLanguage(language_).SetText(initialCode).ShowCompilationErrorsAsContentIsEntered(verifier, extraCode).OnCompletion(onCompletion);

            var resultsEditor = new CodeEditor();

            IDefer deferredHistory = null;

            var leftToolbar = Tesserae.UI.HStack().AlignCenter().Children(
                Tesserae.UI.Button("Run").Primary().SetIcon(UIcons.Plus).OnClick(() => RunCode())
            );

            // The Download button exists only when a download runner is supplied.
            if(runnerForDownload != null) leftToolbar.Add(Tesserae.UI.Button("Download").SetIcon(UIcons.Download).OnClick(() => RunCodeDownloadResults()));

            // Opens a light-dismiss side panel. Picking an entry loads it into the editor but
            // leaves the panel open.
            void ShowHistory()
            {
                Tesserae.UI.Panel(Tesserae.UI.TextBlock(t("Code History")).PT(14).PL(10).SemiBold().Medium()).LightDismiss().Large().Background("var(--tss-secondary-background-color)").Content(Tesserae.UI.Defer(async() => 
                {
                    var history = GetHistory(localStorageKeyForHistory);  

                    return Tesserae.UI.Stack(Tesserae.Stack.Orientation.Vertical).S().ScrollY().Children(history.Select(entry => Tesserae.UI.HStack().Children(new IComponent[]{
                        Tesserae.UI.Button("").Tooltip("Use this code", showDelay:250).SetIcon(UIcons.DocumentCopyTwoPages).OnClick((s, e2) =>
                        {
                            codeEditor.SetText(entry);
                        }).AlignCenter(),
                        Tesserae.UI.Raw(Tesserae.UI.Pre(Tesserae.UI._(text: entry, styles: s => s.fontSize = "80%"))).Grow(1).AlignCenter()
                    }).PB(16)).ToArray());
                }).S()).Show();
            }
            
            // The graph button is added only for simple graph query results, since it relies on
            // the EmittedNode shape from RunCodeToResultAsync.
            if(simpleGraphQueryResults)
            {
                leftToolbar.Add(Tesserae.UI.Button("View on Graph").SetIcon(UIcons.Graph).OnClick(() => ViewOnGraph()));
            }


            var editorControl = codeEditor.Build(_=>{}, "100%", "100%").Render();

            // Plain F5 with no Shift, Ctrl or Alt runs the code, and the event is stopped so the
            // key goes no further. Modified F5 presses are left alone.
            editorControl.onkeydown = e => 
            {
                if(e.key == "F5" && e.shiftKey == false && e.ctrlKey == false && e.altKey == false)
                {
                    UI.StopEvent(e);

                    RunCode();
                }
            };
                        
            if(localStorageKeyForHistory != null)
            {
                historyActionTrigger.Value = ShowHistory;
            }
            else
            {
                historyActionTrigger.Value = null;
            }

            var result = Tesserae.UI.SplitView().Left(Tesserae.UI.VStack().Children(
                Tesserae.UI.Raw(editorControl).Grow(1),
                leftToolbar
            ).S()).Right(Tesserae.UI.Raw(resultsEditor.Build(_=>{}, "100%", "100%")
            .Render()).S()).Resizable();

            // Runs without awaiting. RunCodeAsync reports its own failures through alerts.
            void RunCode()
            {
                AddToHistory(localStorageKeyForHistory, codeEditor.Text);
                deferredHistory?.Refresh();

                RunCodeAsync(errorPopupTitle, codeEditor, resultsEditor, serverCallInitialiser).FireAndForget();                
            }
            // Executes the code and reads each node's U. It then opens the graph route with those
            // ids joined by ';', so nodes with U "a" and "b" give uids=a;b. Any failure, including
            // compile errors, becomes an error alert.
            void ViewOnGraph()
            {
                AddToHistory(localStorageKeyForHistory, codeEditor.Text);
                deferredHistory?.Refresh();

                Task.Run(async () =>
                {
                    try
                    {
                        var nodes = await RunCodeToResultAsync(codeEditor, serverCallInitialiser);

                        string[] ids = nodes.Select(i=>i.U).ToArray();

                        window.open(DefaultRoutes.WithQueryParams("#/graph", new Dictionary<string, string>{{"uids", string.Join(";", ids)}}));
                    }
                    catch(Exception e)
                    {
                        Alert.Error(errorPopupTitle, e.Message);
                    }
                }).FireAndForget();
            }
            // Saves the code to history, then starts the download runner without awaiting. Its
            // status text is written into the results editor.
            void RunCodeDownloadResults()
            {
                AddToHistory(localStorageKeyForHistory, codeEditor.Text);
                deferredHistory?.Refresh();

                RunCodeDownloadResultsAsync(codeEditor, resultsEditor, runnerForDownload).FireAndForget();
            }

            return result;
        }

        /// <summary>
        /// Clears the results first, then handles three failure stages separately. A failed request
        /// gives an error alert. A response that is not a CodeExecutionResult gives an info alert
        /// suggesting Download. An unsuccessful execution or a display problem gives an error
        /// alert. Each of these returns with the results editor left empty.
        /// </summary>
        static async Task RunCodeAsync(string errorPopupTitle, CodeEditor codeEditor, CodeEditor resultsEditor, Func<string, REQ> serverCallInitialiser)
        { 
            var code = codeEditor.Text;

            resultsEditor.SetText("");
            
            string rawResult;

            try
            {
                rawResult = await serverCallInitialiser(code).PostAsync();
            }
            catch(Exception e)
            {
                Alert.Error(errorPopupTitle, e.Message);

                return;
            }

            CodeExecutionResult codeExecutionResult;

            try
            {
                codeExecutionResult = JsonConvert.DeserializeObject<CodeExecutionResult>(rawResult);
            }
            catch
            {
                Alert.Info(errorPopupTitle, "The request appeared to complete successfully but it did not return information about the results in the standard format - was this a query that you needed to Download instead of Run?");

                return;
            }

            try
            {  
                // Thrown here so the catch below turns compile and runtime failures into the same
                // error alert.
                if(!codeExecutionResult.Success)
                {
                    if(codeExecutionResult.Errors != null)
                    {
                        if(codeEditor.Text == code) codeEditor.SetModelMarkers(codeExecutionResult.Errors, "");

                        var firstError = codeExecutionResult.Errors[0];

                        throw new Exception($"Failed to compile: {firstError.Message} on line {firstError.Location.Start.Line + 1}");
                    }
                    else
                    {
                        throw new Exception(codeExecutionResult.Result.ToString());
                    }
                }
                
                var graphWrapper = codeExecutionResult.Result as string;
               
                string resultToDisplay;
                
                if(graphWrapper != null)
                {
                    // A string that starts and ends with matching braces or brackets is treated as
                    // JSON. For example, "[1,2]" is re-indented and highlighted as json, while
                    // "done" is shown as plain text with no language.
                    if
                    (
                        (graphWrapper.StartsWith("{") && graphWrapper.EndsWith("}")) ||
                        (graphWrapper.StartsWith("[") && graphWrapper.EndsWith("]"))
                    )
                    {
                        // A string that looks bracketed but is not valid JSON makes JSON.parse
                        // throw, which ends in the error alert with nothing shown.
                        resultToDisplay = ToIndentedJson(JSON.parse(graphWrapper));

                        resultsEditor.SetLanguage("json");
                    }
                    else
                    {
                        resultToDisplay = graphWrapper;

                        resultsEditor.SetLanguage("");
                    }
                }
                else
                {
                    // Non-string results, such as objects or arrays, are pretty-printed directly.
                    resultToDisplay = ToIndentedJson(codeExecutionResult.Result);

                    resultsEditor.SetLanguage("json");
                }

                resultsEditor.SetText(resultToDisplay);
            }
            catch(Exception e)
            {
                Alert.Error(errorPopupTitle, e.Message);
            }            
        }
        /// <summary>
        /// Reports progress only as text in the target editor: "Running..." first, then a success
        /// or failure line from the runner's boolean. If the runner throws, the full exception
        /// string is shown instead.
        /// </summary>
        static async Task RunCodeDownloadResultsAsync(CodeEditor source, CodeEditor target, Func<string, Task<bool>> runnerForDownload)
        { 
            var code = source.Text;

            target.SetText("Running...");

            try
            {  
                var response = await runnerForDownload(code);
                
                if(response)
                {
                    target.SetText("Download should begin shortly");
                }
                else
                {
                    target.SetText("Error downloading results");
                }
            }
            catch(Exception e)
            {
                target.SetText("Error:\n" + e.ToString());
            }            
        }        
        /// <summary>
        /// Returns an empty array when there is no key, when the stored text does not parse, or
        /// when the parsed value is not a string array. Duplicates are removed keeping each first
        /// occurrence, so newest-first order survives.
        /// </summary>
        static string[] GetHistory(string localStorageKeyForHistory)
        {
            if(localStorageKeyForHistory == null) return new string[] {};

            try
            {
                var value = JSON.parse(LocalStorage.Get(localStorageKeyForHistory));

                if(value is string[] array) return array.Distinct().ToArray();
            }
            catch
            {
            }

            return new string[] {};
        }
        /// <summary>
        /// Does nothing without a key or for blank code. Otherwise it rewrites the whole stored
        /// array.
        /// </summary>
        static void AddToHistory(string localStorageKeyForHistory, string code)
        {
            if(localStorageKeyForHistory == null || string.IsNullOrWhiteSpace(code)) return;

            // Entries are stored trimmed, so "  x\n" and "x" count as the same entry.
            code = code.Trim().Trim('\n').Trim('\r');

            var history = GetHistory(localStorageKeyForHistory);            
            
            // The match is exact and case-sensitive on the trimmed text.
            if(history.Any(c => code == c))
            {
                // Move to the front of the list
                history = new string[]{code}.Concat(history.Where(c => c != code)).ToArray();
            }
            else
            {
                // The newest entry goes first so GetHistory's order is most recent first.
                history = new[] { code }.Concat(history).ToArray();

                // Caps the stored history at 10 entries: with 11 after the insert, the oldest one
                // is dropped. Only new entries are capped here, since a move to the front keeps
                // the length unchanged.
                if(history.Length > 10)
                {
                    history = history.Take(10).ToArray();
                }                
            }

            // Saved as a JSON string array, the form GetHistory parses back.
            LocalStorage.Set(localStorageKeyForHistory, JSON.stringify(history));
        }

        /// <summary>
        /// Pretty-prints with two-space indentation through an identity replacer; an object with a:
        /// 1 becomes three lines with "a": 1 indented by two spaces.
        /// </summary>
        internal static string ToIndentedJson(object result) => JSON.stringify(result, (k, v) => v, 2);
    }
}
