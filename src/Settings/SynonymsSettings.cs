/*
 * Builds a settings page that lists predefined synonym pairs for a chosen language and lets the
 * user add or inspect them in a modal. Picking a language in the dropdown writes it into the
 * shared _uiSettings config and reloads the pairs into _displayedSynonyms, which the searchable
 * grouped list renders. Both the Add button and each row's eye button call EditSynonymModal. That
 * method fetches one word's synonym settings, turns them into observable lists for the modal, and
 * on save writes them back before reloading through the callback it was given.
 * SynonymsSettingsObservable converts between the serializable settings and those editable lists.
 */
namespace Mosaik.Settings
{
    using System.Linq;
    using static Tesserae.UI;
    using System.Threading.Tasks;
    using Tesserae;
    using Mosaik.Schema;
    using System;
    using System.Collections.Generic;
    using TNT;

    class SynonymsSettings : ISettingsPage
    {
        public string Path => "synonyms";

        public string Name => T.t("Predefined Synonyms");

        public string Title => this.Name;

        public string Description => T.t("Configure synonyms for search");

        public UIcons Icon => UIcons.MagicWand;

        public Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
        {
            // The page adds itself to the caller's list every time its view is created, so
            // creating the view twice adds it twice.
            visibleSettings.Add(this);

            return PredefinedSynonymsConfig().AsTask();
        }


        /// <summary>
        /// Config shared with every row: the language starts as Language.Default and the tolerance
        /// as 0.9. Rows hold it as a ReadOnlyObservable and read it when clicked, so they always
        /// use the language selected at that moment.
        /// </summary>
        readonly SettableObservable<Config> _uiSettings = new (new Config { Language = Language.Default });
        /// <summary>
        /// Row source for the grouped list; FetchSynonymPageAsync clears and refills it on each
        /// reload.
        /// </summary>
        readonly ObservableList<SearchableSynonym> _displayedSynonyms = new ObservableList<SearchableSynonym>();

        internal class Config
        {
            public Language Language;

            public Single Tolerance = 0.9f;
        }

        /// <summary>
        /// Seeds the search box text when the view is built; null yields an empty box.
        /// </summary>
        public static string OpenWithTerm;

        IComponent PredefinedSynonymsConfig()
        {
            var lang = Mosaik.UI.LanguagesSingleSelectDropdown();

            lang.AsObservable().Observe(l => {
                // Only a selected value counts: clearing the dropdown keeps the previous language
                // and list.
                if (l.HasValue)
                {
                    _uiSettings.Value.Language = l.Value;

                    // Not awaited, so the dropdown handler returns before the list is reloaded.
                    FetchSynonymPageAsync().FireAndForget();
                }
            });

            return UI.Defer( _uiSettings, async updatedSettings => {

                // Captured by the search box callback so the Add handler can read the typed text
                // later; it stays null until the builder has run that callback.
                SearchBox synonymSearchBox = null;

                // Group headers show each group key as bold primary text over a left-aligned
                // separator.
                return UI.SearchableGroupedList(_displayedSynonyms, searchText => Tesserae.UI.HorizontalSeparator(Tesserae.UI.TextBlock(searchText)
                        .Primary().SemiBold()).Left())
                    .SearchBox(sb => {
                        synonymSearchBox = sb;

                        sb.SetPlaceholder(T.t("Type to search existing, or enter a new one word to add"));
                        sb.SetText(OpenWithTerm ?? "");
                    })
                    .BeforeSearchBox(lang)
                    .AfterSearchBox(
                        UI.Button(T.t("Add Synonym"))
                        .SetIcon(Tesserae.UIcons.PlusCircle)
                        .OnClick((s, e) => {
                            // Empty or whitespace-only text is refused with a toast, and no
                            // request is sent.
                            if (string.IsNullOrWhiteSpace(synonymSearchBox.Text))
                            {
                                UI.Toast().Error(T.t("Please add a term in the search box first."));
                            }
                            else
                            {
                                Task.Run(async () =>
                                {
                                    // The raw, untrimmed search text becomes the word.
                                    // EditSynonymModal returns once the modal is shown, because
                                    // Show is not awaited, so the box is cleared at that point
                                    // rather than after saving.
                                    await EditSynonymModal(_uiSettings.Value.Language, synonymSearchBox.Text, _uiSettings.Value.Tolerance, FetchSynonymPageAsync);

                                    synonymSearchBox.SetText("");
                                }).FireAndForget();
                            }
                        })
                    )
                    .WithNoResultsMessage(() => UI.TextBlock(T.t("No more possible synonyms")).TextCenter().WS().PT(16));
            });
        }

