/*
 * Shows a settings page with two editable sections, proxy settings and cloud service settings,
 * each fetched from Graph into its own observable. The constructor builds the view once, and that
 * starts both loads without awaiting them. Each section shows a loading card while its observable
 * holds null, and an editor with a Save button once a value arrives. Saving sends the edited
 * holder back through Graph, shows a toast or an error alert, and reloads that section so its
 * observable gets a fresh value.
 */
using System;
using System.Threading.Tasks;
using static H5.Core.dom;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Schema;
using Tesserae;
using Tesserae.HTML;
using static TNT.T;

namespace Mosaik.Settings
{
    class NetworkSettingsView : IComponent
    {
        /// <summary>
        /// Holds the fetched cloud services settings; the view treats null as still loading.
        /// </summary>
        readonly SettableObservable<SettingsHolder> _cloudServicesSettings = new SettableObservable<SettingsHolder>();
        readonly SettableObservable<SettingsHolder> _proxySettings = new SettableObservable<SettingsHolder>();

        public NetworkSettingsView()
        {
            // Built once here, so both loads start once per instance and Render only reuses the
            // result.
            _content = CreateView();
        }

        IComponent CreateView()
        {
            // Not awaited: the page is returned at once and each section fills in when its
            // observable is set.
            LoadCloudServicesSettings().FireAndForget();
            LoadProxySettingsAsync().FireAndForget();

            return UI.SettingsPage(
                UI.SettingArea(t("Proxy Settings"),
                    UI.Defer(_proxySettings, (settings) => 
                        UI.If(settings == null, () => UI.CenteredCardWithBackground(UI.TextBlock(t("Loading..."))), () =>
                            RenderProxySettings(settings)
                    ).AsTask())
                ),
                UI.SettingArea(t("Cloud Services"),
                    UI.Defer(_cloudServicesSettings, (settings) => 
                        UI.If(settings == null, () => UI.CenteredCardWithBackground(UI.TextBlock(t("Loading..."))), () =>
                            RenderCloudServicesSettings(settings)
                    ).AsTask()).WS()
                )
            );
        }

        /// <summary>
        /// The editor works on the same holder object that the Save click later sends, so edits
        /// reach SaveProxySettingsAsync without copying.
        /// </summary>
        IComponent RenderProxySettings(SettingsHolder settings)
        {
            Validator validator = UI.Validator();
            var btnSave = UI.Button("Save")
                .SetIcon(UIcons.CloudUploadAlt);

            btnSave.Primary();

            var s =
                UI.Stack()
                .S()
                .Children(
                    SettingsHolderEditor.Create(validator, settings),
                    UI.Raw().H(10.px()).Grow(),
                    btnSave
                );

            // Disables Save while the validator reports Invalid; Revalidate runs the check once so
            // the button starts in the matching state.
            validator.OnValidation((validity) =>
            {
                btnSave.Disabled(validity == ValidationState.Invalid);
            });
            validator.Revalidate();

            // Validity is checked inside the spinning action, so a click while invalid finishes
            // without sending anything.
            btnSave.OnClickSpinWhile(async () =>
            {
                if (validator.IsValid)
                {
                    await SaveProxySettingsAsync(settings);
                }
            });

            return s;
        }


        IComponent RenderCloudServicesSettings(SettingsHolder settings)
        {
            Validator validator = UI.Validator();
            var btnSave = UI.Button("Save")
                .SetIcon(UIcons.CloudUploadAlt);

            btnSave.Primary();

            var s =
                UI.Stack()
                .S()
                .Children(
                    SettingsHolderEditor.Create(validator, settings),
                    UI.Raw().H(10.px()).Grow(),
                    btnSave
                );

            validator.OnValidation((validity) =>
                btnSave.Disabled(validity == ValidationState.Invalid));
            validator.Revalidate();

            // Here validity is checked before the spinner starts, so a click while invalid returns
            // without spinning.
            btnSave.OnClick((b, _) =>
            {
                if (!validator.IsValid) 
                    return;

                b.SpinWhile(async () =>
                {
                    await SaveSettingsAsync(settings);
                });
            });

            return s;
        }

        async Task LoadCloudServicesSettings()
        {
            // Setting Value replaces null with the result, letting the deferred section switch
            // from the loading card to the editor.
            _cloudServicesSettings.Value = await Graph.GetCloudServicesSettings();
        }

        private async Task SaveSettingsAsync(SettingsHolder settings)
        {
            try
            {
                await Graph.SetCloudServicesSettings(settings);
                UI.Toast().Success(t("Settings updated"));
                // Reloads after a successful save so the section shows what was stored; skipped if
                // the save throws.
                await LoadCloudServicesSettings();
            }
            catch (Exception E)
            {
                // Any exception from the save or the reload lands here; its message is shown in an
                // alert and nothing is rethrown.
                Alert.Error(t("Failed to save settings"), E.Message);
            }
        }

        async Task LoadProxySettingsAsync()
        {
            _proxySettings.Value = await Graph.GetProxySettings();
        }

        private async Task SaveProxySettingsAsync(SettingsHolder settings)
        {
            try
            {
                await Graph.SetProxySettings(settings);
                UI.Toast().Success(t("Settings updated - You need to restart Curiosity for the settings to take effect."));
                // Same reload-after-save pattern as the cloud section, replacing the proxy
                // observable's value.
                await LoadProxySettingsAsync();
            }
            catch (Exception E)
            {
                Alert.Error(t("Failed to save settings"), E.Message);
            }
        }


        readonly IComponent _content;
        public HTMLElement Render()
        {
            return _content.Render();
        }
    
   }
}
