/*
 * Builds the typed dropdowns that pages use to pick node types, edge types, fields, type and field
 * pairs, languages and entity types. Options come from the caller or from SchemaManager, and
 * WithSelection appends any selected value that is missing from them, so a preselection stays
 * visible. The single-select dropdowns get an Optional that is Some only when the selection is
 * among the final options. EntitiesMultiSelectDropdown keeps its preselection in an observable
 * until API.NLP.GetEntities returns, then builds the real dropdown and forwards its changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Components;
using Mosaik.Schema;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik
{
    public partial class UI
    {
        /// <summary>The data types (node schemas) known to <see cref="SchemaManager"/>, sorted by display name.</summary>
        private static string[] KnownNodeTypes() => SchemaManager.Nodes.Keys.OrderBy(n => NodeRenderer.GetDisplayName(n), StringComparer.OrdinalIgnoreCase).ToArray();

        private static string[] KnownEdgeTypes() => SchemaManager.Edges.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Null becomes a blank label and "*" becomes "All"; any other name shows its display name.
        /// </summary>
        private static Tesserae.Dropdown.Item NodeTypeItem(string nodeType) => DropdownItem(nodeType is null ? "" : nodeType == "*" ? "All" : NodeRenderer.GetDisplayName(nodeType));

        private static Tesserae.Dropdown.Item EdgeTypeItem(string edgeType) => DropdownItem(edgeType ?? "");

        /// <summary>
        /// Keeps the options in order, drops null ones, then appends each selected value that is
        /// non-empty and not already listed. Example: options ["A","B"] with selection ["B","C",""]
        /// gives ["A","B","C"].
        /// </summary>
        private static string[] WithSelection(IEnumerable<string> options, IEnumerable<string> selection)
        {
            var list = options.Where(o => o is object).ToList();
            list.AddRange((selection ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s) && !list.Contains(s)));
            return list.ToArray();
        }

        /// <summary>
        /// One data type. <paramref name="includeEmpty"/> offers no selection; <paramref name="addOptionForEmpty"/> offers the
        /// empty name ("") and <paramref name="addOptionForAll"/> the name "*" (all types).
        /// </summary>
        public static SingleSelectTypedDropdown<string> NodeTypesSingleSelectDropdown(IEnumerable<string> nodeTypes = null, string initialSelection = null, bool includeEmpty = false, bool addOptionForEmpty = false, bool addOptionForAll = false)
        {
            var options = new List<string>();

            // The fixed entries "" and "*" go first, ahead of the type names.
            if (addOptionForEmpty)
            {
                options.Add("");
            }

            if (addOptionForAll)
            {
                options.Add("*");
            }

            // The filter keeps a type name that is already in options, such as "*", from being
            // listed twice.
            options.AddRange(WithSelection(nodeTypes ?? KnownNodeTypes(), new[] { initialSelection }).Where(o => !options.Contains(o)));

            // The selection is Some only if it made it into options. An initialSelection of ""
            // without addOptionForEmpty is dropped by WithSelection and is never added, so it
            // gives None.
            return new SingleSelectTypedDropdown<string>(options, NodeTypeItem,
                initialSelection is object && options.Contains(initialSelection) ? Optional<string>.Some(initialSelection) : Optional<string>.None(), includeEmpty);
        }

        /// <summary>Several data types.</summary>
        public static MultiSelectTypedDropdown<string> NodeTypesMultiSelectDropdown(IEnumerable<string> nodeTypes = null, string[] initialSelection = null, bool includeEmpty = false)
        {
            return new MultiSelectTypedDropdown<string>(WithSelection(nodeTypes ?? KnownNodeTypes(), initialSelection), NodeTypeItem, initialSelection ?? Array.Empty<string>());
        }

        /// <summary>One connection (edge) type.</summary>
        public static SingleSelectTypedDropdown<string> EdgeTypesSingleSelectDropdown(IEnumerable<string> edgeTypes = null, string initialSelection = null, bool includeEmpty = false, bool includeInternal = true)
        {
            // The "_" filter runs before WithSelection, so an internal type passed as
            // initialSelection is still offered even when includeInternal is false.
            var options = WithSelection((edgeTypes ?? KnownEdgeTypes()).Where(e => includeInternal || !e.StartsWith("_")), new[] { initialSelection });

            return new SingleSelectTypedDropdown<string>(options, EdgeTypeItem,
                initialSelection is object && options.Contains(initialSelection) ? Optional<string>.Some(initialSelection) : Optional<string>.None(), includeEmpty);
        }

        /// <summary>Several connection (edge) types.</summary>
        public static MultiSelectTypedDropdown<string> EdgeTypesMultiSelectDropdown(IEnumerable<string> edgeTypes = null, string[] initialSelection = null)
        {
            return new MultiSelectTypedDropdown<string>(WithSelection(edgeTypes ?? KnownEdgeTypes(), initialSelection), EdgeTypeItem, initialSelection ?? Array.Empty<string>());
        }

        /// <summary>Several fields of a data type.</summary>
        public static MultiSelectTypedDropdown<string> NodeFieldsMultiSelectDropdown(SchemaDefinition schema, IEnumerable<string> fields = null, string[] initialSelection = null)
        {
            // Explicit fields win over the schema; with neither, the dropdown has no options
            // except the initial selection.
            var options = fields ?? (schema?.Fields ?? Array.Empty<FieldDefinition>()).Select(f => f.Name);
            return new MultiSelectTypedDropdown<string>(WithSelection(options, initialSelection), f => DropdownItem(f ?? ""), initialSelection ?? Array.Empty<string>());
        }

        /// <summary>
        /// One data type and one of its text fields. Item1 is the dropdown; Item2 follows the selection as
        /// (nodeType, propertyName), both null while nothing is selected.
        /// </summary>
        public static (IComponent, Tesserae.IObservable<(string nodeType, string propertyName)>) NodeTypesAndFieldNamesSingleSelectDropdown(
            IEnumerable<(string NodeType, string FieldName)> options = null, (string, string)? selectedItem = null, bool includeEmpty = false, bool addOptionForEmpty = false, bool addOptionForAll = false)
        {
            var list = (options ?? SchemaManager.GetNodeTypesAndStringFields(false, true)).ToList();

            // ("*","*") stands for all types and is put at the front, only once.
            if (addOptionForAll && !list.Contains(("*", "*")))
            {
                list.Insert(0, ("*", "*"));
            }

            // A selected pair that is not in the list is appended only when its node type is
            // non-empty; otherwise it is not added, and the selection below becomes None.
            if (selectedItem.HasValue && !list.Contains(selectedItem.Value) && !string.IsNullOrEmpty(selectedItem.Value.Item1))
            {
                list.Add(selectedItem.Value);
            }

            // The empty choice is offered when either includeEmpty or addOptionForEmpty is set.
            var dropdown = new SingleSelectTypedDropdown<(string, string)>(list,
                p => DropdownItem(p.Item1 == "*" ? "All" : NodeRenderer.GetDisplayName(p.Item1) + " / " + p.Item2),
                selectedItem.HasValue && list.Contains(selectedItem.Value) ? Optional<(string, string)>.Some(selectedItem.Value) : Optional<(string, string)>.None(),
                includeEmpty || addOptionForEmpty);

            // The observable starts from the dropdown's current selection, because
            // ObserveFutureChanges does not report it; no selection maps to (null, null).
            var observable = new SettableObservable<(string nodeType, string propertyName)>(Current(dropdown.SelectedItem));
            dropdown.AsObservable().ObserveFutureChanges(v => observable.Value = Current(v));

            return (dropdown, observable);

            static (string, string) Current(Optional<(string, string)> value) => value.HasValue ? value.Value : (null, null);
        }

        /// <summary>
        /// One language: the languages given (all supported ones by default) plus the selected one.
        /// The selection may be given as <paramref name="selectedItem"/>, <paramref name="selected"/> or <paramref name="currentlySelectedLanguage"/>;
        /// without one, the first language is selected, as a select does.
        /// </summary>
        public static SingleSelectTypedDropdown<Language> LanguagesSingleSelectDropdown(HashSet<Language> languages = null, Language? selectedItem = null, Language? selected = null, Language? currentlySelectedLanguage = null)
        {
            // The first of the three parameters that is set wins, e.g. selectedItem over selected.
            var current = selectedItem ?? selected ?? currentlySelectedLanguage;
            // A null or empty set falls back to the supported languages; Distinct removes repeated
            // entries.
            var options = (languages is object && languages.Count > 0 ? languages.AsEnumerable() : Languages.SupportedLanguages).Distinct().ToList();

            // An unlisted current language goes to the front so that it can be shown as selected.
            if (current.HasValue && !options.Contains(current.Value))
            {
                options.Insert(0, current.Value);
            }

            // With no current language, the first option is selected. Example: options [English,
            // German] and no selection select English.
            return new SingleSelectTypedDropdown<Language>(options, l => DropdownItem(Languages.GetDisplayName(l)),
                Optional<Language>.Some(current ?? options[0]));
        }

        /// <summary>Several languages: <paramref name="available"/> are offered, <paramref name="selected"/> start selected.</summary>
        public static MultiSelectTypedDropdown<Language> LanguagesMultiSelectDropdown(HashSet<Language> selected, Language[] available = null)
        {
            // Concat with the selected languages means every preselected language is also offered,
            // even when it is outside available.
            var options = (available ?? Languages.SupportedLanguages).Concat(selected ?? Enumerable.Empty<Language>()).Distinct().ToArray();
            return new MultiSelectTypedDropdown<Language>(options, l => DropdownItem(Languages.GetDisplayName(l)), (selected ?? new HashSet<Language>()).ToArray());
        }

        /// <summary>Several recognised entity types (loaded from the server); <paramref name="preselected"/> start selected.</summary>
        public static EntitiesMultiSelectDropdown EntitiesMultiSelectDropdown(IEnumerable<IReadOnlyEntityInfo> preselected = null)
        {
            return new EntitiesMultiSelectDropdown(preselected);
        }

        /// <summary>The content of a card (a header line, then body and footer).</summary>
        public static Components.NodeRendering.CardContent CardContent(IComponent header)
        {
            return new Components.NodeRendering.CardContent(header);
        }
    }

    /// <summary>A multi-select dropdown of the entity types the server knows (API.NLP.GetEntities), filled when they arrive.</summary>
    public sealed class EntitiesMultiSelectDropdown : IComponent
    {
        /// <summary>
        /// Materialised once, so later lookups by name see the same entries.
        /// </summary>
        private readonly IReadOnlyEntityInfo[] _preselected;
        private readonly SettableObservable<ReadOnlyArray<IReadOnlyEntityInfo>> _selected;
        private readonly IComponent _content;
        /// <summary>
        /// Null until LoadAsync finishes; members that touch it must allow for that.
        /// </summary>
        private MultiSelectTypedDropdown<IReadOnlyEntityInfo> _dropdown;
        private bool _isEnabled = true;

        public EntitiesMultiSelectDropdown(IEnumerable<IReadOnlyEntityInfo> preselected)
        {
            _preselected = (preselected ?? Enumerable.Empty<IReadOnlyEntityInfo>()).ToArray();
            // Seeded with the preselection so that SelectedItems and subscribers have a value
            // before the server answers.
            _selected = new SettableObservable<ReadOnlyArray<IReadOnlyEntityInfo>>(new ReadOnlyArray<IReadOnlyEntityInfo>(_preselected));
            // LoadAsync runs through Tesserae's Defer, and its result becomes the content that
            // Render shows.
            _content = Tesserae.UI.Defer(LoadAsync);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // The value is stored so that LoadAsync can apply it to a dropdown created later.
                _isEnabled = value;

                _dropdown?.Dropdown.Disabled(!value);
            }
        }

        public ReadOnlyArray<IReadOnlyEntityInfo> SelectedItems => _selected.Value;

        public Tesserae.IObservable<ReadOnlyArray<IReadOnlyEntityInfo>> AsObservable() => _selected;

        public HTMLElement Render() => _content.Render();

        private async Task<IComponent> LoadAsync()
        {
            var entities = (await API.NLP.GetEntities()).Cast<IReadOnlyEntityInfo>().ToList();
            // Entities are matched by Name, not by reference.
            var preselectedNames = new HashSet<string>(_preselected.Select(p => p.Name));

            // Preselected entries that the server does not list are appended, so they remain
            // selectable and selected.
            foreach (var missing in _preselected.Where(p => entities.All(e => e.Name != p.Name)))
            {
                entities.Add(missing);
            }

            // The selection uses the instances in the final list, so where names match, the
            // server's objects replace the preselected ones.
            var selected = entities.Where(e => preselectedNames.Contains(e.Name)).ToArray();
            _dropdown = new MultiSelectTypedDropdown<IReadOnlyEntityInfo>(entities, e => Tesserae.UI.DropdownItem(e.Name ?? ""), selected);
            _dropdown.Dropdown.Disabled(!_isEnabled);
            // Synchronises the observable with the dropdown's actual selection before forwarding
            // later changes.
            _selected.Value = _dropdown.SelectedItems;
            _dropdown.AsObservable().ObserveFutureChanges(v => _selected.Value = v);
            return _dropdown;
        }
    }
}
