/*
 * Builds the workspace interface settings page, with five sections: branding, custom front-end
 * bundle management, per-source display overrides, injected CSS/HTML, and advanced options. Each
 * section comes from its own static factory. That factory reads current values from
 * App.InterfaceSettings or from server endpoints, and writes changes back through REQ, API.UI or
 * Graph calls that are mostly fired without awaiting. Sections that depend on server data are
 * deferred components, which rebuild themselves through Refresh or an observable after a save. The
 * custom front-end and inject sections check the CustomFrontEnd feature flag first and show an
 * embedded license check instead when it is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5;
using H5.Core;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using Mosaik.Schema;
using Newtonsoft.Json.Linq;
using Tesserae;
using static H5.Core.dom;
using static Mosaik.FrontEnd.API.PivotTitles;
using static Tesserae.UI;
using static TNT.T;
using File = H5.Core.dom.File;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Mosaik.Settings
{
    /// <summary>
    /// Exposes the settings page as an IComponent; all building happens in the constructor and
    /// Render only hands out the result.
    /// </summary>
    internal class InterfaceSettingsView : IComponent
    {
        /// <summary>
        /// Built once and returned by every Render call, so sections show the values read at
        /// construction unless they refresh themselves.
        /// </summary>
        private readonly IComponent _content;

        public InterfaceSettingsView()
        {
            _content = CreateView();
        }

        /// <summary>
        /// Sections appear top to bottom in the order listed; each SettingArea pairs a translated
        /// title with its content.
        /// </summary>
        private IComponent CreateView()
        {
            return UI.SettingsPage(
                UI.SettingArea(t("Branding"), CreateBrandingSettings()),
                UI.SettingArea(t("Custom Interface"), CreateCustomFrontEndView()),
                UI.SettingArea(t("Sources"), CreateConfigureSourceView()),
                UI.SettingArea(t("Inject CSS/HTML"), CreateInjectView()),
                UI.SettingArea(t("Advanced Settings"), CreateAdvancedSettings())
            );
        }
        
        /// <summary>
        /// Edits to name, icon and terms of service are sent to the server as soon as they are
        /// made, with no separate Save button.
        /// </summary>
        private static IComponent CreateBrandingSettings()
        {
            // Read once when the section is built; the terms-of-service upload is only offered
            // outside the desktop app.
            var isNotDesktopApp = !App.IsDesktopApp;
            
            return UI.VStack()
                .WS()
                .Children(
                    UI.Label(t("Workspace Name"))
                        .Inline()
                        .AutoWidth()
                        .SetContent(
                            UI.EditableLabel(App.Name).SemiBold()
                                .WS()
                                .OnSave((_, value) =>
                                {
                                    // Returning false tells the editable label the value was not
                                    // accepted, so blank or whitespace-only names are never sent.
                                    if (string.IsNullOrWhiteSpace(value))
                                        return false;
                                    
                                    // The save is fired without awaiting, so the label accepts the
                                    // new text before the request completes.
                                    SaveAppNameAsync(value).FireAndForget();
                                    
                                    return true;
                                })
                        ),
                    UI.Label(t("Workspace Icon (SVG format)"))
                        .Inline()
                        .AutoWidth()
                        .SetContent(
                            UI.FileSelector()
                                .SetAccepts("image/svg+xml")
                                .WS()
                                .OnFileSelected((fs, file) => SaveLogoAsync(file).FireAndForget())
                        ),
                    UI.If(isNotDesktopApp,
                        UI.Label(t("Terms of Service (Word)"))
                            .Inline()
                            .AutoWidth()
                            .SetContent(
                                UI.FileSelector()
                                    .SetAccepts("application/vnd.openxmlformats-officedocument.wordprocessingml.document")
                                    .WS()
                                    .OnFileSelected((fs, file) => SaveTermsOfServiceAsync(file).FireAndForget())
                            )
                    )
                );
        }
        
        /// <summary>
        /// Lets each indexed source get an optional replacement image and display name, stored
        /// together as one dictionary of SourceDisplaySetting keyed by source name.
        /// </summary>
        private static IComponent CreateConfigureSourceView()
        {
            // Declared before assignment so the closures inside the deferred body can call Refresh
            // on this same defer; it is null only until UI.Defer returns.
            IDefer? defer = null;

            defer = UI.Defer(async () =>
            {
                // Every available source starts with a default entry that has only SourceName set;
                // ToDictionary throws if the list holds the same name twice.
                var indexedSources = App.InterfaceSettings.AvailableSources;

                var sources = indexedSources.ToDictionary(s => s, s => new SourceDisplaySetting
                {
                    SourceName = s
                });

                // Saved overrides replace the defaults by key, and a saved key missing from
                // AvailableSources is added, so it still gets its own row.
                if (App.InterfaceSettings.WorkspaceSourcesDisplaySettings is not null)
                {
                    foreach (var sourceWithSettings in App.InterfaceSettings.WorkspaceSourcesDisplaySettings)
                    {
                        sources[sourceWithSettings.Key] = sourceWithSettings.Value;
                    }
                }

                // Sends the whole dictionary, not just the changed entry, then reloads UI settings
                // without options and rebuilds this section so images and undo buttons match the
                // saved state.
                async Task RefreshWorkspaceSourcesDisplaySettingsAsync()
                {
                    await API.UI.SetWorkspaceSourcesDisplaySettings(sources);
                    await App.RefreshUISettings(fetchOptions: false);
                    defer?.Refresh();
                }

                var stack = UI.VStack()
                    .WS();

                // Rows are sorted by source name; each has an image half (default icon, arrow,
                // replacement image button, undo) and a name half (source name, arrow, display
                // name box, undo).
                foreach (var source in sources.OrderBy(k => k.Key))
                {
                    // Supplies the source's built-in icon or image, shown left of the arrow for
                    // comparison with the replacement.
                    var sourceDisplayData = Sources.GetSourceDisplay(source.Key);
                    
                    Image? currentImage;
                    
                    stack.Add(
                        UI.HStack()
                            .AlignItemsCenter()
                            .P(8)
                            .Wrap()
                            .Children(
                                UI.HStack()
                                    .W(250)
                                    .JustifyContent(ItemJustify.Center)
                                    .AlignItemsCenter()
                                    .PL(16)
                                    .PR(16)
                                    .Children(
                                        sourceDisplayData.IconOrImageComponent()
                                            .W(32)
                                            .H(32)
                                            .AlignCenter(),
                                        UI.Icon("fal fa-arrow-right")
                                            .PL(8)
                                            .PR(4),
                                        UI.Button()
                                            .W(66)
                                            .H(40)
                                            .ReplaceContent(!source.Value?.ImageUrl.IsNullOrWhiteSpace() ?? false
                                                ? UI
                                                    .Image(source.Value?.ImageUrl)
                                                    .Var(out currentImage)
                                                    .W(32)
                                                    .H(32)
                                                    .AlignCenter()
                                                : UI
                                                    .Icon("fal fa-image", TextSize.MediumPlus)
                                                    .W(32)
                                                    .H(32)
                                            )
                                            .OnClick(() =>
                                            {
                                                // The modal performs the upload itself; its callback
                                                // ignores the id it receives and only reloads
                                                // settings and rebuilds the section so the new image
                                                // shows.
                                                var modal = new UploadImageFileModalForWorkspaceSourceImage(
                                                    t($"Upload a image for \"{source.Key}\""), source.Key, uid =>
                                                {
                                                    // Wraps the async reload in Task.Run so it can start
                                                    // from the modal's synchronous callback.
                                                    Task.Run(async () =>
                                                    {
                                                        await App.RefreshUISettings(fetchOptions: false);
                                                        defer?.Refresh();
                                                    }).FireAndForget();
                                                });
                                                
                                                modal.Show();
                                            })
                                            .Tooltip(t("Upload Image")),
                                        UI.If(!source.Value?.ImageUrl.IsNullOrWhiteSpace() ?? false, 
                                            UI
                                                .Button()
                                                .SetIcon("fal fa-undo")
                                                .OnClickSpinWhile(async () =>
                                                {
                                                    // Clearing the URL and resending the dictionary
                                                    // reverts this source to its default icon; the save
                                                    // is fired without awaiting, so the spinner stops at
                                                    // once.
                                                    source.Value.ImageUrl = null!;
                                                    
                                                    RefreshWorkspaceSourcesDisplaySettingsAsync().FireAndForget();
                                                })
                                                .Tooltip(t("Reset Image"))
                                                .As<IComponent>(),
                                            UI.Raw()
                                                .W(48)
                                        )
                                    ),
                                UI.HStack()
                                    .W(450)
                                    .JustifyContent(ItemJustify.Center)
                                    .AlignItemsCenter()
                                    .PL(16)
                                    .Children(
                                        UI.TextBlock(source.Key)
                                            .Width(150.px())
                                            .Ellipsis()
                                            .Tooltip(source.Key),
                                        UI.Icon("fal fa-arrow-right")
                                            .PL(4)
                                            .PR(4),
                                        UI.TextBox(source.Value?.DisplayName)
                                            .PL(8)
                                            .OnChange((tb, e) => 
                                            {
                                                // Each change event writes the box's text into the
                                                // shared entry and persists the whole dictionary,
                                                // then rebuilds the section.
                                                source.Value.DisplayName = tb.Text;
                                                
                                                RefreshWorkspaceSourcesDisplaySettingsAsync().FireAndForget();
                                            }),
                                        UI.If(!source.Value?.DisplayName.IsNullOrWhiteSpace() ?? false, 
                                                UI
                                                    .Button()
                                                    .SetIcon("fal fa-undo")
                                                    .OnClickSpinWhile(async () =>
                                                    {
                                                        // Clearing the display name makes the source fall
                                                        // back to its raw name; the undo button is only
                                                        // shown while a name is set.
                                                        source.Value.DisplayName = null!;
                                                        
                                                        RefreshWorkspaceSourcesDisplaySettingsAsync().FireAndForget();
                                                    })
                                                    .Tooltip(t("Reset Display Name"))
                                                    .As<IComponent>(),
                                                UI.Raw()
                                                    .W(48)
                                            )
                                    )
                            )
                    );
                }

                // Becomes the defer's content; a later Refresh runs this body again and builds a
                // fresh stack from the current settings.
                return stack;
            });

            // The defer is the section component itself, and its body builds the rows
            // asynchronously.
            return defer;
        }

        
        /// <summary>
        /// Edits extra HTML and CSS stored in the graph, one pivot tab each; saved content only
        /// takes effect after a page reload, as the toasts tell the user.
        /// </summary>
        private static IComponent CreateInjectView()
        {
            // Awaits the save before the toast, so the success message only appears if
            // SetExtraHTML completes without throwing.
            static async Task SaveHtml(string html)
            {
                await Graph.SetExtraHTML(html);
                UI.Toast().Success(t("Saved extra HTML, refresh the page to see the changes!"));
            }
            
            // Awaits the save before the toast, so the success message only appears if SetExtraCSS
            // completes without throwing.
            static async Task SaveCss(string css)
            {
                await Graph.SetExtraCSS(css);
                UI.Toast().Success(t("Saved extra CSS, refresh the page to see the changes!"));
            }

            // Without the CustomFrontEnd feature, only the embedded license check is returned and
            // no editor or server fetch is created.
            if (!App.InterfaceSettings.Features.CustomFrontEnd)
                return UI
                    .BackgroundArea(
                        Mosaik.FrontEnd.Helpers.LicenseFeatureFlagCheckModal.LicenseCheckEmbedded("CustomFrontEnd")
                    )
                    .S();

            
            // Loads the current HTML into an auto-resizing editor; Save starts disabled so an
            // unchanged document is not resaved.
            async Task<IComponent> CreateHtmlEditor()
            {
                var html = await Graph.GetExtraHTML();
                var codeEditor = new CodeEditor(autoresizeToDisableVerticalScrolling: true)
                    .SetLanguage("html")
                    .SetText(html);

                var saveButton = UI.Button("Save")
                    .SetIcon(UIcons.Write)
                    .Disabled(true);

                // Any edit enables Save, and nothing disables it again after saving, so repeated
                // saves of later edits work.
                codeEditor.OnChanged(() => saveButton.IsEnabled = true);
                
                // Reads the editor's text at click time, so the latest edits are what get saved.
                saveButton.OnClickSpinWhile(async () => await SaveHtml(codeEditor.Text));

                // The editor fills the stack with a 100px minimum height and grows, leaving Save
                // underneath.
                return UI
                    .Stack()
                    .S()
                    .Children(
                        codeEditor.Build(null, "100%", "100%", null)
                            .WS()
                            .H(100.px())
                            .Grow(1),
                        saveButton
                    );
            }
            
            // Same pattern as the HTML editor: load current CSS, Save disabled until the first
            // edit, then save the editor's text on click.
            async Task<IComponent> CreateCssEditor()
            {
                var css = await Graph.GetExtraCSS();
                var codeEditor = new CodeEditor(autoresizeToDisableVerticalScrolling: true)
                    .SetLanguage("css")
                    .SetText(css);

                var saveButton = UI.Button("Save")
                    .SetIcon(UIcons.Write)
                    .Disabled(true);

                codeEditor.OnChanged(() => saveButton.IsEnabled = true);
                
                saveButton.OnClickSpinWhile(async () => await SaveCss(codeEditor.Text));

                return UI
                    .Stack()
                    .S()
                    .Children(
                        codeEditor.Build(null, "100%", "100%", null)
                            .WS()
                            .H(100.px())
                            .Grow(1),
                        saveButton
                    );
            }


            // Tab contents are supplied as factories wrapping each editor builder in a Defer, so
            // each editor fetches its text when its Defer renders, not while the pivot is
            // assembled.
            return UI.Pivot()
                .Pivot("css", title: PivotTitle("CSS"), content: () => Tesserae.UI.Defer(CreateCssEditor).S())
                .Pivot("html", title: PivotTitle("HTML"), content: () => Tesserae.UI.Defer(CreateHtmlEditor).S())
                .S()
                .H(400);
        }
        
        /// <summary>
        /// Shows a validated editor for the server's UI options, backed by an observable that
        /// starts null until the first load finishes.
        /// </summary>
        private static IComponent CreateAdvancedSettings()
        {
            // Null means not loaded yet; the Defer below renders again whenever Value changes.
            var settingsHolder = new SettableObservable<SettingsHolder>(null);
            
            async Task LoadSettingsAsync()
            {
                // Assigning Value is what triggers the Defer to re-render with the loaded options.
                settingsHolder.Value = await API.UI.GetOptions();
            }
            
            // Errors are shown as a toast and swallowed; reload runs only after a successful save
            // and replaces the held settings with fresh server state.
            async Task SaveSettingsAsync(SettingsHolder settings, Action reload)
            {
                try
                {
                    await API.UI.SaveOptions(settings);

                    UI.Toast().Success(t("Settings updated"));

                    reload();
                }
                catch (Exception E)
                {
                    UI.Toast().Error(t("Failed to save settings"), E.Message);
                }
            }

            // Builds the editor for one loaded SettingsHolder; the editor and Save work on that
            // object, and ApplyChanges sends it.
            IComponent RenderAdvancedSettings(SettingsHolder settings, Action reload)
            {
                var validator = UI.Validator();

                var btnSave = UI
                    .Button(t("Save"))
                    .SetIcon(UIcons.Write)
                    .Primary();

                // Keeps Save disabled exactly while the validator reports Invalid.
                validator.OnValidation((validity) => btnSave.Disabled(validity == ValidationState.Invalid));

                async Task ApplyChanges()
                {
                    // Checks validity again at click time, so an invalid state never reaches the
                    // server even if the button was enabled.
                    if (!validator.IsValid)
                        return;

                    await SaveSettingsAsync(settings, reload);
                }
                
                var stack = UI
                    .Stack()
                    .S()
                    .Children(
                        Components.SettingsHolderEditor.Create(validator, settings),
                        UI.Raw().Grow().H(10.px()),
                        btnSave
                    );

                // Runs after the editor has registered its fields, so the button's initial state
                // matches the loaded values before any edit.
                validator.Revalidate();
                btnSave.OnClickSpinWhile(ApplyChanges);

                return stack;
            }

            // Wraps the async load as a plain Action so it can be passed to RenderAdvancedSettings
            // and called after saves.
            var reload = new Action(() => LoadSettingsAsync().FireAndForget());
            
            // Starts the first load while the section is being built, before it is rendered.
            reload();
            
            // Shows a loading card while settings is null and the editor otherwise; a later reload
            // keeps the old editor on screen until the new value is assigned, since Value is not
            // reset to null first.
            return UI.Defer(
                settingsHolder,
                settings => UI.If(settings is null,
                                    () => UI.CenteredCardWithBackground(UI.TextBlock(t("Loading..."))),
                                    () => RenderAdvancedSettings(settings, reload))
                                .AsTask()
            ).S();
        }

         /// <summary>
         /// Manages the custom front-end bundle: download a template, upload a .zip to replace or
         /// patch the interface files, or factory-reset to the default.
         /// </summary>
         private static IComponent CreateCustomFrontEndView()
         {
             // Without the CustomFrontEnd feature, only the embedded license check is shown.
             if (!App.InterfaceSettings.Features.CustomFrontEnd)
                 return UI
                     .BackgroundArea(
                         Mosaik.FrontEnd.Helpers.LicenseFeatureFlagCheckModal.LicenseCheckEmbedded("CustomFrontEnd")
                     )
                     .S();

             // On failure the error alert is shown and the method returns; finally still hides the
             // progress modal in both paths. Only success reaches the confirmation and the route
             // rematch.
             async Task Reset()
             {
                 var pm = UI.ProgressModal().ProgressIndeterminated();
                 
                 pm.Show();

                 try
                 {
                     await REQ.New("website", "reset").PostAsync();
                 }
                 catch (Exception E)
                 {
                     Alert.Error(t("Factory Reset"), E.Message);
                     return;
                 }
                 finally
                 {
                     pm.Hide();
                 }
                 
                 Alert.Success(t("Factory Reset"), t("Completed!"));
                 
                 // Re-matches the current route so the page reloads under the reset front-end
                 // without a manual navigation.
                 Router.ForceMatchCurrent();
             }

             // Reset only runs after the user confirms; Yes starts it through Task.Run and No does
             // nothing.
             void HandleReset()
             {
                 UI.Dialog(t("Factory Reset"), closeButton: true)
                     .Content(UI.TextBlock(t("Do you really want to reset the front-end back to the default Curiosity Front-End?")).Small())
                     .YesNo(
                         onYesButton: () => Task.Run(Reset),
                         onNoButton: () => { },
                         yesConfigure: b => b.SetText(t("Reset")).SetIcon(UIcons.Recycle).Danger(),
                         noConfigure: b => b.SetText(t("Cancel")).SetIcon(UIcons.CrossSmall));
             }


             // Shared by the selector callback and the Update and Patch click handlers; they read
             // it at click time, so they use the most recently selected file.
             File file = null;

             // Starts faded, and is shown only after a file is selected.
             var btnUpdate = UI.Button(t("Update"))
                 .SetIcon(UIcons.SimpleUpdateArrow)
                 .Tooltip(t("Replace all interface files in your workspace with the contents of bundle"))
                 .Danger().Fade()
                 .OnClick(() => HandleUpdate(file));

             var btnPatch = UI.Button(t("Patch"))
                 .SetIcon(UIcons.PlusSmall)
                 .Tooltip(t("Partially replace interface files in your workspace with contents of bundle"))
                 .Danger().Fade()
                 .OnClick(() => HandlePatch(file));

             // Always available, since a reset needs no uploaded file.
             var btnReset = UI.Button(t("Factory Reset"))
                 .SetIcon(UIcons.Recycle, "var(--tss-danger-background-color)")
                 .Tooltip(t("Erase all custom interface files and restore the default workspace interface"))
                 .OnClick(HandleReset);


             // Downloads the template through a GET request; the spinner runs until the download
             // request finishes.
             var btnDownload = UI.Button(t("Download"))
                 .SetIcon(UIcons.Download)
                 .Tooltip(t("Download an auto-generated template project for customizing your workspace interface"))
                 .OnClickSpinWhile(async () => await REQ
                     .New("website", "template").TryToDownloadFileViaGetAsync());

             // Lays out the template download, the bundle upload row, a warning text and the
             // restore-default row as labelled inline rows.
             IComponent CreateComp()
                 => UI.VStack()
                     .Children(
                         UI.Label(t("Interface Template"))
                             .AutoWidth()
                             .Inline()
                             .SetContent(
                                 btnDownload
                             ),
                         UI.Label(t("Upload Bundle"))
                             .AutoWidth()
                             .Inline()
                             .SetContent(
                                 UI.HStack()
                                     .NoWrap()
                                     .WS()
                                     .Children(
                                         UI.FileSelector()
                                             .SetAccepts(".zip")
                                             .W(10)
                                             .Grow()
                                             .OnFileSelected((fs, f) =>
                                             {
                                                 // A null selection fades Update and Patch again, so
                                                 // they are shown only while a file is held.
                                                 file = f;

                                                 if (file != null)
                                                 {
                                                     btnUpdate.Show();
                                                     btnPatch.Show();
                                                 }
                                                 else
                                                 {
                                                     btnUpdate.Fade();
                                                     btnPatch.Fade();
                                                 }
                                             }),
                                         btnUpdate, btnPatch
                                     )
                             ),
                         UI.Label("")
                             .AutoWidth()
                             .Inline()
                             .SetContent(
                                 UI
                                     .TextBlock(t(
                                         "Careful, this option might break the interface and require manual rollback on the server. " +
                                         "You can open two tabs in order to have access to the Restore Default Interface option in case of issues. " +
                                         "The .zip bundle must contain the content (i.e. index.html + other files), not a folder with the content inside the folder. " +
                                         "In doubt, do not continue and check the documentation."))
                                     .XSmall()
                                     .BreakSpaces()
                                     .MaxWidth(600.px())
                             ),
                         UI.Label(t("Restore Default"))
                             .AutoWidth()
                             .Inline()
                             .SetContent(
                                 btnReset
                             )
                     );
                 
             // Posts the bundle to the patch endpoint after confirmation; the file is passed in at
             // click time rather than captured later.
             static void HandlePatch(File file)
             {
                 void Patch()
                 {
                     // Runs the upload off the dialog callback with an indeterminate progress
                     // modal; the error path alerts and returns, while finally always hides the
                     // modal.
                     Task.Run(async () =>
                     {
                         var pm = UI.ProgressModal().ProgressIndeterminated();

                         pm.Show();
                         try
                         {
                             await REQ.New("website", "patch")
                                 .WithBlob(file)
                                 .PostAsync();
                         }
                         catch (Exception E)
                         {
                             Alert.Error(t("Patch website"), E.Message);
                             return;
                         }
                         finally
                         {
                             pm.Hide();
                         }
                         
                         Alert.Success(t("Patch website"), t("Completed!"));
                         // Re-matches the current route so the patched interface is loaded.
                         Router.ForceMatchCurrent();
                     });
                 }

                 // Confirmation text warns that previous files are kept; Yes starts Patch and No
                 // does nothing.
                 UI.Dialog(t("Front-End Patch"), closeButton: true)
                     .Content(UI.TextBlock(t("Do you really want to patch the front-end (without deleting previous files)?\nThis might break the front-end and require manual rollback on the server.")).Small())
                     .YesNo(
                         onYesButton: Patch,
                         onNoButton: () => { },
                         yesConfigure: b => b.SetText(t("Patch")).SetIcon(UIcons.SimpleUpdateArrow).Danger(),
                         noConfigure: b => b.SetText(t("Cancel")).SetIcon(UIcons.CrossSmall));
             }
             
             // Same flow as HandlePatch, but posts to the upload endpoint, whose button tooltip
             // says it replaces all interface files.
             static void HandleUpdate(File file)
             {
                 void Update()
                 {
                     Task.Run(async () =>
                     {
                         var pm = UI.ProgressModal().ProgressIndeterminated();

                         pm.Show();
                         try
                         {
                             await REQ.New("website", "upload")
                                 .WithBlob(file)
                                 .PostAsync();
                         }
                         catch (Exception E)
                         {
                             Alert.Error(t("Upload website"), E.Message);
                             return;
                         }
                         finally
                         {
                             pm.Hide();
                         }

                         Alert.Success(t("Upload website"), t("Completed!"));
                         // Re-matches the current route so the uploaded interface is loaded.
                         Router.ForceMatchCurrent();
                     });
                 }

                 // Confirmation text warns that the update may break the front-end; Yes starts
                 // Update and No does nothing.
                 UI.Dialog(t("Front-End Update"), closeButton: true)
                     .Content(UI.TextBlock(t("Do you really want to update the front-end?\nThis might break the front-end and require manual rollback on the server.")).Small())
                     .YesNo(
                         onYesButton: Update,
                         onNoButton: () => { },
                         yesConfigure: b => b.SetText(t("Upload")).SetIcon(UIcons.SimpleUpdateArrow).Danger(),
                         noConfigure: b => b.SetText(t("Cancel")).SetIcon(UIcons.CrossSmall));
             }


             // The handlers above are local functions, so only the assembled component leaves this
             // method.
             return CreateComp();
         }
         

        /// <summary>
        /// Skips the request when the name is unchanged; App.Name is updated only after the POST
        /// succeeds, so a failed request leaves the local name as it was.
        /// </summary>
        internal static async Task SaveAppNameAsync(string appName)
        {
            if (appName == App.Name)
                return;

            await REQ.New("graph", "app-name")
                .WithParameter("name", appName)
                .PostAsync();

            UI.Toast().Success(t("App name saved"));

            App.Name = appName;
        }

        /// <summary>
        /// Uploads the SVG, then increments the logo counter so anything observing it reloads the
        /// logo; a failed request skips both the toast and the increment.
        /// </summary>
        internal static async Task SaveLogoAsync(File file)
        {
            await REQ.New("graph", "logo")
                .WithBlob(file)
                .PostAsync();

            UI.Toast().Success(t("Logo uploaded"));

            App.LogoObservable.Value++;
        }
        
        /// <summary>
        /// Uploads the document and shows a toast; no local state changes afterwards.
        /// </summary>
        internal static async Task SaveTermsOfServiceAsync(File file)
        {
            await REQ.New("graph", "terms-of-service")
                .WithBlob(file)
                .PostAsync();

            UI.Toast().Success(t("Terms of service uploaded"));
        }

        /// <summary>
        /// Delegates to the page built in the constructor, so every call renders the same
        /// component.
        /// </summary>
        public HTMLElement Render() => _content.Render();
    }
}
