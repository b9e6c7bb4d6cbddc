/*
 * Shows the forced search-query substitutions fetched from Search, grouped into regex and
 * exact-match entries, and lets the user add, edit or delete them. The shared observable list
 * starts empty and is filled by an unawaited fetch. A successful add, or a delete from a row's
 * button, refetches the whole list and replaces its contents, which rebuilds the deferred view.
 * Edits happen in a modal that works on a copy of the entry, so the listed entry is untouched
 * until the user saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Schema;
using Tesserae;
using TNT;

namespace Mosaik.Settings
{
    class SearchReplacementSettings : ISettingsPage
    {
        /// <summary>
        /// A new list is created on each CreateDeferedArea call, and LoadReplacementsAsync writes
        /// into whichever list is current at that moment.
        /// </summary>
        ObservableList<ForcedSearchReplacement> _replacements;


        public string Path => "replacements";

        public string Name => T.t("Replacements");

        public string Title => Name;

        public string Description => T.t("Perform forced substitutions on search queries");

        public UIcons Icon => UIcons.PressCaps;

        /// <summary>
        /// Marked async but awaits nothing: it registers this page in visibleSettings and returns
        /// the deferred view at once. The path argument is not used.
        /// </summary>
        public async Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            visibleSettings.Add(this);

            return CreateDeferedArea();
        }

        IComponent CreateDeferedArea()
        {
            // Created empty so the deferred view has a list to render before the server fetch
            // completes.
            _replacements = new ObservableList<ForcedSearchReplacement>(System.Array.Empty<ForcedSearchReplacement>());

            // Not awaited, so the view is returned immediately and filled in when the fetch's
            // Clear and AddRange update the list.
            LoadReplacementsAsync().FireAndForget();

            // The builder runs again when the list changes, so every row is rebuilt from the
            // current contents.
            return UI.Defer(_replacements, (settings) =>
            {
                return UI.If(settings == null,
                    () => UI.CenteredCardWithBackground(UI.TextBlock(T.t("Loading...")))
                ,
                    () =>
                    {
                        // Each entry's edit callback opens the editor on that entry. Its delete
                        // callback deletes with a toast and a reload. Group names are drawn as
                        // small separator headers.
                        return UI.SearchableGroupedList((from sr in settings
                                                                    select new SearchableReplacement(sr, () => ReplacementEditor(sr), async () => await DeleteReplacementAsync(sr, true))).ToArray(), g => UI.HorizontalSeparator(UI.TextBlock(g).SemiBold().Tiny().Secondary()).Left()
                                                                    )
                                        .AfterSearchBox
                                        (

                                            UI.Button(T.t("Add Replacement")).SetIcon(UIcons.Plus, size: TextSize.Small).OnClick(() => ReplacementEditor())

                        );
                    }).AsTask();
            });
        }

        /// <summary>
        /// With no argument this opens a blank editor whose language defaults to English; otherwise
        /// it edits a copy of the given entry.
        /// </summary>
        void ReplacementEditor(ForcedSearchReplacement existing = null)
        {
            var modal = UI.Modal(T.t("New search query replacement")).LightDismiss().ShowCloseButton();


            // The copy keeps the listed entry unchanged if the modal is dismissed, and the
            // untouched original is what gets deleted from the server on save.
            var replacement = existing?.Clone() ?? new ForcedSearchReplacement { Language = (LanguageDTO)Language.English };
            var validator = UI.Validator();

            var btnSave = UI.Button(T.t("Save")).SetIcon(UIcons.Disk).Primary();


            // The Save button stays disabled while any validated text box in the editor is
            // invalid.
            validator.OnValidation(validity =>
            {
                btnSave.Disabled(validity == ValidationState.Invalid);
            });

            modal.Content(CreateEditor(validator, replacement).S());
            // Runs validation once up front, so a new entry with empty pattern and replacement
            // opens with Save already disabled.
            validator.Revalidate();


            modal.SetFooterCommands(
                btnSave.OnClickSpinWhile(async () =>
                {
                    if (validator.IsValid)
                    {
                        // An edit is saved as delete-then-add, so the old entry is removed first.
                        // If the add then fails, the original entry is put back and the list
                        // reloaded. The delete skips its own reload and toast, because the add
                        // reloads afterwards.
                        if (existing != null)
                            await DeleteReplacementAsync(existing, false);

                        try
                        {
                            await AddReplacementAsync(replacement);
                        }
                        catch when (existing != null)
                        {
                            // Restores the original entry directly through Search, without a
                            // toast. Rethrowing lets the spinning button see the failure, and the
                            // modal is not hidden.
                            await Search.AddSearchReplacement(existing);
                            await LoadReplacementsAsync();
                            throw;
                        }
                        // Reached only when the add succeeded.
                        modal.Hide();
                    }

                }));



            modal.Show();

        }


        /// <summary>
        /// The parameter is the working copy, and every control writes straight into it as the user
        /// changes values.
        /// </summary>
        IComponent CreateEditor(Validator validator, ForcedSearchReplacement existing)
        {
            var lang = UI.LanguagesSingleSelectDropdown(null, (Language)existing.Language);
            // Only future changes are observed, so the initial selection does not overwrite the
            // copy's language.
            lang.AsObservable().ObserveFutureChanges(l => existing.Language = (LanguageDTO)l.Value);

            return UI.Stack(Stack.Orientation.Vertical)
                .WS()
                .Children(

                    UI.Label(T.t("Language:")).Inline().AutoWidth().SetContent(lang),

                UI.Label(T.t("Replacement Type:")).Inline().AutoWidth().SetContent(
                    UI.Dropdown()
                        .Items(
                            UI.DropdownItem(T.t("Regex"), "")
                                .SelectedIf(existing.IsRegexPattern)
                                .OnSelected(i => existing.IsRegexPattern = true),
                            UI.DropdownItem(T.t("Match"), "")
                                .SelectedIf(!existing.IsRegexPattern)
                                .OnSelected(i => existing.IsRegexPattern = false)

                    )
                ),

            UI.Label(T.t("Replacement Type:")).Inline().AutoWidth().SetContent(
                    UI.Dropdown()
                        .Items(
                            UI.DropdownItem(T.t("Ignore Case"), "")
                                .SelectedIf(existing.IsCaseInsensitive)
                                .OnSelected(i => existing.IsCaseInsensitive = true),
                            UI.DropdownItem(T.t("Case Sensitive"), "")
                                .SelectedIf(!existing.IsCaseInsensitive)
                                .OnSelected(i => existing.IsCaseInsensitive = false)

                    )
                ),

            UI.Label(T.t("Pattern / Word:")).Inline().AutoWidth().SetContent(


                UI.TextBox("").SetText(existing.Pattern ?? "").Validation(Validation.NotEmpty, validator, validateOnlyAfterBlur: false)
                .OnInput((tb, _) => existing.Pattern = tb.Text)


                     ),


            UI.Label(T.t("Replacement:")).Inline().AutoWidth().SetContent(
                UI.TextBox("").SetText(existing.Replacement ?? "").Validation(Validation.NotEmpty, validator, validateOnlyAfterBlur: false)
                .OnInput((tb, _) => existing.Replacement = tb.Text)
            ));

        }

        /// <summary>
        /// Clear and AddRange replace the entire list with the server's current entries rather than
        /// merging them.
        /// </summary>
        async Task LoadReplacementsAsync()
        {
            var sr = await Search.GetSearchReplacements();
            _replacements.Clear();
            _replacements.AddRange(sr);
        }


        /// <summary>
        /// If the server call throws, neither the toast nor the reload happens, and the exception
        /// reaches the caller's restore logic.
        /// </summary>
        async Task AddReplacementAsync(ForcedSearchReplacement fsr)
        {
            await Search.AddSearchReplacement(fsr);
            UI.Toast().Success(T.t("Replacement added ✔"));
            await LoadReplacementsAsync();
        }

        /// <summary>
        /// The editor passes false, so the intermediate delete is silent. The row's delete button
        /// passes true, which shows a toast and refetches the list.
        /// </summary>
        async Task DeleteReplacementAsync(ForcedSearchReplacement fsr, bool reloadSettingsAfter)
        {
            await Search.DeleteReplacement(fsr);

            if (reloadSettingsAfter)
            {
                UI.Toast().Success(T.t("Replacement deleted 🔥"));

                await LoadReplacementsAsync();
            }
        }


        /// <summary>
        /// Adapts one replacement for the searchable grouped list. Its row component is built once
        /// in the constructor and returned unchanged by Render.
        /// </summary>
        class SearchableReplacement : ISearchableGroupedItem
        {
            ForcedSearchReplacement _replacement;
            IComponent _container;

            public SearchableReplacement(ForcedSearchReplacement sr, System.Action edit, Func<Task> delete)
            {
                _replacement = sr;
                _container = UI.HStack()
                .AlignItemsCenter().WS().PL(8)
                .Children(



                    UI.HStack().AlignItemsCenter()
                    .Grow()
                    .MinWidth(200.px())
                    .Children(

                    UI.TextBlock(_replacement.Pattern).PR(8),
                    UI.Icon(UIcons.ArrowNarrowRight).XSmall().PR(8),
                    UI.TextBlock(_replacement.Replacement).Ellipsis(),
                    UI.TextBlock(_replacement.IsCaseInsensitive ? T.t("Ignore Case") : T.t("Case Sensitive")).Ellipsis().PL(8)


                    ),

                UI.Button("").Compact().SetIcon(UIcons.Edit3).Tooltip(T.t("Edit")).OnClick((b, _) => edit()),
                    UI.Button("").Compact().SetIcon(UIcons.TrashX, "var(--tss-danger-background-color)").Tooltip(T.t("Delete")).OnClickSpinWhile(delete)
                );
            }


            public string Group => _replacement.IsRegexPattern ? T.t("Regex") : T.t("Exact Match");

            /// <summary>
            /// Case-insensitive substring search over both pattern and replacement. For example,
            /// the term "Foo" matches the pattern "myfoo".
            /// </summary>
            public bool IsMatch(string searchTerm)
            {
                searchTerm = searchTerm.ToLower();

                return _replacement.Pattern.ToLower().Contains(searchTerm) || _replacement.Replacement.ToLower().Contains(searchTerm);
            }

            public IComponent Render() => _container;
        }

    }
}
