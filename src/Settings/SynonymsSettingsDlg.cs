/*
 * Shows a modal where the user sorts words related to one word into four observable lists held by
 * a SynonymsSettingsObservable: synonyms (each with a linked flag), alternates, possible
 * suggestions and blocked words. Each Render method observes one list and rebuilds a parallel list
 * of row objects whenever that list changes. Each row holds closures that remove its entry at a
 * captured index and insert the word at the front of another list, which in turn rebuilds the rows
 * of both lists. Show lays out the four panels and calls the save delegate whenever the modal
 * hides, reporting the result in a toast.
 */
using System;
using System.Linq;
using H5;
using static H5.Core.dom;
using Tesserae;
using TNT;
using static TNT.T;

namespace Mosaik.Settings
{
    /// <summary>
    /// Builds the four panels. Every panel reads and writes the same SynonymsSettingsObservable, so
    /// a move made in one panel shows up in another through that panel's own observer.
    /// </summary>
    static class SynonymSettingsModal
    {
        static IComponent RenderSynonyms(SynonymsSettings.SynonymsSettingsObservable ss)
        {
            // Rows are derived state. This list is cleared and refilled from ss.Synonyms on each
            // change, so rows never outlive the entries they point at.
            var synonymsSearchable = new ObservableList<SynonymsSearchable>();

            ss.Synonyms.Observe(updatedSynonyms =>
            {
                synonymsSearchable.Clear();

                // The Select index is captured by every closure below. After any RemoveAt or
                // Insert, the list changes and this rebuild runs again, so later rows get fresh
                // indices.
                synonymsSearchable.AddRange(updatedSynonyms.Select((s, index) =>
                {
                    var isLinkedObservable = new SettableObservable<bool>(s.isLinked);
                    // ObserveFutureChanges skips the initial value, so building a row writes
                    // nothing back. A toggle replaces the tuple at the same index with the same
                    // word and the new flag, which rebuilds every synonym row.
                    isLinkedObservable.ObserveFutureChanges(updatedLinked => ss.Synonyms[index] = (s.word, updatedLinked));
                    return new SynonymsSearchable(s.word, () =>
                   {
                       // Remove comes before the insert into the other list. The linked flag is
                       // dropped, because Blocked holds plain strings.
                       ss.Synonyms.RemoveAt(index);
                       ss.Blocked.Insert(0, s.word);
                   }, isLinkedObservable, () =>
                   {
                       ss.Synonyms.RemoveAt(index);
                       ss.Alternates.Insert(0, s.word);
                   });
                }).ToArray());
            });

            // The search box only exists once the SearchBox callback runs, so it is kept here for
            // the Add button to read. The null check covers a click that comes before that.
            SearchBox synonymsSearchBox = null;

            return UI.SearchableList<SynonymsSearchable>(synonymsSearchable)
                   .SearchBox(sb =>
                   {
                       synonymsSearchBox = sb;
                       sb.SetPlaceholder(t("Search or add synonyms"));
                   })
                   .AfterSearchBox(UI.Button(t("Add")).NoMargin().SetIcon(UIcons.Plus).OnClick((s, e) =>
                   {
                       if (synonymsSearchBox != null)
                       {
                           // The typed text is inserted at the front unlinked, exactly as typed,
                           // and then the box is cleared for the next entry.
                           ss.Synonyms.Insert(0, (synonymsSearchBox.Text, false));
                           synonymsSearchBox.SetText("");
                       }
                   }))
                    .WithNoResultsMessage(() => UI.TextBlock(t("No Results")).TextCenter().WS());
        }

