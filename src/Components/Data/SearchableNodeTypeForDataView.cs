/*
 * Represents one schema as an entry in the searchable, grouped node-type list, with its icon and
 * display name built once up front. Clicking an entry closes every tooltip and opens that schema
 * at the section currently in `openNav`. Entries are grouped by a leading underscore.
 */
using System;
using System.Linq;
using Mosaik.Helpers;
using H5;
using Tesserae;

using static Tesserae.UI;
using static TNT.T;
using Mosaik.API;

namespace Mosaik.Components.Data
{
    internal class SearchableNodeTypeForDataView : ISearchableGroupedItem
    {
        public string NodeType { get; }
        public string DisplayName { get; }

        private readonly IComponent _content;

        public SearchableNodeTypeForDataView(string nodeType, SettableObservable<string> openNav)
        {
            var style = NodeRenderer.GetStyle(nodeType);
            this.NodeType = nodeType;
            this.DisplayName = style.DisplayName;
            _content = Button(style.DisplayName ?? nodeType).TextLeft().SetIcon(JS.FontAwesome.AppendStyle(style.Icon), style.Color, false).OnClick(() =>
            {
                Tippy.HideAll();
                // `openNav.Value` is read at click time, so the section kept is whichever is open
                // then.
                Router.Navigate("#/admin/data/nodes?schema=" + nodeType + "&show=" + openNav.Value);
            });
        }

        public string Group => NodeType.StartsWith("_") ? "Internal Types" : "User-defined Types";

        /// <summary>
        /// Matches case-insensitively on the type name or the display name, treating a null display
        /// name as empty.
        /// </summary>
        public bool IsMatch(string searchTerm)
        {
            var st = searchTerm.ToLower();
            return this.NodeType.ToLower().Contains(st) || (this.DisplayName ?? "").ToLower().Contains(st);
        }

        public IComponent Render() => _content;
    }

}
