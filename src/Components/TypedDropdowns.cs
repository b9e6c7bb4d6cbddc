using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using Mosaik.Schema;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.Components
{
    /// <summary>
    /// The items offered by a typed dropdown, each with the group it is listed under (empty for a
    /// flat list).
    /// </summary>
    public class ObservableListOfGroupedItems<T>
    {
        public ObservableListOfGroupedItems(IEnumerable<(string Group, T Item)> items)
        {
            Items = new ObservableList<(string Group, T Item)>((items ?? Enumerable.Empty<(string, T)>()).ToArray());
        }

        public ObservableList<(string Group, T Item)> Items { get; }
    }

    public static class ObservableListOfGroupedItems
    {
        public static ObservableListOfGroupedItems<T> ForFlatListOfItems<T>(IEnumerable<T> items)
            => new ObservableListOfGroupedItems<T>((items ?? Enumerable.Empty<T>()).Select(i => ("", i)));

        public static ObservableListOfGroupedItems<T> ForGroupedItems<T>(IEnumerable<(string Group, T Item)> items)
            => new ObservableListOfGroupedItems<T>(items);
    }

    /// <summary>Item renderers for typed dropdowns.</summary>
    public static class DropdownValueRenderers
    {
        public static Func<IReadOnlyEntityInfo, Tesserae.Dropdown.Item> Entity { get; } = e => Tesserae.UI.DropdownItem(string.IsNullOrWhiteSpace(e?.DisplayName) ? e?.Name ?? "" : e.DisplayName);

        public static Func<string, Tesserae.Dropdown.Item> String { get; } = s => Tesserae.UI.DropdownItem(s ?? "");
    }

    /// <summary>
    /// A dropdown whose items are values of T; one value (or none) can be selected.
    /// </summary>
    public class SingleSelectTypedDropdown<T> : IComponent
    {
        private readonly Tesserae.Dropdown _dropdown;
        private readonly SettableObservable<Optional<T>> _selected;
        private readonly Dictionary<Tesserae.Dropdown.Item, T> _values = new Dictionary<Tesserae.Dropdown.Item, T>();
        private readonly List<Func<string>> _validations = new List<Func<string>>();
        private readonly Tesserae.TextBlock _error = Tesserae.UI.TextBlock("").Danger();
        private readonly IComponent _root;
        private Tesserae.TextBox _validationProxy;
        private bool _validated;

        /// <summary>
        /// items: the values offered; renderItem: the dropdown item of a value (its text by default);
        /// selected: the value selected at first; includeEmpty: adds an empty item that clears the selection.
        /// </summary>
        public SingleSelectTypedDropdown(IEnumerable<T> items, Func<T, Tesserae.Dropdown.Item> renderItem = null, Optional<T> selected = default, bool includeEmpty = false)
            : this(ObservableListOfGroupedItems.ForFlatListOfItems(items), renderItem, selected, includeEmpty)
        {
        }

        public SingleSelectTypedDropdown(ObservableListOfGroupedItems<T> items, Func<T, Tesserae.Dropdown.Item> renderItem = null, Optional<T> selected = default, bool includeEmpty = false)
        {
            renderItem ??= v => Tesserae.UI.DropdownItem(v?.ToString() ?? "");
            _selected = new SettableObservable<Optional<T>>(Optional<T>.None());
            _dropdown = Tesserae.UI.Dropdown();

            var dropdownItems = new List<Tesserae.Dropdown.Item>();
            bool anySelected = false;

            if (includeEmpty)
            {
                var empty = Tesserae.UI.DropdownItem("");
                empty.OnSelected(_ => _selected.Value = Optional<T>.None());
                dropdownItems.Add(empty);
            }

            foreach (var (group, value) in items?.Items ?? Enumerable.Empty<(string, T)>())
            {
                var item = renderItem(value);
                var local = value;
                _values[item] = value;

                if (!anySelected && selected.HasValue && EqualityComparer<T>.Default.Equals(selected.Value, value))
                {
                    item.Selected();
                    anySelected = true;
                    _selected.Value = Optional<T>.Some(value);
                }

                item.OnSelected(_ => _selected.Value = Optional<T>.Some(local));
                dropdownItems.Add(item);
            }

            _dropdown.Items(dropdownItems.ToArray());
            _root = Tesserae.UI.VStack().WS().Children(_dropdown, _error);

            // Once validated, the message follows the selection.
            _selected.ObserveFutureChanges(_ =>
            {
                if (_validated) ShowValidation();
            });
        }

        public Optional<T> SelectedItem => _selected.Value;

        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                _dropdown.Disabled(!value);
            }
        }

        public Tesserae.Dropdown Dropdown => _dropdown;

        public Tesserae.IObservable<Optional<T>> AsObservable() => _selected;

        /// <summary>Selects the given value (or clears the selection for None).</summary>
        public SingleSelectTypedDropdown<T> Select(Optional<T> value)
        {
            _selected.Value = value.HasValue && _values.Values.Contains(value.Value) ? value : Optional<T>.None();
            foreach (var kv in _values)
            {
                if (value.HasValue && EqualityComparer<T>.Default.Equals(kv.Value, value.Value)) kv.Key.Selected();
            }
            return this;
        }

        /// <summary>
        /// Validates the selection: the message returned (or null) is shown under the dropdown, and
        /// the validator counts this dropdown as invalid while there is one.
        /// </summary>
        public SingleSelectTypedDropdown<T> Validation(Func<SingleSelectTypedDropdown<T>, string> validate, Validator validator = null)
        {
            if (validate == null) return this;
            _validations.Add(() => validate(this));

            // The validator only runs validations registered through a validatable input, so a
            // hidden text box carries this one.
            _validationProxy ??= Tesserae.UI.TextBox("");
            _validationProxy.Validation(_ => ShowValidation(), validator);
            return this;
        }

        public SingleSelectTypedDropdown<T> Disabled(bool disabled = true)
        {
            IsEnabled = !disabled;
            return this;
        }

        private string ShowValidation()
        {
            _validated = true;
            var error = _validations.Select(v => v()).FirstOrDefault(e => !string.IsNullOrEmpty(e));
            _error.Text = error ?? "";
            return error;
        }

        public SingleSelectTypedDropdown<T> Var(out SingleSelectTypedDropdown<T> variable)
        {
            variable = this;
            return this;
        }

        public HTMLElement Render() => _root.Render();
    }

    /// <summary>
    /// A dropdown whose items are values of T; any number of values can be selected.
    /// </summary>
    public class MultiSelectTypedDropdown<T> : IComponent
    {
        private readonly Tesserae.Dropdown _dropdown;
        private readonly SettableObservable<ReadOnlyArray<T>> _selected;
        private readonly List<(Tesserae.Dropdown.Item Item, T Value)> _items = new List<(Tesserae.Dropdown.Item, T)>();

        /// <summary>
        /// items: the values offered; renderItem: the dropdown item of a value; searchable: kept for
        /// the callers (all lists can be scrolled); selected: the values selected at first;
        /// searchTextOf: the text a value is found by (its item text by default).
        /// </summary>
        public MultiSelectTypedDropdown(ObservableListOfGroupedItems<T> items, Func<T, Tesserae.Dropdown.Item> renderItem, bool searchable = false, T[] selected = null, Func<T, string> searchTextOf = null)
        {
            renderItem ??= v => Tesserae.UI.DropdownItem(v?.ToString() ?? "");
            var initial = new HashSet<T>(selected ?? Array.Empty<T>());

            _dropdown = Tesserae.UI.Dropdown().Multi();

            foreach (var (group, value) in items?.Items ?? Enumerable.Empty<(string, T)>())
            {
                var item = renderItem(value);
                if (initial.Contains(value)) item.Selected();
                _items.Add((item, value));
            }

            _selected = new SettableObservable<ReadOnlyArray<T>>(new ReadOnlyArray<T>(_items.Where(i => initial.Contains(i.Value)).Select(i => i.Value).ToArray()));

            _dropdown.Items(_items.Select(i => i.Item).ToArray());

            _dropdown.AsObservable().ObserveFutureChanges(selectedItems =>
            {
                var set = new HashSet<Tesserae.Dropdown.Item>(selectedItems ?? Array.Empty<Tesserae.Dropdown.Item>());
                _selected.Value = new ReadOnlyArray<T>(_items.Where(i => set.Contains(i.Item)).Select(i => i.Value).ToArray());
            });
        }

        public MultiSelectTypedDropdown(IEnumerable<T> items, Func<T, Tesserae.Dropdown.Item> renderItem = null, T[] selected = null)
            : this(ObservableListOfGroupedItems.ForFlatListOfItems(items), renderItem, false, selected)
        {
        }

        public ReadOnlyArray<T> SelectedItems => _selected.Value;

        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                _dropdown.Disabled(!value);
            }
        }

        public Tesserae.Dropdown Dropdown => _dropdown;

        public Tesserae.IObservable<ReadOnlyArray<T>> AsObservable() => _selected;

        public MultiSelectTypedDropdown<T> Disabled(bool disabled = true)
        {
            IsEnabled = !disabled;
            return this;
        }

        public HTMLElement Render() => _dropdown.Render();
    }

    public static class MultiSelectTypedDropdown
    {
        public static MultiSelectTypedDropdown<T> For<T>(ObservableListOfGroupedItems<T> items, Func<T, Tesserae.Dropdown.Item> renderItem, bool searchable = false, T[] selected = null, Func<T, string> searchTextOf = null)
            => new MultiSelectTypedDropdown<T>(items, renderItem, searchable, selected, searchTextOf);
    }
}