        /// <summary>
        /// Same pattern as RenderSynonyms, but over ss.Blocked. Each row gets three actions: move
        /// to synonyms, move to alternates, or remove.
        /// </summary>
        static IComponent RenderBlocked(SynonymsSettings.SynonymsSettingsObservable ss)
        {
            var blockedSearchable = new ObservableList<BlockedSearchable>();

            ss.Blocked.Observe(updatedBlocked =>
            {
                blockedSearchable.Clear();

                blockedSearchable.AddRange(updatedBlocked.Select((b, index) =>
                {
                    return new BlockedSearchable(b, () =>
                    {
                        ss.Blocked.RemoveAt(index);
                        // A word unblocked into synonyms starts unlinked, so (b, false).
                        ss.Synonyms.Insert(0, (b, false));
                    }, () =>
                    {
                        ss.Blocked.RemoveAt(index);
                        ss.Alternates.Insert(0, b);
                    }, () =>
                    {
                        // This removes the word from Blocked only, so it leaves all four lists.
                        ss.Blocked.RemoveAt(index);
                    });
                }).ToArray());
            });

            SearchBox blockedSearchBox = null;

            return UI.SearchableList<BlockedSearchable>(blockedSearchable)
                   .SearchBox(sb =>
                   {
                       blockedSearchBox = sb;
                       sb.SetPlaceholder(t("Search or add blocked"));
                   })
                   .AfterSearchBox(UI.Button(t("Add")).NoMargin().SetIcon(UIcons.Plus).OnClick((s, e) =>
                   {
                       if (blockedSearchBox != null)
                       {
                           ss.Blocked.Insert(0, blockedSearchBox.Text);
                           blockedSearchBox.SetText("");
                       }
                   }))
                    .WithNoResultsMessage(() => UI.TextBlock(t("No blocked synonyms")).TextCenter().WS().PT(16));
        }

        /// <summary>
        /// Same pattern over ss.Alternates. Rows can move a word to synonyms (unlinked) or to
        /// blocked.
        /// </summary>
        static IComponent RenderAlternates(SynonymsSettings.SynonymsSettingsObservable ss)
        {
            var alternatesSearchable = new ObservableList<AlternatesSearchable>();

            ss.Alternates.Observe(updatedAlternates =>
            {
                alternatesSearchable.Clear();

                alternatesSearchable.AddRange(updatedAlternates.Select((a, index) =>
                {
                    return new AlternatesSearchable(a, () =>
                    {
                        ss.Alternates.RemoveAt(index);
                        ss.Synonyms.Insert(0, (a, false));
                    }, () =>
                    {
                        ss.Alternates.RemoveAt(index);
                        ss.Blocked.Insert(0, a);
                    });
                }).ToArray());
            });

            SearchBox alternatesSearchBox = null;

            return UI.SearchableList<AlternatesSearchable>(alternatesSearchable)
                   .SearchBox(sb =>
                   {
                       alternatesSearchBox = sb;
                       sb.SetPlaceholder(t("Search or add alternates"));
                   })
                   .AfterSearchBox(UI.Button(t("Add")).NoMargin().SetIcon(UIcons.Plus).OnClick((s, e) =>
                   {
                       if (alternatesSearchBox != null)
                       {
                           ss.Alternates.Insert(0, alternatesSearchBox.Text);
                           alternatesSearchBox.SetText("");
                       }
                   }))
                    .WithNoResultsMessage(() => UI.TextBlock(t("No alternates")).TextCenter().WS().PT(16));
        }

        /// <summary>
        /// Possible entries are tokens, not strings, so every move copies p.Value into the target
        /// list. This panel has no Add button: entries only come from ss.Possible itself.
        /// </summary>
        static IComponent RenderPossible(SynonymsSettings.SynonymsSettingsObservable ss)
        {
            var possibleSearchable = new ObservableList<PossibleSearchable>();

            ss.Possible.Observe(updatedPossible =>
            {
                possibleSearchable.Clear();

                possibleSearchable.AddRange(updatedPossible.Select((p, index) =>
                {
                    // The constructor order is alternates, synonyms, blocked. The three lambdas
                    // below follow that order, not the order of the buttons in
                    // PossibleSearchable.Render.
                    return new PossibleSearchable(p, () =>
                    {
                        ss.Possible.RemoveAt(index);
                        ss.Alternates.Insert(0, p.Value);
                    }, () =>
                    {
                        ss.Possible.RemoveAt(index);
                        ss.Synonyms.Insert(0, (p.Value, false));
                    }, () =>
                    {
                        ss.Possible.RemoveAt(index);
                        ss.Blocked.Insert(0, p.Value);
                    });
                }).ToArray());
            });

            return UI.SearchableList<PossibleSearchable>(possibleSearchable)
                   .SearchBox(sb => sb.SetPlaceholder(t("Search possible")))
                   .WithNoResultsMessage(() => UI.TextBlock(t("No more possible synonyms")).TextCenter().WS().PT(16));
        }