        /// <summary>
        /// Static so that both the page and each SearchableSynonym row can open the editor with
        /// their own language, word and tolerance.
        /// </summary>
        public static async Task EditSynonymModal(Language language, string word, Single tolerance, Func<Task> onClose)
        {
            var elements = await Mosaik.API.Synonyms.SearchSynonyms(language, word, tolerance);

            var elementsObservable = SynonymsSettingsObservable.FromSerializable(elements);

            SynonymSettingsModal.Show(word, elementsObservable, async () => {

                // Sends one PutSynonyms per synonym and a second one, with the two words swapped,
                // for each synonym flagged as linked. All requests run in parallel, and onClose
                // runs only after every one has finished.
                await Task.WhenAll(
                        elementsObservable.Synonyms.Select(w => Mosaik.API.Synonyms.PutSynonyms(language, w.Item1, word, elementsObservable.ToSerializable(w.Item1, word)))
                    .Concat(elementsObservable.Synonyms.Where(w => w.Item2)
                        .Select(w => Mosaik.API.Synonyms.PutSynonyms(language, word, w.Item1, elementsObservable.ToSerializable(word, w.Item1)))
                    ));

                await onClose();
            });
        }

        async Task FetchSynonymPageAsync()
        {
            // One request for the current language with the bounds 0 and 10,000; no further pages
            // are fetched.
            var elements = await Mosaik.API.Synonyms.FetchSynonyms(null, 0, 10_000, _uiSettings.Value.Language);

            _displayedSynonyms.Clear();
            // Each result's first word is both the row name and its group, so pairs sharing a
            // first word appear under one header.
            _displayedSynonyms.AddRange(elements.Results
                .Select(e => new SearchableSynonym(e.Item1, e.Item2, e.Item1, _uiSettings, FetchSynonymPageAsync))
                .ToArray());
        }

        /// <summary>
        /// One row of the grouped list. The onClose callback it is given reloads the list after the
        /// modal saves.
        /// </summary>
        internal class SearchableSynonym : ISearchableGroupedItem
        {
            public string Name;
            public string LinkedTo;
            readonly ReadOnlyObservable<Config> _uiSettings;
            readonly Func<Task> _onClose;

            readonly string _group;

            public string Group => _group;

            public SearchableSynonym(string name, string linkedTo, string group, ReadOnlyObservable<Config> uiSettings, Func<Task> onClose)
            {
                this.Name = name;
                this.LinkedTo = linkedTo;
                this._group = group;

                _uiSettings = uiSettings;
                _onClose = onClose;
            }

            /// <summary>
            /// Case-insensitive substring test against name, linked word and group. A null field
            /// would throw here.
            /// </summary>
            public bool IsMatch(string searchTerm) => 
                this.Name.ToLower().Contains(searchTerm.ToLower()) ||
                this.LinkedTo.ToLower().Contains(searchTerm.ToLower()) ||
                this.Group.ToLower().Contains(searchTerm.ToLower());

            /// <summary>
            /// Three equally sized columns (word, arrow, linked word) followed by an eye button
            /// that opens the editor for Name.
            /// </summary>
            public IComponent Render() => UI.HStack()
                .WS()
                .PL(16)
                .Children(
                    UI.TextBlock(Name).Grow().MinWidth(100.px()).Width(10.px()).AlignCenter().PR(8),
                    UI.Icon(UIcons.BiArrowsArrowsAltHorizontal).Grow().MinWidth(100.px()).Width(10.px()).AlignCenter().PR(8),
                    UI.TextBlock(LinkedTo).Grow().MinWidth(100.px()).Width(10.px()).AlignCenter().PR(8),
                    UI.Button("")
                    .Compact()
                    .SetIcon(UIcons.Eye)
                    .OnClick((s, e) => Task.Run(async () => await SynonymsSettings.EditSynonymModal(_uiSettings.Value.Language, Name, _uiSettings.Value.Tolerance, _onClose)).FireAndForget())
                );
        }


        /// <summary>
        /// A suggested term that carries either a similarity score or a count of user votes.
        /// </summary>
        internal class SimilarTokenOrUserVotes
        {
            public string Value;

            public Single? Score;

            public int? UserDownVotes;

            public int? UserUpVotes;

            public IComponent RenderIndicator()
            {
                // Priority is score, then down votes, then up votes, else an empty block. A score
                // of 0.934 prints as "0.93".
                if(this.Score.HasValue)
                {
                    return UI.TextBlock($"{this.Score.Value:n2}").Small().AlignCenter();
                }
                else if (this.UserDownVotes.HasValue)
                {
                    return UI.Icon(UIcons.ThumbsDown).Tooltip(T.t((FormattableString)$"{this.UserDownVotes.Value} user(s) removed this synonym to their search"));
                }
                else if (this.UserUpVotes.HasValue)
                {
                    return UI.Icon(UIcons.ThumbsUp).Tooltip(T.t((FormattableString)$"{this.UserUpVotes.Value} user(s) added this synonym to their search"));
                }
                else
                {
                    return UI.TextBlock("");
                }
            }
        }

