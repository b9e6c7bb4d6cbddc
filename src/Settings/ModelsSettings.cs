/*
 * A settings page that loads the NLP models, filters them by language and model type, and offers
 * dialogs to create pattern spotter models and spotter models built from graph data. CreateView
 * fills an observable list from the server, and a deferred view rebuilds the searchable list each
 * time that list changes. Each creation flow awaits its NLP call, then hides its modal, shows a
 * toast, and calls the shared refresh callback, which fetches the models again and so redraws the
 * list. Finally it opens the model editor for the new model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Components;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;
using System.Threading.Tasks;
using static Tesserae.UI;
using static TNT.T;
using UIcons = Tesserae.UIcons;
using Tesserae.HTML;
using Mosaik.API;
using Mosaik;

namespace Mosaik.Settings
{
    class ModelsSettings : ISettingsPage
    {
        public string Path => "models";

        public string Name => t("Models");

        public string Title => Name;

        public string Description => t("Create and edit models used for parsing & capturing text data.");

        public UIcons Icon => UIcons.Monitoring;

        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            // Adds this page to the caller's list of visible settings pages before the view is
            // built.
            visibleSettings.Add(this);

            // Starts empty, so the first render shows no models until the fetch below completes.
            var obsModels = new ObservableList<ModelInfo>(Array.Empty<ModelInfo>());

            async Task updateModels()
            {
                var models = await NLP.GetModels();
                // Clearing before adding replaces the contents instead of appending a second copy
                // on each refresh.
                obsModels.Clear();
                obsModels.AddRange(models);
            }

            // Not awaited, so CreateView returns at once and the deferred view redraws when the
            // fetch fills the list.
            updateModels().FireAndForget();

            return UI.Defer(obsModels, async models =>
            {
                // Every create dialog and model entry receives this callback and calls it to
                // reload the list after a change.
                Action refresh = () => updateModels().FireAndForget();
                return CreateModelsSearch(models, refresh);
            }).S().AsTask();
        }

        static IComponent CreateModelsSearch(IReadOnlyList<ModelInfo> models, Action refresh)
        {
            // Only these three categories seed the dropdown options and default selections below.
            // The list itself still filters the full model set by the chosen languages and types.
            var filteredModels = models.Where(m => m.ModelCategory == ModelCategory.SpotterCS ||
                                                   m.ModelCategory == ModelCategory.SpotterStandaloneCS ||
                                                   m.ModelCategory == ModelCategory.PatternCS);

            // Languages of the filtered models start selected, while every distinct language
            // across all models is offered as an option.
            MultiSelectTypedDropdown<Language> languageDropdown = UI.LanguagesMultiSelectDropdown(filteredModels.Select(m => (Language)m.Language).ToHashSet(), models.Select(m => (Language)m.Language).Distinct().ToArray());

            var modelTypesDropdown = UI.Dropdown()
                .Multi()
                .Items(filteredModels
                    .Select(m => m.ModelType)
                    .Distinct()
                    .Select(e => UI.DropdownItem(e.Split('.').Last()).Selected().SetData(e)).ToArray()
                );

            var btnDownloadDefinitions = UI.Button()
                    .LessPadding()
                    .SetIcon(UIcons.Download)
                    .Tooltip(t("Download model definitions as an YAML file"))
                    .OnClickSpinWhile(async () =>
                     {
                         // The download is a two-step request. A token is fetched first and then
                         // passed to the download endpoint, which triggers the file download.
                         var downloadToken = await REQ.New("endpoints", "json", "download", "token").GetAsync();
                         await REQ.New("nlp", "download-model-definitions", downloadToken).TryToDownloadFileViaGetAsync();
                     });




            // Rebuilds the whole list, including the two New buttons, whenever either dropdown
            // selection changes.
            var modelsList = UI.Defer(languageDropdown.AsObservable(), modelTypesDropdown.AsObservable(),
            async (selLang, selTypes) =>
            {

                var hsLang = new HashSet<Language>(selLang);
                // Matches on the full type string stored as item data, not the shortened label.
                var hsTypes = new HashSet<string>(selTypes.Select(i => (string)i.Data));

                var btnNewSpotter = UI.Button(t("New Spotter")).SetIcon(UIcons.CirclePlus)
                    .OnClick(() => ShowNewSpotterFromGraphModel(refresh))
                    .Compact();

                var btnNewPattern = UI.Button(t("New Pattern")).SetIcon(UIcons.CirclePlus)
                    .OnClick(() => ShowNewPatternSpotterModel(refresh))
                    .Compact();

                // A model is shown only if both its language and its type are currently selected,
                // so clearing either dropdown empties the list.
                return await UI.SearchableGroupedList(
                        models.Where(m => hsLang.Contains((Language)m.Language) && hsTypes.Contains(m.ModelType))
                        .Select(model => new SearchableModel(model, refresh))
                        .ToArray(),
                        group => UI.HorizontalSeparator(UI.TextBlock(group).Secondary()).Left()
                        )
                        .AfterSearchBox(btnNewSpotter, btnNewPattern, btnDownloadDefinitions)
                        .S()
                        .AsTask();
            });



            return UI.Stack().Children
                    (
                        UI.HStack().WS().NoWrap().Children
                        (
                            UI.Label(t("Language")).Inline().W(1).Grow(1).SetContent(languageDropdown),
                            UI.Label(t("Model Type")).Inline().W(1).Grow(1).SetContent(modelTypesDropdown)
                        ).PB(8),
                        modelsList.Height(100.px()).Grow(1)
                    ).S();
        }

        #region Model Creation and other stuff

        /// <summary>
        /// When restrictToNodeType is set, the entity name field is hidden and the model is created
        /// for that node type instead of for a typed name.
        /// </summary>
        public static void ShowNewPatternSpotterModel(Action refresh, string? restrictToNodeType = null)
        {
            bool isRestricted = !string.IsNullOrEmpty(restrictToNodeType);

            Validator validator = UI.Validator();

            // The name is registered with the validator only when unrestricted. In the restricted
            // case the hidden empty field therefore cannot block Create.
            var name = UI.TextBox().SetPlaceholder(t("Entity Name")).Required().Validation(Validation.NotEmpty, isRestricted ? null : validator);
            // No language is preselected. At creation an empty selection falls back to
            // Language.Any.
            var lang = UI.LanguagesSingleSelectDropdown(null, Language.Unknown);

            var md = UI.Modal(UI.TextBlock(isRestricted ? t($"New Pattern Spotter model for {NodeRenderer.GetDisplayName(restrictToNodeType!)}") : t("New Pattern Spotter Model")).Primary()).MinWidth(500.px());

            var btn = UI.Button(t("Create")).Primary()
                .SetIcon(UIcons.CirclePlus)
                .OnClick((_, __) =>
                {
                    // An invalid form just ignores the click. The modal stays open.
                    if (!validator.IsValid)
                        return;

                    if (isRestricted)
                        CreatePatternSpotterModelForNodeTypeAsync(restrictToNodeType!, lang.SelectedItem.GetValueOrDefault(Language.Any), md, refresh).FireAndForget();
                    else
                        CreatePatternSpotterModelAsync(name.Text.Trim(), lang.SelectedItem.GetValueOrDefault(Language.Any), md, refresh).FireAndForget();
                });

            md.Content(
                UI.Stack().Children(

                   UI.If(!isRestricted,
                    UI.Label(t("Entity Name:")).Inline().AutoWidth().SetContent(name)
                    ),
                    UI.Label(t("Language:")).Inline().AutoWidth().SetContent(lang)
                    )
                );

            md.SetFooter(btn.MarginLeft(UnitSize.Auto()));

            md.W(400.px()).Dark().Show();
        }

        /// <summary>
        /// Steps run in this order: create on the server, close the dialog, confirm with a toast,
        /// reload the list, then open the editor on the returned model id.
        /// </summary>
        public static async Task CreatePatternSpotterModelAsync(string entityName, Language language, Modal modal, Action refresh)
        {
            var modelUID = await NLP.CreatePatternSpotterModel(entityName, language);

            modal.Hide();

            UI.Toast().Success(t("Model created"));

            refresh();

            ModelEditor.ShowFor(modelUID, refresh);
        }

        /// <summary>
        /// Runs the same sequence as the name-based variant, but the server creates the model from
        /// a node type.
        /// </summary>
        public static async Task CreatePatternSpotterModelForNodeTypeAsync(string nodeType, Language language, Modal modal, Action refresh)
        {
            var modelUID = await NLP.CreatePatternSpotterModelForNodeType(nodeType, language);

            modal.Hide();

            UI.Toast().Success(t("Model created"));

            refresh();

            ModelEditor.ShowFor(modelUID, refresh);
        }

        /// <summary>
        /// Lets the user pick a node type and string field as the data source. When restricted, the
        /// choices are limited to that node type and its key field is preselected.
        /// </summary>
        public static void ShowNewSpotterFromGraphModel(Action refresh, string? restrictToNodeType = null)
        {
            bool isRestricted = !string.IsNullOrEmpty(restrictToNodeType);

            var md = UI.Modal(UI.TextBlock(isRestricted ? t($"New Spotter model for {NodeRenderer.GetDisplayName(restrictToNodeType!)}") : t("New Spotter Model")).Primary()).MinWidth(500.px());

            // Without a restriction every entry passes the filter. With one, only entries of that
            // node type remain.
            var nodeAndPropsValid = SchemaManager.GetNodeTypesAndStringFields(false, true)
                .Where(entry => !isRestricted || entry.NodeType == restrictToNodeType)
                .ToHashSet();

            (string, string)? selectedItem = isRestricted ? (restrictToNodeType!, SchemaManager.Nodes[restrictToNodeType!].Key) : ((string, string)?)null;

            // Returns the dropdown together with an observable of its selection, which drives the
            // footer below.
            var (ddlNodeTypeAndProp, defddlNodeTypeAndProp) = UI.NodeTypesAndFieldNamesSingleSelectDropdown(nodeAndPropsValid, selectedItem, true);

            var lang = UI.LanguagesSingleSelectDropdown(null, Language.Unknown);
            // The two toggles' checked states become IncludeAlias and IgnoreCase in the request.
            var toggleIncludeAliases = UI.Toggle(t("Train with Aliases"), t("Ignore Aliases"));
            var toggleIgnoreCase = UI.Toggle(t("Treat all variations as lower-case"), t("Differentiate between cases"));

            md.Content(
                UI.Stack().PT(16).Children(

                    UI.Label(t("Data Source:")).Inline().AutoWidth(1, true).SetContent(ddlNodeTypeAndProp),
                    UI.Label(t("Language:")).Inline().AutoWidth(1, true).SetContent(lang),
                    UI.Label(t("Aliases:")).Inline().AutoWidth(1, true).SetContent(toggleIncludeAliases),
                    UI.Label(t("Letter Case:")).Inline().AutoWidth(1, true).SetContent(toggleIgnoreCase)
                    )
                );


            // The footer button is rebuilt each time the data source selection changes.
            md.SetFooter(UI.Defer(defddlNodeTypeAndProp, selectedNodeTypeAndFieldName =>
            {
                var btn = UI.Button(t("Create")).Primary()
                    .SetIcon(UIcons.CirclePlus);

                // Create stays disabled until both a node type and a field are chosen.
                if (selectedNodeTypeAndFieldName.nodeType is null || selectedNodeTypeAndFieldName.propertyName is null)
                {
                    return btn.Disabled().AsTask();
                }

                return btn.OnClick(() =>
                {
                    // Values are read when the button is clicked, so the latest language and
                    // toggle states are sent. The language is cast to the DTO enum.
                    CreateSpotterModelAsync(
                        new SpotterFromGraphInfo
                        {
                            NodeType = selectedNodeTypeAndFieldName.nodeType,
                            FieldName = selectedNodeTypeAndFieldName.propertyName,
                            Language = (LanguageDTO)lang.SelectedItem.GetValueOrDefault(Language.Any),
                            IncludeAlias = toggleIncludeAliases.IsChecked,
                            IgnoreCase = toggleIgnoreCase.IsChecked,
                        },
                        md,
                        refresh).FireAndForget();
                }).AsTask();
            }).MarginLeft(UnitSize.Auto()));

            md.W(400.px()).Dark().Show();
        }

        /// <summary>
        /// Follows the same create, hide, toast, refresh and open-editor order as the pattern
        /// flows.
        /// </summary>
        static async Task CreateSpotterModelAsync(SpotterFromGraphInfo definition, Modal modal, Action refresh)
        {
            var modelUID = await NLP.CreateSpotterModel(definition);

            modal.Hide();

            UI.Toast().Success(t("Model created"));

            refresh();

            ModelEditor.ShowFor(modelUID, refresh);
        }

        #endregion
    }
}
