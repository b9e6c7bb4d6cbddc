/*
 * Wraps one field of a schema as a searchable row that shows the spaced field name, its schema
 * type and type, and an optional delete button.
 */
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;

namespace Mosaik.Settings
{
    /// <summary>
    /// Searchable control used to search schema fields
    /// </summary>
    sealed class SearchableSchemaField : ISearchableItem
    {
        readonly SchemaDefinition _schema;
        readonly string _displayName;
        readonly string _type;
        readonly IComponent _container;
        readonly FieldDefinition _field;

        /// <summary>
        /// Create new SearchableSchemaField
        /// </summary>
        public SearchableSchemaField(SchemaDefinition schema, FieldDefinition field, System.Action<SearchableSchemaField> onDelete)
        {
            _schema = schema;
            this._field = field;
            _displayName = field.Name.InsertSpaceBeforeUpperCase();
            // The two parts are joined as "SchemaType / Type" for both display and search, so
            // either part can be found.
            _type = field.SchemaType + " / " + field.Type;

            _container = UI.HStack().WS().AlignItemsCenter().Children(
                new TextBlock(_displayName).Title(field.Name).MinWidth(60.percent()),
                new TextBlock(_type).Secondary().MinWidth(20.percent()),
                UI.If(onDelete != null, UI.Button("").Compact().SetIcon(UIcons.Trash, color: "var(--tss-danger-background-color)").OnClick(() => onDelete(this)), UI.Raw())
                );
        }

        public FieldDefinition Field => _field;

        public bool IsMatch(string searchTerm)
        {
            var normalized = searchTerm.ToLower();
            // Because the owning schema's name is checked too, a term that matches it matches
            // every field of that schema.
            return _schema.Name.ToLower().Contains(normalized)
                || _displayName.ToLower().Contains(normalized)
                || _type.ToLower().Contains(normalized);
        }

        public IComponent Render() => _container;
    }
}
