using System;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static H5.Core.dom;

namespace Mosaik.Settings
{
    /// <summary>
    /// The AI Integrations page: which AI service the workspace's assistant uses, how to reach it
    /// and how it is prompted. Loaded from the server and saved back with its Save button.
    /// </summary>
    class AIAssistantSettings : IComponent
    {
        readonly IComponent _content;

        public AIAssistantSettings(Parameters state)
        {
            _content = Mosaik.UI.HubStack(T.t("AI Integrations"), "#/admin/ai-integrations", "#/admin/home")
                .Section(Mosaik.UI.SettingsPage(
                    Mosaik.UI.SettingArea(T.t("AI Assistant"),
                        PreferencesView.SettingsForm(() => REQ.New("ai", "settings").GetAsync<SettingsHolder>(),
                            s => REQ.New("ai", "settings").WithBody(s).PostAsync(),
                            T.t("AI settings updated")))));
        }

        public HTMLElement Render() => _content.Render();
    }
}
