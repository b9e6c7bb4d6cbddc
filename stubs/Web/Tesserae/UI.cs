// Stands in for Tesserae.UI: the static factories of every component (inheritable, so the program's own UI class can extend it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    public class UI
    {
        protected UI() { }

        public static Theme Theme { get; } = new Theme();

        public static UnitSize px(int value) => UnitSize.px(value);
        public static UnitSize percent(int value) => UnitSize.percent(value);

        public static TextBlock TextBlock(string text = "", bool treatAsHTML = false, bool selectable = false, TextSize textSize = TextSize.Small, TextWeight textWeight = TextWeight.Regular, string afterText = null)
            => new TextBlock(text, treatAsHTML, selectable, textSize, textWeight, afterText);

        public static Button Button(string text = "") => new Button(text);

        public static Stack Stack(Stack.Orientation orientation = Tesserae.Stack.Orientation.Vertical) => new Stack(orientation);
        public static Stack HStack() => new Stack(Tesserae.Stack.Orientation.Horizontal);
        public static VStack VStack(params IComponent[] children)
        {
            var s = new VStack();
            foreach (var c in children) s.Add(c);
            return s;
        }

        public static Label Label(string text = "") => new Label(text);
        public static Label Label(IComponent label) => new Label(label);

        public static Icon Icon(UIcons icon, UIconsWeight weight = UIconsWeight.Regular, TextSize size = TextSize.Normal, string color = null) => new Icon(icon, weight, size, color);
        public static Icon Icon(string cssClass, string color = null) => new Icon(cssClass, color);
        public static Icon Icon(string cssClass, TextSize size, string color = null) => new Icon(cssClass, size, color);

        public static Raw Raw(HTMLElement content = null) => new Raw(content);
        public static Raw Raw(IComponent content) => new Raw(content?.Render());

        public static Link Link(string url, IComponent content, bool noUnderline = false) => new Link(url, content, noUnderline);
        public static Image Image(string source) => new Image(source);
        public static Card Card(IComponent content) => new Card(content);
        public static Card ClickableCard(string text, UIcons icon) => new Card(HStack().Children(new Icon(icon), new TextBlock(text)));
        public static IComponent CardContent(IComponent content) => content;
        public static IComponent Header(IComponent content) => content;
        public static BackgroundArea BackgroundArea(IComponent content) => new BackgroundArea(content);
        public static HorizontalSeparator HorizontalSeparator(IComponent content = null) => new HorizontalSeparator(content);
        public static HorizontalSeparator HorizontalSeparator(string text) => new HorizontalSeparator(new TextBlock(text));
        public static SplitView SplitView() => new SplitView();
        public static Grid Grid(params UnitSize[] columns) => new Grid(columns);
        public static Spinner Spinner() => new Spinner();
        public static ProgressIndicator ProgressIndicator() => new ProgressIndicator();
        public static Breadcrumb Breadcrumb() => new Breadcrumb();
        public static EditableLabel EditableLabel(string text = "") => new EditableLabel(text);
        public static IComponent Empty() => new EmptyComponent();
        public static Timeline Timeline() => new Timeline();
        /// <summary>
        /// This stub returns the component unchanged and adds nothing to it, whereas Tesserae's
        /// ScrollY makes the component scroll vertically when its content overflows.
        /// </summary>
        public static T ScrollY<T>(T component) where T : IComponent => component;

        public static TextBox TextBox(string text = "") => new TextBox(text);
        public static TextArea TextArea(string text = "") => new TextArea(text);
        public static ColorPicker ColorPicker(Color color = null) => new ColorPicker(color?.ToHex() ?? "#000000");
        public static DateTimePicker DateTimePicker(DateTime? dateTime = null) => new DateTimePicker(dateTime);
        public static CheckBox CheckBox(string text = "") => new CheckBox(text);
        public static Toggle Toggle(string onText = "", string offText = null) => new Toggle(onText, offText);
        public static Toggle Toggle(IComponent onText, IComponent offText) => new Toggle(onText, offText);
        public static Slider Slider(int val = 0, int min = 0, int max = 100, int step = 10) => new Slider(val, min, max, step);
        public static FileSelector FileSelector() => new FileSelector();
        public static Dropdown Dropdown() => new Dropdown();
        public static Dropdown.Item DropdownItem(string text = "", string selectedText = null) => new Dropdown.Item(text, selectedText);
        /// <summary>
        /// This stub never passes selectedContent to the item, so the content shown for a selected
        /// item is always the same as its list content; Tesserae's DropdownItem hands
        /// selectedContent to the item so that a selected entry can display different content.
        /// </summary>
        public static Dropdown.Item DropdownItem(IComponent content, IComponent selectedContent = null) => new Dropdown.Item(content);
        public static ChoiceGroup ChoiceGroup(string label = "") => new ChoiceGroup(label);
        public static ChoiceGroup.Choice Choice(string text) => new ChoiceGroup.Choice(text);
        public static Picker<TPickerItem> Picker<TPickerItem>(int maximumAllowedSelections = int.MaxValue, bool duplicateSelectionsAllowed = false, int suggestionsTolerance = 0, bool renderSelectionsInline = true, string suggestionsTitleText = null) where TPickerItem : class, IPickerItem
            => new Picker<TPickerItem>(maximumAllowedSelections, duplicateSelectionsAllowed, suggestionsTolerance, renderSelectionsInline, suggestionsTitleText);
        public static Validator Validator() => new Validator();

        public static Modal Modal(IComponent header = null) => new Modal(header);
        public static Modal Modal(string header) => new Modal(new TextBlock(header));
        public static Panel Panel(IComponent title = null) => new Panel(title);
        public static Dialog Dialog(IComponent content = null, IComponent title = null, bool closeButton = false, bool primaryButton = false) => new Dialog(content, title, closeButton);
        public static Dialog Dialog(string title, bool closeButton = false, bool primaryButton = false, bool destroyOnHide = false, bool allowClose = false) => new Dialog(null, new TextBlock(title), closeButton || allowClose);
        public static ProgressModal ProgressModal() => new ProgressModal();
        public static Toast Toast() => new Toast();
        public static ContextMenu ContextMenu() => new ContextMenu();
        public static ContextMenu.Item ContextMenuItem(string text = "") => new ContextMenu.Item(text);
        public static ContextMenu.Item ContextMenuItem(IComponent content) => new ContextMenu.Item(content);

        public static Pivot Pivot() => new Pivot();
        public static Nav Nav() => new Nav();
        public static Nav.NavLink NavLink(IComponent content) => new Nav.NavLink(content);

        public static SearchableList<T> SearchableList<T>(T[] items, params UnitSize[] columns) where T : ISearchableItem => new SearchableList<T>(items, columns);
        public static SearchableList<T> SearchableList<T>(ObservableList<T> items, params UnitSize[] columns) where T : ISearchableItem => new SearchableList<T>(items, columns);
        public static SearchableGroupedList<T> SearchableGroupedList<T>(T[] items, Func<string, IComponent> groupBy, params UnitSize[] columns) where T : ISearchableGroupedItem => new SearchableGroupedList<T>(items, groupBy, columns);
        public static SearchableGroupedList<T> SearchableGroupedList<T>(ObservableList<T> items, Func<string, IComponent> groupBy, params UnitSize[] columns) where T : ISearchableGroupedItem => new SearchableGroupedList<T>(items, groupBy, columns);
        public static DetailsList<TItem> DetailsList<TItem>(params IDetailsListColumn[] columns) where TItem : class, IDetailsListItem<TItem> => new DetailsList<TItem>(columns);
        public static IDetailsListColumn DetailsListColumn(string title, UnitSize width, bool isSortable = false, string sortByValueProperty = null) => new DetailsListColumn(title, width, isSortable, sortByValueProperty);
        public static ItemsList ItemsList(IComponent[] items, params UnitSize[] columns) => new ItemsList(items, columns);
        public static InfiniteScrollingList InfiniteScrollingList(IComponent[] items, Func<Task<IComponent[]>> getNextItemPage, params UnitSize[] columns) => new InfiniteScrollingList(items, getNextItemPage, columns);

        public static IComponent If(bool condition, IComponent whenTrue, IComponent whenFalse = null) => condition ? whenTrue ?? Empty() : whenFalse ?? Empty();
        public static IComponent If(bool condition, Func<IComponent> whenTrue, Func<IComponent> whenFalse = null) => condition ? whenTrue?.Invoke() ?? Empty() : whenFalse?.Invoke() ?? Empty();

        public static IDefer Defer(Func<Task<IComponent>> asyncGenerator) => new DeferedComponent(asyncGenerator);

        public static IDefer Defer<T>(IObservable<T> observable, Func<T, Task<IComponent>> asyncGenerator)
            => new DeferedComponent(() => asyncGenerator(observable.Value)).Watch(observable);

        public static IDefer Defer<T1, T2>(IObservable<T1> o1, IObservable<T2> o2, Func<T1, T2, Task<IComponent>> asyncGenerator)
            => new DeferedComponent(() => asyncGenerator(o1.Value, o2.Value)).Watch(o1).Watch(o2);

        public static IDefer DeferSync(Func<IComponent> generator) => new DeferedComponent(() => Task.FromResult(generator()));

        public static IDefer DeferSync<T>(IObservable<T> observable, Func<T, IComponent> generator)
            => new DeferedComponent(() => Task.FromResult(generator(observable.Value))).Watch(observable);

        public static IObservable<(T1, T2)> Combine<T1, T2>(IObservable<T1> o1, IObservable<T2> o2) => new CombinedObservable<T1, T2>(o1, o2);

        public static T Var<T>(T component, out T variable)
        {
            variable = component;
            return component;
        }

        public static T Do<T>(T component, Action<T> action)
        {
            action(component);
            return component;
        }

        public static T Class<T>(T component, string className) where T : IComponent => component.Class(className);

        public static bool IsMounted(IComponent component) => Html.IsMounted(component.Render());
        public static bool IsMounted(HTMLElement element) => Html.IsMounted(element);

        public static void StopEvent(Event e)
        {
            e.preventDefault();
            e.stopPropagation();
        }

        public static void ClearChildren(HTMLElement element) => Html.Clear(element);

        // Plain HTML helpers: UI._(...) describes the element, the tag helpers build it with its children.

        public static Attributes _(string className = "", string text = null, string href = null, string value = null, string placeholder = null, Action<CSSStyleDeclaration> styles = null, Action<HTMLElement> init = null)
            => new Attributes { ClassName = className, Text = text, Href = href, Value = value, Placeholder = placeholder, Styles = styles, Init = init };

        private static T Build<T>(string tag, Attributes attributes, params HTMLElement[] children) where T : HTMLElement
        {
            var el = document.createElement(tag);
            attributes?.ApplyTo(el);
            foreach (var c in children) if (c != null) el.appendChild(c);
            return (T)el;
        }

        public static HTMLElement Div(Attributes attributes, params HTMLElement[] children) => Build<HTMLElement>("div", attributes, children);
        public static HTMLElement DIV() => Build<HTMLElement>("div", null);
        public static HTMLElement Span(Attributes attributes, params HTMLElement[] children) => Build<HTMLElement>("span", attributes, children);
        public static HTMLElement I(Attributes attributes) => Build<HTMLElement>("i", attributes);
        public static HTMLElement A(Attributes attributes) => Build<HTMLElement>("a", attributes);
        public static HTMLElement Pre(Attributes attributes) => Build<HTMLElement>("pre", attributes);
        public static HTMLIFrameElement IFrame(Attributes attributes) => Build<HTMLIFrameElement>("iframe", attributes);
        public static HTMLElement Th(Attributes attributes) => Build<HTMLElement>("th", attributes);
        public static HTMLElement Td(Attributes attributes) => Build<HTMLElement>("td", attributes);
        public static HTMLTableRowElement TRow(Attributes attributes, params HTMLElement[] cells) => Build<HTMLTableRowElement>("tr", attributes, cells);
        public static HTMLTableSectionElement THeader(Attributes attributes, params HTMLTableRowElement[] rows) => Build<HTMLTableSectionElement>("thead", attributes, rows);
        public static HTMLTableSectionElement TBody(Attributes attributes, params HTMLTableRowElement[] rows) => Build<HTMLTableSectionElement>("tbody", attributes, rows);
        public static HTMLTableElement Table(Attributes attributes, params HTMLTableSectionElement[] sections) => Build<HTMLTableElement>("table", attributes, sections);
        public static HTMLInputElement TextBox(Attributes attributes) => Build<HTMLInputElement>("input", attributes);
        public static HTMLButtonElement Button(Attributes attributes, params HTMLElement[] children) => Build<HTMLButtonElement>("button", attributes, children);
    }

    /// <summary>What UI._(...) describes: class, text, link, value, placeholder, styles and an init callback.</summary>
    public sealed class Attributes
    {
        internal string ClassName, Text, Href, Value, Placeholder;
        internal Action<CSSStyleDeclaration> Styles;
        internal Action<HTMLElement> Init;

        internal void ApplyTo(HTMLElement el)
        {
            if (!string.IsNullOrEmpty(ClassName)) el.setAttribute("class", ClassName);
            if (Text != null) el.textContent = Text;
            if (Href != null) el.setAttribute("href", Href);
            if (Placeholder != null) el.setAttribute("placeholder", Placeholder);
            if (Value != null && el is HTMLInputElement input) input.value = Value;
            Styles?.Invoke(el.style);
            Init?.Invoke(el);
        }
    }
}
