// Stands in for Tesserae's navigation components: pivots (tabs) and nav links.
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    public class Pivot : Component
    {
        private readonly HTMLElement _titles = Html.El("div", "tss-pivot-titles");
        private readonly HTMLElement _content = Html.El("div", "tss-pivot-content");
        private readonly List<(string id, HTMLElement title, Func<IComponent> content, bool cached)> _tabs = new List<(string, HTMLElement, Func<IComponent>, bool)>();
        private readonly Dictionary<string, IComponent> _cache = new Dictionary<string, IComponent>();
        private readonly List<Action<PivotNavigateEvent>> _onNavigate = new List<Action<PivotNavigateEvent>>();

        public Pivot()
        {
            InnerElement = Html.El("div", "tss-pivot");
            InnerElement.appendChild(_titles);
            InnerElement.appendChild(_content);
        }

        private string _selected;
        private string _initial;

        /// <summary>The tab shown; before the pivot is first rendered, the tab it will show.</summary>
        public string SelectedTab { get => _selected ?? _initial; private set => _selected = value; }

        /// <summary>As in Tesserae, the first (or default) tab's content is built when the pivot is rendered, not when it is added.</summary>
        public override HTMLElement Render()
        {
            if (_selected == null && _initial != null) Select(_initial);
            return InnerElement;
        }

        internal void AddTab(string id, IComponent title, Func<IComponent> content, bool cached, bool isDefault)
        {
            var tab = Html.El("div", "tss-pivot-title");
            tab.setAttribute("role", "tab");
            Html.Append(tab, title);
            tab.addEventListener("click", _ => Select(id));
            _titles.appendChild(tab);
            _tabs.Add((id, tab, content, cached));
            if (_selected != null && isDefault) Select(id);
            else if (_initial == null || isDefault) _initial = id;
        }

        internal void Select(string id)
        {
            var tab = _tabs.FirstOrDefault(t => t.id == id);
            if (tab.id == null) return;
            var previous = _selected;
            SelectedTab = id;
            foreach (var t in _tabs) t.title.setAttribute("aria-selected", t.id == id ? "true" : "false");
            IComponent content;
            if (!tab.cached || !_cache.TryGetValue(id, out content))
            {
                content = tab.content();
                if (tab.cached) _cache[id] = content;
            }
            Html.SetContent(_content, content);
            if (previous != null && previous != id) foreach (var a in _onNavigate.ToArray()) a(new PivotNavigateEvent(id, previous));
        }

        internal void OnNavigate(Action<PivotNavigateEvent> onNavigate) => _onNavigate.Add(onNavigate);
    }

    /// <summary>What a pivot passes to its OnNavigate handlers when another tab is shown.</summary>
    public sealed class PivotNavigateEvent
    {
        internal PivotNavigateEvent(string currentPivot, string previousPivot)
        {
            CurrentPivot = currentPivot;
            PreviousPivot = previousPivot;
        }

        public string CurrentPivot { get; }
        public string PreviousPivot { get; }
    }

    public class Nav : Component
    {
        private readonly List<NavLink> _links = new List<NavLink>();

        public Nav()
        {
            InnerElement = Html.El("nav", "tss-nav");
        }

        internal void AddLinks(IEnumerable<NavLink> links)
        {
            foreach (var l in links)
            {
                l.Owner = this;
                _links.Add(l);
                InnerElement.appendChild(l.Render());
            }
        }

        internal void AddContent(IComponent content) => Html.Append(InnerElement, content);

        internal void Select(NavLink link)
        {
            foreach (var l in _links) l.MarkSelected(l == link);
        }

        public class NavLink : Component
        {
            private readonly List<Action<NavLink>> _onSelected = new List<Action<NavLink>>();
            internal Nav Owner;

            public NavLink(IComponent content)
            {
                InnerElement = Html.El("div", "tss-navlink");
                Html.Append(InnerElement, content);
                InnerElement.addEventListener("click", _ => Select());
            }

            /// <summary>Selects the link (by a click or from code) and raises its OnSelected handlers.</summary>
            internal void Select()
            {
                if (Owner != null) Owner.Select(this);
                else MarkSelected(true);
                foreach (var a in _onSelected.ToArray()) a(this);
            }

            public bool IsSelected { get; private set; }

            internal void OnSelected(Action<NavLink> onSelected) => _onSelected.Add(onSelected);

            internal void MarkSelected(bool selected)
            {
                IsSelected = selected;
                InnerElement.setAttribute("aria-selected", selected ? "true" : "false");
            }
        }
    }
}
