/*
 * Runs the first setup of a workspace on a single card. The form takes a name, prefilled from the
 * current app name, and the main language of the data. The finish button stays disabled while the
 * name is empty. Finishing saves the name, configures language defaults, refreshes the interface
 * settings and then navigates to the Data Hub.
 */
using System;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Tesserae;
using TNT;
using static H5.Core.dom;
using static Tesserae.UI;

namespace Mosaik.Views
{
    /// <summary>
    /// The first setup of a workspace, shown without navigation: the workspace's name and the
    /// language of its data. Finishing sets both up and opens the Data Hub.
    /// </summary>
    class OOBEView : IComponent
    {
        readonly IComponent _content;

        public OOBEView(Parameters state)
        {
            var validator = Validator();

            var name = TextBox(App.Name ?? "").SetPlaceholder(T.t("Workspace name"))
                .Validation(Validation.NotEmpty, validator);

            // The dropdown starts with English selected.
            var language = Mosaik.UI.LanguagesSingleSelectDropdown(null, Language.English);

            var btnFinish = Button(T.t("Finish Setup")).Primary().SetIcon(UIcons.Rocket);

            // Keeps the finish button disabled whenever validation fails. The Revalidate call
            // right after it sets the starting state, so an empty prefilled name starts disabled.
            validator.OnValidation(validity => btnFinish.Disabled(validity == ValidationState.Invalid));
            validator.Revalidate();

            btnFinish.OnClickSpinWhile(async () =>
            {
                // Checked again on click, so an invalid name never reaches FinishAsync.
                validator.Revalidate();
                if (!validator.IsValid)
                    return;

                // The name is trimmed; with no selection the language falls back to English.
                await FinishAsync(name.Text.Trim(), language.SelectedItem.HasValue ? language.SelectedItem.Value : Language.English);
            });

            _content = Mosaik.UI.CenteredCardWithBackground(
                VStack().WS().Children(
                    TextBlock(T.t("Welcome")).Large().SemiBold().PB(8),
                    TextBlock(T.t("Let's set up your workspace. You can change these choices later in the settings.")).Secondary().PB(24),
                    TextBlock(T.t("1. Name your workspace")).SemiBold().PB(8),
                    Label(T.t("Name")).Inline().AutoWidth().SetContent(name).PB(16),
                    TextBlock(T.t("2. Choose the main language of your data")).SemiBold().PB(8),
                    TextBlock(T.t("Text in this language will be parsed, and search queries understood, with the default language models.")).Secondary().PB(8),
                    Label(T.t("Language")).Inline().AutoWidth().SetContent(language).PB(24),
                    btnFinish));
        }

        static async Task FinishAsync(string workspaceName, Language language)
        {
            // The three calls run in order and each is awaited, so the settings refresh comes
            // after both the name and the language defaults are stored. If any of them throws, the
            // toast and the navigation are skipped.
            await REQ.New("graph", "app-name").WithParameter("name", workspaceName).PostAsync();
            await API.NLP.ConfigureDefaultsForLanguage(language);
            await App.RefreshUISettings();

            Toast().Success(T.t("Your workspace is ready"));
            Router.Navigate("#/admin/data");
        }

        public HTMLElement Render() => _content.Render();
    }
}