        /// <summary>
        /// A two-column details row holding a term and its score, with clicks disabled.
        /// </summary>
        internal class SynonymListItem : IDetailsListItem<SynonymListItem>
        {
            public SynonymListItem(string term, Single score)
            {
                Term = term;
                Score = score;
            }

            public string Term { get; }

            public Single Score { get; }

            public int CompareTo(SynonymListItem other, string columnSortingKey)
            {
                // A null other throws. Any sort key other than Term or Score throws
                // InvalidOperationException.
                if (other == null)
                {
                    throw new ArgumentException(nameof(other));
                }

                if (columnSortingKey.Equals(nameof(Term)))
                {
                    // Ordinal comparison, so "Zoo" sorts before "apple".
                    return string.Compare(this.Term, other.Term, StringComparison.Ordinal);
                }
                else if (columnSortingKey.Equals(nameof(Score)))
                {
                    return this.Score.CompareTo(other.Score);
                }
                else
                    throw new InvalidOperationException("Can not match " + columnSortingKey +
                                                        " to current list item");
            }

            public void OnListItemClick(int listItemIndex)
            {

            }

            public IEnumerable<IComponent> Render(IList<IDetailsListColumn> columns, Func<IDetailsListColumn, Func<IComponent>, IComponent> createGridCellExpression)
            {
                // Assumes at least two columns, in the order term, score.
                yield return createGridCellExpression(columns[0], () => UI.TextBlock(this.Term));
                yield return createGridCellExpression(columns[1], () => UI.TextBlock(this.Score.ToString()));
            }

            public bool EnableOnListItemClickEvent { get; } = false;
        }

        /// <summary>
        /// Editable form of one word's synonym settings that the modal binds to.
        /// </summary>
        internal class SynonymsSettingsObservable
        {
            public ObservableList<(string word, bool isLinked)> Synonyms;

            public ObservableList<string> Alternates;

            public ObservableList<string> Blocked;

            public ObservableList<SimilarTokenOrUserVotes> Possible { get; set; }


            public static SynonymsSettingsObservable FromSerializable(SynonymsSettingsSerializable ss)
            {
                // Keeps the 100 highest-scoring similar tokens.
                IEnumerable<SimilarTokenOrUserVotes> f = ss.Possible.OrderByDescending(st => st.Score)
                    .Select(st => new SimilarTokenOrUserVotes{ Value = st.Value, Score = st.Score }).Take(100).ToArray();

                // Up-voted alternates sorted by vote count, followed by blocked terms sorted by
                // count. No limit applies to either.
                IEnumerable<SimilarTokenOrUserVotes> users = ss.UsersAlternates.OrderByDescending(kv => kv.Value)
                    .Select(kv => new SimilarTokenOrUserVotes { Value = kv.Key, UserUpVotes = kv.Value })
                    .Concat(ss.UsersBlocked.OrderByDescending(kv => kv.Value)
                    .Select(kv => new SimilarTokenOrUserVotes { Value = kv.Key, UserDownVotes = kv.Value })).
                        ToArray();

                return new SynonymsSettingsObservable
                {
                    Synonyms = new ObservableList<(string, bool)>(false, ss.Synonyms.Select(s => (s, ss.Linked.Contains(s))).ToArray()),
                    Alternates = new ObservableList<string>(false, ss.Alternates),
                    Blocked = new ObservableList<string>(false, ss.Blocked),
                    Possible = new ObservableList<SimilarTokenOrUserVotes>(false, f.Concat(users).ToArray())
                };
            }

            /// <summary>
            /// Removes wordToLink and appends word when the two differ, so with Synonyms [a, b],
            /// ToSerializable("x", "a") gives [b, x]. The linked flags and Possible are not carried
            /// over.
            /// </summary>
            public SynonymsSettingsSerializable ToSerializable(string word, string wordToLink)
            {
                return new SynonymsSettingsSerializable
                {
                    Synonyms = Synonyms.Where(w => w.Item1 != wordToLink).Select(w => w.Item1).Concat(wordToLink != word ? new string[] { word } : new string[] { }).ToArray(),
                    Alternates = this.Alternates.ToArray(),
                    Blocked = Blocked.ToArray()
                };
            }
        }
    }
}
