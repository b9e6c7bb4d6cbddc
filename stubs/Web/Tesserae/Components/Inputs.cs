// Stands in for Tesserae's input components: text boxes, text areas, search boxes, check boxes, toggles, sliders, pickers, dropdowns.
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    /// <summary>Something whose validation a Validator can run.</summary>
    internal interface IValidatable
    {
        void AddValidation(Func<string> validate, Validator validator);
    }

    /// <summary>Shared behaviour of the text inputs: value, input/change events, validation with an error line.</summary>
    public abstract class TextInput : Component, IHasText, IValidatable
    {
        private readonly List<Func<string>> _validations = new List<Func<string>>();
        private readonly List<Validator> _validators = new List<Validator>();
        private readonly HTMLElement _error = Html.El("div", "tss-validation-error");
        private SettableObservable<string> _observable;
        internal HTMLElement Field;

        protected void Build(HTMLElement field, string text)
        {
            Field = field;
            InnerElement = Html.El("div", "tss-input");
            InnerElement.appendChild(field);
            InnerElement.appendChild(_error);
            Html.Show(_error, false);
            Text = text ?? "";
            field.addEventListener("input", _ => { ValidateAndReport(); _observable?.Value = Text; });
            field.addEventListener("change", _ => { ValidateAndReport(); _observable?.Value = Text; });
        }

        protected abstract string FieldValue { get; set; }

        public string Text
        {
            get => FieldValue;
            set { FieldValue = value ?? ""; _observable?.Value = FieldValue; }
        }

        public bool IsInvalid { get; private set; }

        public bool IsEnabled
        {
            get => Enabled;
            set => SetEnabled(value);
        }

        internal override void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            if (enabled) Field.removeAttribute("disabled");
            else Field.setAttribute("disabled", "disabled");
        }

        public IObservable<string> AsObservable() => _observable ??= new SettableObservable<string>(Text);

        internal void On(string eventName, Action<Event> handler) => Field.addEventListener(eventName, handler);

        public void AddValidation(Func<string> validate, Validator validator)
        {
            _validations.Add(validate);
            if (validator != null && !_validators.Contains(validator))
            {
                _validators.Add(validator);
                validator.Register(this, Validate);
            }
        }

        private void ValidateAndReport()
        {
            if (_validations.Count == 0) return;
            var valid = Validate();
            foreach (var v in _validators) v.Report(this, valid);
        }

        /// <summary>Runs the validations and shows the first error under the field.</summary>
        internal bool Validate()
        {
            if (_validations.Count == 0) return true;
            var error = _validations.Select(v => v()).FirstOrDefault(e => !string.IsNullOrEmpty(e));
            IsInvalid = error != null;
            _error.textContent = error ?? "";
            Html.Show(_error, IsInvalid);
            return !IsInvalid;
        }
    }

    /// <summary>A text input element (type=text) holding the field's value.</summary>
    public abstract class InputBox : TextInput
    {
        private readonly HTMLInputElement _input;

        protected InputBox(string className, string text, string placeholder = null)
        {
            _input = Html.El<HTMLInputElement>("input", className);
            // Every InputBox subclass, ColorPicker and DateTimePicker included, gets a plain
            // type=text input in this stub, while Tesserae's ColorPicker and DateTimePicker use
            // the browser's color and datetime-local inputs.
            _input.setAttribute("type", "text");
            if (!string.IsNullOrEmpty(placeholder)) _input.setAttribute("placeholder", placeholder);
            Build(_input, text);
        }

        protected override string FieldValue
        {
            get => _input.value ?? "";
            set => _input.value = value;
        }
    }

    public class TextBox : InputBox
    {
        public TextBox(string text = "") : base("tss-textbox", text) { }
    }

    public class TextArea : TextInput
    {
        private readonly HTMLTextAreaElement _area;

        public TextArea(string text = "")
        {
            _area = Html.El<HTMLTextAreaElement>("textarea", "tss-textarea");
            Build(_area, text);
        }

        protected override string FieldValue
        {
            get => _area.value ?? "";
            set => _area.value = value;
        }
    }

    public class SearchBox : InputBox
    {
        public SearchBox(string placeholder = "") : base("tss-searchbox", "", placeholder) { }
    }

    public class ColorPicker : InputBox
    {
        public ColorPicker(string color = "#000000") : base("tss-colorpicker", color) { }
    }

    public class DateTimePicker : InputBox
    {
        public DateTimePicker(DateTime? dateTime = null) : base("tss-datetimepicker", dateTime?.ToString("yyyy-MM-ddTHH:mm") ?? "") { }
    }

    /// <summary>A check box or toggle: an input type=checkbox beside its label text.</summary>
    public abstract class CheckInput : Component
    {
        private readonly HTMLInputElement _input;
        private readonly HTMLElement _text;
        private SettableObservable<bool> _observable;

        protected CheckInput(string text) : this(null, text) { }

        protected CheckInput(IComponent content, string text = null)
        {
            InnerElement = Html.El("label", "tss-checkbox");
            _input = Html.El<HTMLInputElement>("input");
            _input.setAttribute("type", "checkbox");
            _text = Html.El("span", null, text ?? "");
            Html.Append(_text, content);
            InnerElement.appendChild(_input);
            InnerElement.appendChild(_text);
            _input.addEventListener("change", _ => { UpdateText(); _observable?.Value = IsChecked; });
        }

        protected virtual void UpdateText() { }

        internal void SetText(string text) => _text.textContent = text ?? "";

        internal void SetContent(IComponent content) => Html.SetContent(_text, content);

        protected override HTMLElement ClickTarget => _input;

        public bool IsChecked
        {
            get => _input.@checked;
            set
            {
                _input.@checked = value;
                UpdateText();
                _observable?.Value = value;
            }
        }

        internal override void SetEnabled(bool enabled)
        {
            Enabled = enabled;
            if (enabled) _input.removeAttribute("disabled");
            else _input.setAttribute("disabled", "disabled");
        }

        public IObservable<bool> AsObservable() => _observable ??= new SettableObservable<bool>(IsChecked);

        internal void On(string eventName, Action<Event> handler) => _input.addEventListener(eventName, handler);
    }

    public class CheckBox : CheckInput
    {
        public CheckBox(string text = "") : base(text) { }
    }

    public class Toggle : CheckInput
    {
        private readonly string _onText;
        private readonly string _offText;

        public Toggle(string onText = "", string offText = null) : base(offText ?? onText)
        {
            _onText = onText;
            _offText = offText ?? onText;
            InnerElement.setAttribute("class", "tss-toggle");
        }

        /// <summary>A toggle whose on and off labels are components: the label shows the one that matches the state.</summary>
        public Toggle(IComponent onContent, IComponent offContent) : base(offContent)
        {
            _onContent = onContent;
            _offContent = offContent;
            InnerElement.setAttribute("class", "tss-toggle");
        }

        private readonly IComponent _onContent;
        private readonly IComponent _offContent;

        protected override void UpdateText()
        {
            if (_onContent != null || _offContent != null) SetContent(IsChecked ? _onContent : _offContent);
            else SetText(IsChecked ? _onText : _offText);
        }
    }

    public class Slider : Component
    {
        private readonly HTMLInputElement _input;

        public Slider(int val = 0, int min = 0, int max = 100, int step = 10)
        {
            _input = Html.El<HTMLInputElement>("input", "tss-slider");
            _input.setAttribute("type", "range");
            InnerElement = _input;
            SetMin(min); SetMax(max); SetStep(step);
            _input.value = val.ToString();
        }

        public int Value
        {
            get => int.TryParse(_input.value, out var v) ? v : 0;
            set => _input.value = value.ToString();
        }

        internal void SetMin(int min) => _input.setAttribute("min", min.ToString());
        internal void SetMax(int max) => _input.setAttribute("max", max.ToString());
        internal void SetStep(int step) => _input.setAttribute("step", step.ToString());

        internal void On(string eventName, Action<Event> handler) => _input.addEventListener(eventName, handler);
    }

    public class FileSelector : Component, IHasText, IValidatable
    {
        private readonly HTMLInputElement _input;
        private readonly HTMLElement _error = Html.El("div", "tss-validation-error");
        private readonly List<Func<string>> _validations = new List<Func<string>>();
        private readonly List<Action<File>> _onSelected = new List<Action<File>>();
        private readonly List<Validator> _validators = new List<Validator>();

        public FileSelector()
        {
            InnerElement = Html.El("div", "tss-fileselector");
            _input = Html.El<HTMLInputElement>("input");
            _input.setAttribute("type", "file");
            InnerElement.appendChild(_input);
            InnerElement.appendChild(_error);
            Html.Show(_error, false);
            _input.addEventListener("change", _ =>
            {
                var files = _input.files;
                SelectedFile = files != null && files.length > 0 ? files[0] : null;
                var valid = Validate();
                foreach (var v in _validators) v.Report(this, valid);
                if (SelectedFile != null) foreach (var a in _onSelected.ToArray()) a(SelectedFile);
            });
        }

        public File SelectedFile { get; private set; }

        public string Text => SelectedFile?.name ?? "";

        internal void OnSelected(Action<File> onSelected) => _onSelected.Add(onSelected);

        internal void SetAccepts(string accepts) => _input.setAttribute("accept", accepts ?? "");

        public void AddValidation(Func<string> validate, Validator validator)
        {
            _validations.Add(validate);
            if (validator != null && !_validators.Contains(validator))
            {
                _validators.Add(validator);
                validator.Register(this, Validate);
            }
        }

        private bool Validate()
        {
            var error = _validations.Select(v => v()).FirstOrDefault(e => !string.IsNullOrEmpty(e));
            _error.textContent = error ?? "";
            Html.Show(_error, error != null);
            return error == null;
        }
    }

    public class Dropdown : Component
    {
        private readonly List<Item> _items = new List<Item>();
        private SettableObservable<Item[]> _observable;
        internal bool IsMulti;

        public Dropdown()
        {
            // This stub renders every item straight into the dropdown element as a flat list.
            // Tesserae's dropdown instead shows a closed box that opens a popup list of items.
            InnerElement = Html.El("div", "tss-dropdown");
            InnerElement.setAttribute("role", "listbox");
        }

        public Item[] SelectedItems => _items.Where(i => i.IsSelected).ToArray();

        public IObservable<Item[]> AsObservable() => _observable ??= new SettableObservable<Item[]>(SelectedItems);

        internal void SetItems(IEnumerable<Item> items)
        {
            _items.Clear();
            Html.Clear(InnerElement);
            foreach (var item in items)
            {
                item.Owner = this;
                _items.Add(item);
                if (!item.IsHeader && !item.IsDivider) item.ListenForClicks();
                InnerElement.appendChild(item.Render());
            }
            _observable?.Value = SelectedItems;
        }

        internal void Select(Item item, bool fromUser)
        {
            if (item.IsHeader || item.IsDivider) return;
            if (IsMulti)
            {
                item.SetSelected(!item.IsSelected, fromUser);
            }
            else
            {
                foreach (var other in _items.Where(i => i != item && i.IsSelected)) other.SetSelected(false, false);
                item.SetSelected(true, fromUser);
            }
            _observable?.Value = SelectedItems;
        }

        public class Item : Component, IHasText
        {
            private readonly List<Action<Item>> _onSelected = new List<Action<Item>>();
            internal Dropdown Owner;
            internal bool IsHeader;
            internal bool IsDivider;

            public Item(string text = "", string selectedText = null) : this(new TextBlock(text))
            {
                Text = text ?? "";
            }

            public Item(IComponent content)
            {
                InnerElement = Html.El("div", "tss-dropdown-item");
                InnerElement.setAttribute("role", "option");
                InnerElement.setAttribute("aria-selected", "false");
                Html.Append(InnerElement, content);
                if (content is IHasText t) Text = t.Text;
            }

            private bool _listening;

            /// <summary>Called when the item joins a dropdown (headers and dividers take no clicks).</summary>
            internal void ListenForClicks()
            {
                if (_listening) return;
                _listening = true;
                InnerElement.addEventListener("click", _ =>
                {
                    if (!Enabled || (Owner != null && !Owner.Enabled)) return;
                    Owner?.Select(this, true);
                });
            }

            public string Text { get; }

            public dynamic Data;

            public bool IsSelected { get; private set; }

            internal void OnSelected(Action<Item> onSelected) => _onSelected.Add(onSelected);

            internal void MarkSelected(bool selected)
            {
                if (Owner != null && selected && !IsSelected) Owner.Select(this, false);
                else SetSelected(selected, false);
            }

            internal void SetSelected(bool selected, bool fromUser)
            {
                var changed = IsSelected != selected;
                IsSelected = selected;
                InnerElement.setAttribute("aria-selected", selected ? "true" : "false");
                if (selected && changed) foreach (var a in _onSelected.ToArray()) a(this);
            }

            internal void AsHeader()
            {
                IsHeader = true;
                InnerElement.removeAttribute("role");
            }

            internal void AsDivider()
            {
                IsDivider = true;
                InnerElement.removeAttribute("role");
            }
        }
    }

    public class ChoiceGroup : Component
    {
        private readonly List<Choice> _choices = new List<Choice>();

        public ChoiceGroup(string label = "")
        {
            InnerElement = Html.El("div", "tss-choice-group");
            InnerElement.appendChild(Html.El("div", "tss-choice-group-label", label ?? ""));
        }

        internal void SetChoices(IEnumerable<Choice> choices)
        {
            foreach (var c in choices)
            {
                c.Group = this;
                _choices.Add(c);
                InnerElement.appendChild(c.Render());
            }
        }

        internal void Select(Choice choice)
        {
            foreach (var c in _choices) c.SetSelected(c == choice);
        }

        public class Choice : Component
        {
            private readonly HTMLInputElement _input;
            private readonly List<Action<Choice>> _onSelected = new List<Action<Choice>>();
            internal ChoiceGroup Group;

            public Choice(string text)
            {
                InnerElement = Html.El("label", "tss-choice");
                _input = Html.El<HTMLInputElement>("input");
                _input.setAttribute("type", "checkbox");
                InnerElement.appendChild(_input);
                InnerElement.appendChild(Html.El("span", null, text ?? ""));
                _input.addEventListener("change", _ =>
                {
                    if (Group != null) Group.Select(this);
                    else SetSelected(true);
                });
            }

            public bool IsSelected => _input.@checked;

            internal void OnSelected(Action<Choice> onSelected) => _onSelected.Add(onSelected);

            internal void SetSelected(bool selected)
            {
                var changed = IsSelected != selected || selected;
                _input.@checked = selected;
                if (selected && changed) foreach (var a in _onSelected.ToArray()) a(this);
            }
        }
    }

    public class Picker<TPickerItem> : Component where TPickerItem : class, IPickerItem
    {
        private readonly List<TPickerItem> _items = new List<TPickerItem>();
        private readonly List<Action<Picker<TPickerItem>, PickerItemSelectedEvent<TPickerItem>>> _onItemSelected = new List<Action<Picker<TPickerItem>, PickerItemSelectedEvent<TPickerItem>>>();
        private readonly HTMLElement _selected = Html.El("div", "tss-picker-selected");
        private readonly HTMLElement _options = Html.El("div", "tss-picker-options");
        private readonly int _maximumAllowedSelections;

        /// <summary>
        /// In this stub, duplicateSelectionsAllowed, suggestionsTolerance and
        /// renderSelectionsInline are accepted but never read, so the picker behaves the same
        /// whatever they are. Tesserae's picker honours them.
        /// </summary>
        public Picker(int maximumAllowedSelections = int.MaxValue, bool duplicateSelectionsAllowed = false, int suggestionsTolerance = 0, bool renderSelectionsInline = true, string suggestionsTitleText = null)
        {
            _maximumAllowedSelections = maximumAllowedSelections;
            InnerElement = Html.El("div", "tss-picker");
            if (!string.IsNullOrEmpty(suggestionsTitleText)) InnerElement.appendChild(Html.El("div", null, suggestionsTitleText));
            InnerElement.appendChild(_selected);
            InnerElement.appendChild(_options);
        }

        public IEnumerable<TPickerItem> SelectedPickerItems => _items.Where(i => i.IsSelected);

        public Picker<TPickerItem> OnItemSelected(Action<Picker<TPickerItem>, PickerItemSelectedEvent<TPickerItem>> onItemSelected)
        {
            _onItemSelected.Add(onItemSelected);
            return this;
        }

        internal void SetItems(IEnumerable<TPickerItem> items)
        {
            _items.AddRange(items);
            Redraw();
        }

        private void Redraw()
        {
            Html.Clear(_selected);
            Html.Clear(_options);
            foreach (var item in _items)
            {
                var el = Html.El("div", "tss-picker-item");
                Html.Append(el, item.Render());
                if (item.IsSelected)
                {
                    _selected.appendChild(el);
                }
                else
                {
                    el.setAttribute("role", "option");
                    el.setAttribute("aria-selected", "false");
                    el.addEventListener("click", _ =>
                    {
                        if (SelectedPickerItems.Count() >= _maximumAllowedSelections) return;
                        item.IsSelected = true;
                        Redraw();
                        foreach (var a in _onItemSelected.ToArray()) a(this, new PickerItemSelectedEvent<TPickerItem>(item));
                    });
                    _options.appendChild(el);
                }
            }
        }
    }

    /// <summary>What a picker passes to its OnItemSelected handlers.</summary>
    public sealed class PickerItemSelectedEvent<TPickerItem>
    {
        internal PickerItemSelectedEvent(TPickerItem item) { Item = item; }

        public TPickerItem Item { get; }
    }
}
