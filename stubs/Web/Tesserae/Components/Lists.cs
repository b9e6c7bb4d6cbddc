// Stands in for Tesserae's lists: searchable (grouped) lists filtered by their search box, details lists, item lists and infinite lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    /// <summary>Shared part of the searchable lists: a search box with optional components before/after it, and a filtered body.</summary>
    public abstract class SearchableListBase<T> : Component, ISearchableList where T : ISearchableItem
    {
        private readonly HTMLElement _before = Html.El("div", "tss-searchable-before");
        private readonly HTMLElement _after = Html.El("div", "tss-searchable-after");
        protected readonly HTMLElement Body = Html.El("div", "tss-searchable-body");
        private Func<IComponent> _noResults;
        protected IReadOnlyList<T> Items;
        internal readonly SearchBox SearchBox = new SearchBox();

        protected SearchableListBase(IEnumerable<T> items)
        {
            InnerElement = Html.El("div", "tss-searchable-list");
            var top = Html.El("div", "tss-searchable-top");
            top.appendChild(_before);
            top.appendChild(SearchBox.Render());
            top.appendChild(_after);
            InnerElement.appendChild(top);
            InnerElement.appendChild(Body);
            SearchBox.On("input", _ => Redraw());
            SearchBox.On("change", _ => Redraw());
            if (items is ObservableList<T> observable)
            {
                observable.Observe(v => { Items = v; Redraw(); });
            }
            else
            {
                Items = items?.ToArray() ?? Array.Empty<T>();
                Redraw();
            }
        }

        void ISearchableList.Before(IComponent[] components) { foreach (var c in components) Html.Append(_before, c); }
        void ISearchableList.After(IComponent[] components) { foreach (var c in components) Html.Append(_after, c); }
        void ISearchableList.NoResults(Func<IComponent> message) { _noResults = message; Redraw(); }
        SearchBox ISearchableList.Search => SearchBox;

        protected IEnumerable<T> Matching()
        {
            var term = SearchBox.Text ?? "";
            return Items.Where(i => string.IsNullOrWhiteSpace(term) || i.IsMatch(term));
        }

        protected void Redraw()
        {
            Html.Clear(Body);
            var any = Fill();
            if (!any && _noResults != null) Html.Append(Body, _noResults());
        }

        protected abstract bool Fill();
    }

    public class SearchableList<T> : SearchableListBase<T> where T : ISearchableItem
    {
        /// <summary>
        /// The column widths are ignored and the items are simply stacked, while Tesserae lays the
        /// items out in a grid of these columns.
        /// </summary>
        public SearchableList(IEnumerable<T> items, params UnitSize[] columns) : base(items) { }

        protected override bool Fill()
        {
            var any = false;
            foreach (var item in Matching())
            {
                Html.Append(Body, item.Render());
                any = true;
            }
            return any;
        }
    }

    public class SearchableGroupedList<T> : SearchableListBase<T> where T : ISearchableGroupedItem
    {
        private readonly Func<string, IComponent> _groupHeader;

        public SearchableGroupedList(IEnumerable<T> items, Func<string, IComponent> groupBy, params UnitSize[] columns) : base(items)
        {
            _groupHeader = groupBy;
            Redraw();
        }

        protected override bool Fill()
        {
            var any = false;
            foreach (var group in Matching().GroupBy(i => i.Group))
            {
                if (_groupHeader != null) Html.Append(Body, _groupHeader(group.Key));
                foreach (var item in group)
                {
                    Html.Append(Body, item.Render());
                    any = true;
                }
            }
            return any;
        }
    }

    internal sealed class DetailsListColumn : IDetailsListColumn
    {
        public DetailsListColumn(string title, UnitSize width, bool isSortable, string sortingKey)
        {
            Title = title; Width = width; IsSortable = isSortable; SortingKey = sortingKey;
        }

        public string Title { get; }
        public UnitSize Width { get; }
        public bool IsSortable { get; }
        public string SortingKey { get; }
    }

    public class DetailsList<TItem> : Component where TItem : class, IDetailsListItem<TItem>
    {
        private readonly IDetailsListColumn[] _columns;
        private readonly List<TItem> _items = new List<TItem>();
        private string _sortedBy;
        private Func<IComponent> _emptyMessage;

        public DetailsList(params IDetailsListColumn[] columns)
        {
            _columns = columns;
            InnerElement = Html.El("div", "tss-detailslist");
        }

        internal void AddItems(IEnumerable<TItem> items) { _items.AddRange(items); Redraw(); }

        internal void SortBy(string key) { _sortedBy = key; Redraw(); }

        internal void EmptyMessage(Func<IComponent> message) { _emptyMessage = message; Redraw(); }

        private void Redraw()
        {
            Html.Clear(InnerElement);
            var header = Html.El("div", "tss-detailslist-header");
            // Only the column titles are drawn. Widths are ignored, and clicking a sortable column
            // does nothing here, while Tesserae sizes the columns by Width and sorts on a header
            // click.
            foreach (var c in _columns) header.appendChild(Html.El("div", "tss-detailslist-column", c.Title));
            InnerElement.appendChild(header);
            var items = _items.ToList();
            if (items.Count == 0 && _emptyMessage != null) Html.Append(InnerElement, _emptyMessage());
            if (_sortedBy != null) items.Sort((a, b) => a.CompareTo(b, _sortedBy));
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var index = i;
                var row = Html.El("div", "tss-detailslist-row");
                foreach (var cell in item.Render(_columns, (col, f) => f())) Html.Append(row, cell);
                if (item.EnableOnListItemClickEvent) row.addEventListener("click", _ => item.OnListItemClick(index));
                InnerElement.appendChild(row);
            }
        }
    }

    public class ItemsList : Component
    {
        /// <summary>
        /// The columns argument is ignored here, while Tesserae arranges the items in a grid of
        /// these column widths.
        /// </summary>
        public ItemsList(IComponent[] items, params UnitSize[] columns)
        {
            InnerElement = Html.El("div", "tss-itemslist");
            Html.Append(InnerElement, items);
        }
    }

    /// <summary>Shows its first items and a "Load more" button that appends the next page.</summary>
    public class InfiniteScrollingList : Component
    {
        /// <summary>
        /// Tesserae fetches the next page when the end of the list scrolls into view. This stub
        /// fetches it only when its button is clicked, and it ignores columns.
        /// </summary>
        public InfiniteScrollingList(IComponent[] items, Func<Task<IComponent[]>> getNextItemPage, params UnitSize[] columns)
        {
            InnerElement = Html.El("div", "tss-infinite-list");
            var list = Html.El("div", "tss-infinite-items");
            Html.Append(list, items);
            InnerElement.appendChild(list);
            var more = new Button("Load more");
            more.AddClick(_ => Load().FireAndForget(), false);
            InnerElement.appendChild(more.Render());

            async Task Load()
            {
                more.IsEnabled = false;
                var next = await getNextItemPage();
                if (next != null && next.Length > 0)
                {
                    Html.Append(list, next);
                    more.IsEnabled = true;
                }
                else
                {
                    Html.Show(more.Render(), false);
                }
            }
        }
    }
}