        /// <summary>
        /// The word is used only in the title. All edits go straight into ss, and save is left to
        /// persist them.
        /// </summary>
        internal static void Show(string word, SynonymsSettings.SynonymsSettingsObservable ss, Func<System.Threading.Tasks.Task> save)
        {
            var modal = UI.Modal(UI.TextBlock(t($"Synonyms for: '{word}'")).SemiBold().Primary())
                          .ShowCloseButton()
                          .LightDismiss();

            // Four equal 25% columns, in the order Synonyms, Alternates, Possible, Blocked.
            modal.Content(UI.Grid(25.percent(), 25.percent(), 25.percent(), 25.percent()).S()
                          .Children(
                                UI.Label(t("Synonyms")).SetContent(RenderSynonyms(ss).S()).S(),
                                UI.Label(t("Alternates")).SetContent(RenderAlternates(ss).S()).S(),
                                UI.Label(t("Possible")).SetContent(RenderPossible(ss).S()).S(),
                                UI.Label(t("Blocked")).SetContent(RenderBlocked(ss).S()).S()));

            // Saving happens on every hide, including the close button and a click outside (light
            // dismiss), not only the Save button. The toast is shown in ContinueWith: an error
            // when save() faults, else "Saved".
            modal.OnHide(m => save().ContinueWith(s =>
            {
                // GetBaseException unwraps the task's AggregateException, so the toast shows the
                // inner message.
                if (s.IsFaulted)
                    UI.Toast().Error(t("Failed to save synonyms"), s.Exception.GetBaseException().Message);
                else
                    UI.Toast().Success(t("Saved"));
            }).FireAndForget());

            // Save only hides the modal. The OnHide handler above does the saving, so every way of
            // closing goes through that one path.
            modal.SetFooterCommands(UI.Button("Save").OnClick((s, e) => modal.Hide()));

            // 90% of the viewport in each direction.
            modal.Height(90.vh()).Width(90.vw()).Show();
        }
    }

    /// <summary>
    /// One row in the Synonyms panel. It holds the word, its linked flag and the move closures
    /// built in RenderSynonyms.
    /// </summary>
    class SynonymsSearchable : ISearchableItem
    {
        readonly string _name;
        readonly SettableObservable<bool> _isLinked;
        readonly Action _moveToBlocked;
        readonly Action _moveToAlternates;

        internal SynonymsSearchable(string name, Action moveToBlocked, SettableObservable<bool> isLinked, Action moveToAlternates)
        {
            _name = name;
            _moveToBlocked = moveToBlocked;
            _isLinked = isLinked;
            _moveToAlternates = moveToAlternates;
        }

        /// <summary>
        /// string.Contains is an ordinal, case-sensitive substring test. An empty search term
        /// matches every row.
        /// </summary>
        public bool IsMatch(string searchTerm) => _name.Contains(searchTerm);

        public IComponent Render()
        {
            return UI.HStack().AlignItemsCenter().WS().Children(
                UI.TextBlock(_name).WS().AlignCenter().Width(100.px()).Grow(1),
                UI.Button("").SetIcon(UIcons.XSmallBoxFull, "var(--tss-danger-background-color)").Compact().Tooltip(t("Move to Blocked")).OnClick((s, e) => _moveToBlocked()),
                UI.Defer(_isLinked, async (isLinkedUpdated) =>
                {
                    // A click writes the negation of the value this render saw. That write goes
                    // through the observer in RenderSynonyms back into ss.Synonyms.
                    var button = UI.Button("").SetIcon(UIcons.Logea, "var(--tss-secondary-foreground-color)").Compact().Tooltip(t("Link"))
                                  .OnClick((s, e) => _isLinked.Value = !isLinkedUpdated);

                    // Linked shows a bold check circle. Unlinked shows the regular link icon,
                    // which replaces the icon set just above.
                    if (isLinkedUpdated)
                        button.SetIcon(UIcons.CheckCircle, "var(--tss-success-background-color)", weight: UIconsWeight.Bold);
                    else
                        button.SetIcon(UIcons.Logea, "var(--tss-secondary-foreground-color)", weight: UIconsWeight.Regular);

                    return button;
                }),
                UI.Button("").SetIcon(UIcons.TransferSolid, "var(--tss-primary-background-color)").Compact().Tooltip(t("Move to Alternates")).OnClick((s, e) => _moveToAlternates()));
        }
    }

    /// <summary>
    /// One row in the Alternates panel, with buttons to move the word to synonyms or to blocked.
    /// </summary>
    class AlternatesSearchable : ISearchableItem
    {
        readonly string _name;
        readonly Action _moveToSynonyms;
        readonly Action _moveToBlocked;
        internal AlternatesSearchable(string name, Action moveToSynonyms, Action moveToBlocked)
        {
            _moveToSynonyms = moveToSynonyms;
            _name = name;
            _moveToBlocked = moveToBlocked;
        }

