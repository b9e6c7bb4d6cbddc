// Stands in for Tesserae's component contracts (IComponent, IDefer, searchable/picker/details-list items) and a DOM helper.
using System;
using System.Collections.Generic;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    public interface IComponent
    {
        HTMLElement Render();
    }

    public interface IDefer : IComponent
    {
        void Refresh();
    }

    public interface ISearchableItem
    {
        bool IsMatch(string searchTerm);
        IComponent Render();
    }

    public interface ISearchableGroupedItem : ISearchableItem
    {
        string Group { get; }
    }

    public interface IPickerItem
    {
        string Name { get; }
        bool IsSelected { get; set; }
        IComponent Render();
    }

    public interface IDetailsListColumn
    {
        string Title { get; }
        UnitSize Width { get; }
        bool IsSortable { get; }
        string SortingKey { get; }
    }

    public interface IDetailsListItem<in TDetailsListItem> where TDetailsListItem : class
    {
        bool EnableOnListItemClickEvent { get; }
        void OnListItemClick(int listItemIndex);
        int CompareTo(TDetailsListItem other, string columnSortingKey);
        IEnumerable<IComponent> Render(IList<IDetailsListColumn> columns, Func<IDetailsListColumn, Func<IComponent>, IComponent> createGridCellExpression);
    }

    /// <summary>A component that owns one root element.</summary>
    public abstract class ComponentBase : IComponent
    {
        protected HTMLElement InnerElement;

        public virtual HTMLElement Render() => InnerElement;
    }

    /// <summary>Small DOM helpers shared by the components.</summary>
    internal static class Html
    {
        public static HTMLElement El(string tag, string className = null, string text = null)
        {
            var el = document.createElement(tag);
            if (!string.IsNullOrEmpty(className)) el.setAttribute("class", className);
            if (text != null) el.textContent = text;
            return el;
        }

        public static T El<T>(string tag, string className = null) where T : HTMLElement => (T)El(tag, className);

        public static HTMLElement Append(HTMLElement parent, params IComponent[] children)
        {
            foreach (var c in children)
            {
                if (c != null) parent.appendChild(c.Render());
            }
            return parent;
        }

        public static void Clear(HTMLElement el)
        {
            while (el.firstChild != null) el.removeChild(el.firstChild);
        }

        public static void SetContent(HTMLElement el, IComponent content)
        {
            Clear(el);
            if (content != null) el.appendChild(content.Render());
        }

        public static void Show(HTMLElement el, bool visible) => el.style.display = visible ? "" : "none";

        public static bool IsMounted(HTMLElement el)
        {
            var body = document.body;
            for (Node n = el; n != null; n = n.parentElement)
            {
                if (n == body) return true;
            }
            return false;
        }

        public static void Later(Action action, int ms = 0) => setTimeout(_ => action(), ms);

        /// <summary>Calls back once the element is part of the page: checked soon after, then on a slow interval that the event loop does not wait for.</summary>
        public static void WhenMounted(HTMLElement el, Action callback)
        {
            if (IsMounted(el)) { Later(callback); return; }
            var checks = new[] { 0, 16, 100 };
            var attempt = 0;
            void Check()
            {
                if (IsMounted(el)) { callback(); return; }
                if (attempt < checks.Length) { Later(Check, checks[attempt++]); return; }
                double id = 0;
                id = setInterval(_ =>
                {
                    if (IsMounted(el)) { clearInterval(id); callback(); }
                }, 500);
            }
            Check();
        }

        /// <summary>Calls back once the element has left the page after having been on it.</summary>
        public static void WhenRemoved(HTMLElement el, Action callback)
        {
            WhenMounted(el, () =>
            {
                double id = 0;
                id = setInterval(_ =>
                {
                    if (!IsMounted(el)) { clearInterval(id); callback(); }
                }, 1000);
            });
        }
    }
}
