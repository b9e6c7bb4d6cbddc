/*
 * Wraps one entry of the schema browser as a searchable, grouped item with a prebuilt clickable
 * row. One constructor wraps a schema definition, and the other wraps an edge inferencing rule for
 * a node type and places it in the virtual group. Both precompute a lowercased search text that
 * IsMatch checks by substring, and Render returns that same component every time.
 */
using Mosaik.Helpers;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Tesserae;

namespace Mosaik.Settings
{
    /// <summary>
    /// Searcheable control used to search schemas
    /// </summary>
    class SearchableSchema : ISearchableGroupedItem
    {
        readonly string _group;
        readonly SchemaDefinition _schema;
        readonly string _displayName;
        readonly string _color;
        readonly string _icon;
        readonly IComponent _container;
        /// <summary>
        /// Set only by the rule constructor; the schema constructor leaves these null, just as the
        /// rule constructor leaves _schema null.
        /// </summary>
        string _edgeInferencingNodeType;
        EdgeInferencingRule _edgeInferencingRule;
        readonly string _searchableTerm;

        /// <summary>
        /// Create new schema searchable
        /// </summary>
        public SearchableSchema(SchemaDefinition schema, System.Action<Button, SchemaDefinition, string> open)
        {
            this._schema = schema;

            // Node schemas take their name, color and icon from the node renderer's style; other
            // schemas get a name spaced at capitals, a color derived from the name and a fixed
            // merge icon.
            if (schema.Type == "Node")
            {
                var s = NodeRenderer.GetStyle(schema.Name);
                _displayName = s.DisplayName;
                _color = s.Color;
                _icon = s.Icon.AppendStyle();
            }
            else
            {
                _displayName = schema.Name.InsertSpaceBeforeUpperCase();
                _color = Colors.DarkerFor(schema.Name);
                _icon = "fal fa-code-merge";
            }

            _container = UI.HStack().Children(
                new Button(_displayName).Tooltip(_schema.Name).SetIcon(_icon, _color)
                    .TextLeft()
                    .Ellipsis()
                    .WS()
                    .OnClick((b, a) => open(b, _schema, _displayName))
            ).AlignItemsCenter().W(33.percent());

            // Names that start with an underscore go to the internal group, and all other names go
            // to the user defined group.
            _group = schema.Name.StartsWith("_") ? TNT.T.t("Internal") : TNT.T.t("User Defined");

            // Holds both the raw name and the display name; for example, a name "MyNode" displayed
            // as "My Node" yields "mynode my node", so either spelling matches.
            _searchableTerm = _schema.Name.ToLower() + " " + _displayName.ToLower();
        }

        public SearchableSchema(string nodeType, EdgeInferencingRule rule, System.Action<Button, string, EdgeInferencingRule> open)
        {
            var nt = NodeRenderer.GetStyle(nodeType);
            _displayName = nt.DisplayName;
            _color = nt.Color;
            _icon = nt.Icon.AppendStyle();
            _edgeInferencingNodeType = nodeType;
            _edgeInferencingRule = rule;
            _group = "Virtual";

            _searchableTerm = (nodeType + " " + _displayName + " " + rule.EdgeType + " " + rule.SecondEdgeType + " " + rule.ResultingEdgeType).ToLower();

            _container = UI.HStack().Children(
                new Button("").TextLeft()
                    .NoPadding()
                    .ReplaceContent(UI.Grid(24.px(), 1.fr(), 16.px(), 1.fr(), 16.px(), 1.fr(), 16.px(), 1.fr(), 16.px())
                            .AlignItemsCenter().Children(
                                new Icon(_icon, _color).WS(),
                                new TextBlock(_displayName).Ellipsis().WS(),
                                new Icon(UIcons.LongArrowRight).WS(),
                                new TextBlock(rule.EdgeType).Ellipsis().WS(),
                                new Icon(UIcons.LongArrowRight).WS(),
                                new TextBlock(rule.SecondEdgeType).Ellipsis().WS(),
                                new Icon(UIcons.LongArrowRight).WS(),
                                new TextBlock(rule.ResultingEdgeType).Ellipsis().WS(),
                                UI.If(rule.Recursive, new Icon(UIcons.AngleRight).Tooltip(TNT.T.t("Recursive rule")))
                                ).WS())
                    .OnClick((b, a) => open(b, nodeType, rule))
                    .WS()
            ).WS().AlignItemsCenter();
        }

        public string Group => _group;

        public bool IsMatch(string searchTerm)
        {
            // The term is lowercased to match the lowercased search text; an empty term matches
            // every item.
            var normalizedSearchTerm = searchTerm.ToLower();

            return _searchableTerm.Contains(normalizedSearchTerm);
        }

        public IComponent Render() => _container;
    }
}