        /// <summary>
        /// Same case-sensitive substring match as the other rows.
        /// </summary>
        public bool IsMatch(string searchTerm) => _name.Contains(searchTerm);

        public IComponent Render()
        {
            return UI.HStack().AlignItemsCenter().WS().Children(
                UI.Button("").SetIcon(UIcons.TransferLight, "var(--tss-primary-background-color)").Compact().Tooltip(t("Move to Synonyms")).OnClick((s, e) => _moveToSynonyms()),
                UI.TextBlock(_name).Width(100.px()).Grow(1).AlignCenter(),
                UI.Button("").SetIcon(UIcons.XSmallBoxFull, "var(--tss-danger-background-color)").Compact().Tooltip(t("Block")).OnClick((s, e) => _moveToBlocked()));

        }
    }

    /// <summary>
    /// One row in the Possible panel. It wraps a SimilarTokenOrUserVotes token, not a plain string.
    /// </summary>
    class PossibleSearchable : ISearchableItem
    {
        readonly SynonymsSettings.SimilarTokenOrUserVotes _token;
        readonly Action _moveToSynonyms;
        readonly Action _moveToAlternates;
        readonly Action _moveToBlocked;
        internal PossibleSearchable(SynonymsSettings.SimilarTokenOrUserVotes token, Action moveToAlternates, Action moveToSynonyms, Action moveToBlocked)
        {
            _token = token;
            _moveToAlternates = moveToAlternates;
            _moveToSynonyms = moveToSynonyms;
            _moveToBlocked = moveToBlocked;
        }

        /// <summary>
        /// Matching uses the token's Value, the same text that gets moved into other lists.
        /// </summary>
        public bool IsMatch(string searchTerm) => _token.Value.Contains(searchTerm);

        public IComponent Render()
        {
            return UI.HStack().AlignItemsCenter().WS().Children(
                UI.Button("").SetIcon(UIcons.Checked, "var(--tss-success-background-color)").Compact().Tooltip(t("Move to Synonyms")).OnClick((s, e) => _moveToSynonyms()),
                UI.Button("").SetIcon(UIcons.TransferLight, "var(--tss-primary-background-color)").Compact().Tooltip(t("Move to Alternates")).OnClick((s, e) => _moveToAlternates()),
                UI.TextBlock(_token.Value).Width(100.px()).Grow(1).AlignCenter(), _token.RenderIndicator(),
                UI.Button("").SetIcon(UIcons.XSmallBoxFull, "var(--tss-danger-background-color)").Compact().Tooltip(t("Block")).OnClick((s, e) => _moveToBlocked()));

        }
    }

    /// <summary>
    /// One row in the Blocked panel. The _deleteFromSynonyms action, as RenderBlocked supplies it,
    /// removes the word from Blocked only.
    /// </summary>
    class BlockedSearchable : ISearchableItem
    {
        readonly string _name;
        readonly Action _moveToSynonyms;
        readonly Action _moveToAlternates;
        readonly Action _deleteFromSynonyms;
        internal BlockedSearchable(string name, Action moveToSynonyms, Action moveToAlternates, Action deleteFromSynonyms)
        {
            _name = name;
            _moveToSynonyms = moveToSynonyms;
            _moveToAlternates = moveToAlternates;
            _deleteFromSynonyms = deleteFromSynonyms;
        }

        public bool IsMatch(string searchTerm) => _name.Contains(searchTerm);

        public IComponent Render()
        {
            // The Unblock button calls _deleteFromSynonyms, which drops the word from Blocked
            // without putting it anywhere else.
            return UI.HStack().AlignItemsCenter().WS().Children(
                UI.Button("").SetIcon(UIcons.Checked, "var(--tss-success-background-color)").Compact().Tooltip(t("Move to Synonyms")).OnClick((s, e) => _moveToSynonyms()),
                UI.Button("").SetIcon(UIcons.TransferLight, "var(--tss-primary-background-color)").Compact().Tooltip(t("Move to Alternates")).OnClick((s, e) => _moveToAlternates()),
                UI.TextBlock(_name).Width(100.px()).Grow(1).AlignCenter(),
                UI.Button("").SetIcon(UIcons.RemoveSolid, "var(--tss-danger-background-color)").Compact().Tooltip(t("Unblock")).OnClick((s, e) => _deleteFromSynonyms()));
        }
    }
}
