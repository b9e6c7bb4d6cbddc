/*
 * Provides a search box with a result list, and a variant that attaches actions to the results.
 * Each search goes through TriggerSearch, which builds a SearchRequest (a fixed one or one from
 * the box text) and lets every OnSearch callback change it. It then asks API.Search for up to 50
 * UIDs, loads each node, and redraws the facets and results. A version counter discards the output
 * of searches overtaken by newer ones. SearchResultsRenderer and SearchBoxOptions are option
 * holders filled through configuring callbacks; ActionableSearchArea wraps a SearchArea and adds
 * actions either as per-result buttons or as buttons acting on the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using H5.Core;
using Mosaik.Components.NodeRendering;
using Mosaik.Schema;
using Tesserae;
using UID;
using HTMLElement = H5.Core.dom.HTMLElement;

namespace Mosaik.Components
{
    /// <summary>One result of a search area: the node found and its position in the results.</summary>
    public class SearchResultItem
    {
        /// <summary>
        /// Index is the position among the nodes actually loaded, starting at 0.
        /// </summary>
        public SearchResultItem(Node node, int index)
        {
            Node = node;
            Index = index;
        }

        public Node Node { get; }
        public int Index { get; }
    }

    /// <summary>Options of the search box of a search area.</summary>
    public class SearchBoxOptions
    {
        /// <summary>
        /// Both options start as true and, through the methods below, can only be switched off.
        /// </summary>
        public bool ForceFocus { get; private set; } = true;
        public bool Suggestions { get; private set; } = true;

        public SearchBoxOptions NoForceFocus()
        {
            ForceFocus = false;
            return this;
        }

        public SearchBoxOptions NoSuggestions()
        {
            Suggestions = false;
            return this;
        }
    }

    /// <summary>
    /// How a search area draws its results: card customisation, selection, a custom renderer per
    /// result, and the message shown when nothing is found.
    /// </summary>
    public class SearchResultsRenderer
    {
        internal Action<Node, CardContent> CardCustomizer { get; private set; }
        internal bool Selection { get; private set; }
        /// <summary>
        /// Ranking starts on, and WithoutRanking only turns it off.
        /// </summary>
        internal bool Ranking { get; private set; } = true;
        internal Func<SearchRequest, IComponent> NoResultsMessage { get; private set; }
        internal Func<SearchResultItem, IComponent, IComponent> CustomizedRenderer { get; private set; }
        /// <summary>
        /// When set, Renderer draws each result entirely on its own, so CardCustomizer and
        /// CustomizedRenderer are not used.
        /// </summary>
        internal Func<SearchResultItem, bool, Regex, IComponent> Renderer { get; private set; }
        internal Action<SearchRequest> FacetsChanged { get; private set; }

        public SearchResultsRenderer WithCardCustomizer(Action<Node, CardContent> customizer)
        {
            CardCustomizer = customizer;
            return this;
        }

        public SearchResultsRenderer WithSelection()
        {
            Selection = true;
            return this;
        }

        public SearchResultsRenderer WithoutRanking()
        {
            Ranking = false;
            return this;
        }

        public SearchResultsRenderer WithNoResultsMessage(Func<SearchRequest, IComponent> message)
        {
            NoResultsMessage = message;
            return this;
        }

        /// <summary>Replaces each result's card by what the function makes of it (the card is passed in).</summary>
        public SearchResultsRenderer WithCustomizedRenderer(Func<SearchResultItem, IComponent, IComponent> renderer, bool keepCardCustomizations = true)
        {
            // The function receives the merged card. Returning null keeps the card. Returning a
            // ReplacedResult uses its Replacement, or else its Original, or else the card. Any
            // other component replaces the card.
            CustomizedRenderer = renderer;
            return this;
        }

        /// <summary>Draws each result with the function: (result, is it the last one, the search as a pattern).</summary>
        public SearchResultsRenderer WithRenderer(Func<SearchResultItem, bool, Regex, IComponent> renderer)
        {
            Renderer = renderer;
            return this;
        }

        public SearchResultsRenderer OnFacetsChanged(Action<SearchRequest> onFacetsChanged)
        {
            FacetsChanged = onFacetsChanged;
            return this;
        }
    }

    /// <summary>
    /// A search box with the list of results below it. Each search builds a SearchRequest from the
    /// text typed, lets OnSearch adjust it, asks the server (API.Search) and shows the nodes found.
    /// </summary>
    public class SearchArea : IComponent
    {
        /// <summary>
        /// Upper bound on results per search: at most this many UIDs are requested and kept, and
        /// there is no paging.
        /// </summary>
        private const int PageSize = 50;

        private readonly bool _showToggle;
        private readonly SearchResultsRenderer _renderer = new SearchResultsRenderer();
        private readonly SearchBoxOptions _searchBoxOptions = new SearchBoxOptions();
        /// <summary>
        /// Run in registration order on every request before it is sent.
        /// </summary>
        private readonly List<Action<SearchRequest>> _onSearch = new List<Action<SearchRequest>>();
        private readonly List<Func<SearchResultItem, IComponent>> _itemCommands = new List<Func<SearchResultItem, IComponent>>();
        /// <summary>
        /// Kept across searches; each new search drops the entries whose node UID is not among the
        /// new results.
        /// </summary>
        private readonly List<SearchResultItem> _selected = new List<SearchResultItem>();
        private readonly Tesserae.TextBox _searchBox;
        private readonly Stack _header;
        private readonly Raw _facets;
        private readonly Raw _results;
        private readonly Stack _root;

        private SearchRequest _fixedRequest;
        private bool _noSearchBox;
        private bool _withFacets;
        private bool _searched;
        /// <summary>
        /// Incremented at the start of each search. A search whose captured value no longer matches
        /// when it resumes has been overtaken and discards its output.
        /// </summary>
        private int _searchVersion;

        public SearchArea(bool showToggle = true)
        {
            _showToggle = showToggle;
            _searchBox = Tesserae.UI.TextBox("").SetPlaceholder("Search...");
            // Every input event starts a new search at once; the version counter keeps only the
            // latest one's results.
            _searchBox.OnInput((_, __) => TriggerSearch());
            _header = Tesserae.UI.HStack().WS().AlignItemsCenter().Children(_searchBox.Grow(1));
            _facets = Tesserae.UI.Raw();
            _results = Tesserae.UI.Raw();
            _root = Tesserae.UI.VStack().WS().Children(_header, _facets, _results);
        }

        /// <summary>The results currently selected (when selection is on).</summary>
        public IReadOnlyList<SearchResultItem> SelectedItems => _selected.ToArray();

        /// <summary>The results shown by the last search.</summary>
        public IReadOnlyList<SearchResultItem> Results { get; private set; } = Array.Empty<SearchResultItem>();

        /// <summary>The request sent by the last search.</summary>
        public SearchRequest LastRequest { get; private set; }

        /// <summary>Called after each search with the results found.</summary>
        public event Action<IReadOnlyList<SearchResultItem>> ResultsChanged;

        /// <summary>Called when the selection changes.</summary>
        public event Action<IReadOnlyList<SearchResultItem>> SelectionChanged;

        /// <summary>
        /// Callbacks accumulate, and a null is ignored.
        /// </summary>
        public SearchArea OnSearch(Action<SearchRequest> onSearch)
        {
            if (onSearch != null) _onSearch.Add(onSearch);
            return this;
        }

        public SearchArea Renderer(Action<SearchResultsRenderer> configure)
        {
            configure?.Invoke(_renderer);
            return this;
        }

        public SearchArea SearchBox(Action<SearchBoxOptions> configure)
        {
            configure?.Invoke(_searchBoxOptions);
            return this;
        }

        public SearchArea WithFacets()
        {
            _withFacets = true;
            return this;
        }

        public SearchArea NoSearchBox()
        {
            _noSearchBox = true;
            // The box is hidden with CSS, not removed from the header.
            Html(_searchBox).style.display = "none";
            return this;
        }

        public SearchArea AppendToHeader(IComponent component)
        {
            if (component != null) _header.Add(component);
            return this;
        }

        /// <summary>Adds a component (e.g. action buttons) to each result, made from the result.</summary>
        public SearchArea WithItemCommands(Func<SearchResultItem, IComponent> commands)
        {
            // Each registered function is called for every result when the list is drawn, and a
            // null it returns is skipped; later registrations appear further right.
            if (commands != null) _itemCommands.Add(commands);
            return this;
        }

        /// <summary>Shows the results of a fixed request (the search box text is not used).</summary>
        public SearchArea SearchFor(SearchRequest request)
        {
            // From now on every search uses this request instead of the box text; passing null
            // returns to the box text.
            _fixedRequest = request;
            TriggerSearch();
            return this;
        }

        public void TriggerSearch()
        {
            // Records that a search was started, so the first Render does not start another.
            _searched = true;
            // Not awaited: results arrive later, and RunSearchAsync shows failures in the result
            // area.
            RunSearchAsync().FireAndForget();
        }

        public HTMLElement Render()
        {
            // The first render starts a search if none has been started, so the area shows results
            // as soon as it is displayed.
            if (!_searched) TriggerSearch();
            return _root.Render();
        }

        private static HTMLElement Html(IComponent component) => component.Render();

        private SearchRequest BuildRequest()
        {
            var request = _fixedRequest ?? new SearchRequest(_searchBox.Text ?? "");
            // Iterates over a copy of the callback list. With a fixed request, the same request
            // object is passed to the callbacks on every search.
            foreach (var onSearch in _onSearch.ToArray()) onSearch(request);
            return request;
        }

        private async Task RunSearchAsync()
        {
            // Example: one search starts with version 1, the user types, and a second starts with
            // version 2. When the first returns it sees 1 ≠ 2 and leaves the display to the
            // second.
            var version = ++_searchVersion;
            var request = BuildRequest();
            // Set before the server call, so LastRequest reflects the newest search even while its
            // results are pending or after it fails.
            LastRequest = request;

            IReadOnlyList<SearchResultItem> found;

            // A request flagged NoResults skips the server and goes straight to the empty-result
            // display.
            if (request.NoResults)
            {
                found = Array.Empty<SearchResultItem>();
            }
            else
            {
                try
                {
                    // A null answer counts as no results; Take keeps the limit even if the server
                    // returns more.
                    var uids = (await API.Search.SearchAndReturnUIDsAsync(request, 0, PageSize) ?? Enumerable.Empty<UID128>()).Take(PageSize).ToArray();
                    // Nodes are fetched concurrently, one call per UID, and WhenAll keeps their
                    // order. Null nodes are dropped before indexes are assigned, so with three
                    // UIDs and the second missing, the items get indexes 0 and 1.
                    var nodes = await Task.WhenAll(uids.Select(uid => API.Nodes.GetAsync(uid)));
                    found = nodes.Where(n => n != null).Select((n, i) => new SearchResultItem(n, i)).ToArray();
                }
                catch (Exception e)
                {
                    // A stale failure is ignored. A current one replaces the results with the
                    // error message but leaves Results, the selection and the facets as they were.
                    if (version != _searchVersion) return;
                    _results.Content(Tesserae.UI.TextBlock("Search failed: " + e.Message).Danger());
                    return;
                }
            }

            // A newer search started while this one waited; its results win.
            if (version != _searchVersion) return;

            Results = found;
            // Matched by node UID because each search creates new SearchResultItem objects.
            _selected.RemoveAll(s => !found.Any(f => Equals(f.Node.UID, s.Node.UID)));
            ShowFacets(found);
            ShowResults(found, request);
            // Raised only for the search that won, after the display is updated.
            ResultsChanged?.Invoke(found);
        }

        private void ShowFacets(IReadOnlyList<SearchResultItem> found)
        {
            // With facets off, or with no results, the facet row is emptied.
            if (!_withFacets || found.Count == 0)
            {
                _facets.Content(Tesserae.UI.Raw());
                return;
            }

            // Counts results per node type, ordered by type key; nodes with a null type are
            // grouped under an empty key.
            var byType = found.GroupBy(f => f.Node.Type ?? "").OrderBy(g => g.Key);
            _facets.Content(Tesserae.UI.HStack().WS().Children(
                byType.Select(g => (IComponent)Tesserae.UI.TextBlock($"{NodeRenderer.GetDisplayName(g.Key)} ({g.Count()})").Secondary().PR(8)).ToArray()));
        }

        private void ShowResults(IReadOnlyList<SearchResultItem> found, SearchRequest request)
        {
            if (found.Count == 0)
            {
                // The custom message is used when set and non-null, otherwise the default text.
                var message = _renderer.NoResultsMessage?.Invoke(request) ?? Tesserae.UI.TextBlock("No results found").Secondary();
                _results.Content(message);
                return;
            }

            // Built once per result list and passed to a custom Renderer; it is null when the
            // query has no words.
            var regex = BuildRegex(request?.Query?.Value);
            var list = Tesserae.UI.VStack().WS();

            for (int i = 0; i < found.Count; i++)
            {
                var item = found[i];
                // The last-row flag lets a custom renderer treat the final result differently.
                list.Add(RenderItem(item, i == found.Count - 1, regex));
            }

            _results.Content(list);
        }

        private IComponent RenderItem(SearchResultItem item, bool isLast, Regex regex)
        {
            IComponent rendered;

            if (_renderer.Renderer != null)
            {
                rendered = _renderer.Renderer(item, isLast, regex);
            }
            else
            {
                // Default path: the node type's compact card is built first, then the card
                // customizer may alter its parts before Merge assembles it.
                var card = NodeRenderer.GetFor(item.Node.Type).CompactView(item.Node);
                _renderer.CardCustomizer?.Invoke(item.Node, card);
                rendered = card.Merge();

                if (_renderer.CustomizedRenderer != null)
                {
                    var replaced = _renderer.CustomizedRenderer(item, rendered);
                    if (replaced is ReplacedResult r) rendered = r.Replacement ?? r.Original ?? rendered;
                    else if (replaced != null) rendered = replaced;
                }
            }

            var row = Tesserae.UI.HStack().WS().AlignItemsCenter();

            if (_renderer.Selection)
            {
                var check = Tesserae.UI.CheckBox("");
                // Pre-checked when the node's UID is already selected, so selections survive a
                // redraw after a new search.
                check.Checked(_selected.Any(s => Equals(s.Node.UID, item.Node.UID)));
                check.OnChange((c, _) =>
                {
                    // Any entry with the same UID is removed first, so a node is never selected
                    // twice; it is added back if the box is checked.
                    _selected.RemoveAll(s => Equals(s.Node.UID, item.Node.UID));
                    if (c.IsChecked) _selected.Add(item);
                    SelectionChanged?.Invoke(SelectedItems);
                });
                row.Add(check);
            }

            // The checkbox goes on the left, the result fills the free space in the middle, and
            // item commands sit on the right.
            row.Add(rendered.Grow(1));

            foreach (var commands in _itemCommands)
            {
                var c = commands(item);
                if (c != null) row.Add(c);
            }

            return row;
        }

        /// <summary>
        /// Splits the query on whitespace, quotes, parentheses, | and &amp;, escapes each word and
        /// joins them as case-insensitive alternatives. Example: foo (bar|baz) gives foo|bar|baz,
        /// and a word a.b becomes a\.b, so the dot matches only a dot.
        /// </summary>
        private static Regex BuildRegex(string query)
        {
            var words = (query ?? "").Split(new[] { ' ', '\t', '"', '(', ')', '|', '&' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            return new Regex(string.Join("|", words.Select(Regex.Escape)), RegexOptions.IgnoreCase);
        }
    }

    /// <summary>An item handed to a review action: the node of a search result.</summary>
    public class ReviewSearchItem
    {
        public ReviewSearchItem(Node node)
        {
            Node = node;
        }

        public Node Node { get; }
    }

    /// <summary>
    /// An action offered on the results of an actionable search area: its text, icon, colour,
    /// shortcut and tooltip, and what it does with the items it is run on (true when done).
    /// </summary>
    public class ReviewAction<T>
    {
        /// <summary>
        /// Only stores its arguments; ActionableSearchArea awaits Action with the items the button
        /// gathers.
        /// </summary>
        public ReviewAction(string text, string icon, string color, string shortcut, string title, Func<T[], Task<bool>> action)
        {
            Text = text;
            Icon = icon;
            Color = color;
            Shortcut = shortcut;
            Title = title;
            Action = action;
        }

        public string Text { get; }
        public string Icon { get; }
        public string Color { get; }
        public string Shortcut { get; }
        public string Title { get; }
        public Func<T[], Task<bool>> Action { get; }
    }

    /// <summary>
    /// A search area whose results carry registered actions. Actions shown on single items get a
    /// button on every result; the others act on the selected results.
    /// </summary>
    public class ActionableSearchArea : IComponent
    {
        private readonly SearchArea _searchArea;
        private readonly Stack _commands;
        private readonly Stack _root;
        private bool _hideReviewButton;

        public ActionableSearchArea(SearchArea searchArea)
        {
            // A search area is required.
            _searchArea = searchArea ?? throw new ArgumentNullException(nameof(searchArea));
            _commands = Tesserae.UI.HStack().WS();
            // The row of selection-wide action buttons sits above the wrapped search area.
            _root = Tesserae.UI.VStack().WS().Children(_commands, _searchArea);
        }

        public SearchArea SearchArea => _searchArea;

        public ActionableSearchArea HideReviewButton(bool hide)
        {
            _hideReviewButton = hide;
            return this;
        }

        public ActionableSearchArea RegisterAction(ShowActionOn showOn, ReviewAction<ReviewSearchItem> action)
        {
            if (action == null) return this;

            // SingleSelect, SingleSelectDescendant and Always add a button to every result that
            // acts on that result alone. Every other ShowActionOn value turns selection on and
            // adds one button above the results that acts on the checked results.
            if (showOn == ShowActionOn.SingleSelect || showOn == ShowActionOn.SingleSelectDescendant || showOn == ShowActionOn.Always)
            {
                _searchArea.WithItemCommands(item => CreateButton(action, () => new[] { new ReviewSearchItem(item.Node) }));
            }
            else
            {
                _searchArea.Renderer(r => r.WithSelection());
                // The selection is read when the button is clicked, not when the action is
                // registered.
                _commands.Add(CreateButton(action, () => _searchArea.SelectedItems.Select(i => new ReviewSearchItem(i.Node)).ToArray()));
            }

            return this;
        }

        private IComponent CreateButton(ReviewAction<ReviewSearchItem> action, Func<ReviewSearchItem[]> items)
        {
            var button = Tesserae.UI.Button(action.Text ?? "");
            // The icon and tooltip are set only when given; a null colour becomes empty.
            if (!string.IsNullOrEmpty(action.Icon)) button.SetIcon(action.Icon, action.Color ?? "");
            if (!string.IsNullOrEmpty(action.Title)) button.Tooltip(action.Title);
            // The button shows a spinner until the action finishes.
            button.OnClickSpinWhile(async () =>
            {
                var selected = items();
                // With nothing selected, a click does nothing and the action is not run.
                if (selected.Length == 0) return;
                await action.Action(selected);
            });
            return button;
        }

        public HTMLElement Render() => _root.Render();
    }
}
