// Stands in for Tesserae's fluent extension methods: the ones with behaviour (content, events, selection, validation, layers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using H5.Core;
using static H5.Core.dom;

namespace Tesserae
{
    /// <summary>The searchable lists, seen without their item type.</summary>
    internal interface ISearchableList
    {
        void Before(IComponent[] components);
        void After(IComponent[] components);
        void NoResults(Func<IComponent> message);
        SearchBox Search { get; }
    }

    public static class ComponentExtensions
    {
        // Content and children

        public static T Children<T>(this T container, params IComponent[] children) where T : IComponent
        {
            var el = container.Render();
            // As in Tesserae, Children of a container (stack, grid) replaces what it held.
            if (container is Stack || container is Grid) Html.Clear(el);
            foreach (var c in children) if (c != null) el.appendChild(c.Render());
            return container;
        }

        public static T Children<T>(this T container, IEnumerable<IComponent> children) where T : IComponent => container.Children(children.ToArray());

        public static Stack Add(this Stack stack, IComponent child)
        {
            stack.Add(child);
            return stack;
        }

        public static ContextMenu Add(this ContextMenu menu, ContextMenu.Item item)
        {
            menu.AddItem(item);
            return menu;
        }

        public static Stack Clear(this Stack stack)
        {
            stack.Clear();
            return stack;
        }

        public static Label SetContent(this Label label, IComponent content)
        {
            label.SetContent(content);
            return label;
        }

        public static T Content<T>(this T component, IComponent content) where T : IComponent
        {
            switch (component)
            {
                case Modal m: m.SetContent(content); break;
                case Raw r: r.Content(content?.Render()); break;
                default: Html.SetContent(component.Render(), content); break;
            }
            return component;
        }

        public static Raw Content(this Raw raw, HTMLElement content)
        {
            raw.Content(content);
            return raw;
        }

        public static Button ReplaceContent(this Button button, IComponent content)
        {
            button.ReplaceContent(content);
            return button;
        }

        public static HorizontalSeparator Left(this HorizontalSeparator separator) => separator;

        public static SplitView Left(this SplitView split, IComponent content, string background = "")
        {
            split.SetLeft(content);
            return split;
        }

        public static SplitView Right(this SplitView split, IComponent content, string background = "")
        {
            split.SetRight(content);
            return split;
        }

        public static SectionStack Section(this SectionStack stack, IComponent content, bool grow = false)
        {
            stack.AddSection(content);
            return stack;
        }

        public static Pivot Pivot(this Pivot pivot, string id, IComponent title, Func<IComponent> content, bool cached = false, bool badge = false, bool migrate = false, bool isDefault = false)
        {
            pivot.AddTab(id, title, content, cached, isDefault);
            return pivot;
        }

        public static Pivot Select(this Pivot pivot, string id)
        {
            pivot.Select(id);
            return pivot;
        }

        public static Pivot OnNavigate(this Pivot pivot, Action<PivotNavigateEvent> onNavigate)
        {
            pivot.OnNavigate(onNavigate);
            return pivot;
        }

        public static Nav Links(this Nav nav, params Nav.NavLink[] links)
        {
            nav.AddLinks(links);
            return nav;
        }

        public static Nav InlineContent(this Nav nav, IComponent content, bool last = false)
        {
            nav.AddContent(content);
            return nav;
        }

        /// <summary>
        /// This only selects the link. Tesserae also expands a link that holds child links, but
        /// links in this stub cannot hold children.
        /// </summary>
        public static Nav.NavLink SelectedOrExpandedIf(this Nav.NavLink link, bool selected)
        {
            if (selected) link.Select();
            return link;
        }

        public static Nav.NavLink OnSelected(this Nav.NavLink link, Action<Nav.NavLink> onSelected)
        {
            link.OnSelected(onSelected);
            return link;
        }

        // Text

        public static T SetText<T>(this T component, string text) where T : IComponent
        {
            switch (component)
            {
                case Button b: b.Text = text; break;
                case TextInput t: t.Text = text; break;
                case TextBlock tb: tb.Text = text; break;
            }
            return component;
        }

        public static TextBlock TextBlock(this string text) => new TextBlock(text);

        public static T SetPlaceholder<T>(this T input, string placeholder) where T : TextInput
        {
            input.Field.setAttribute("placeholder", placeholder ?? "");
            return input;
        }

        public static T Title<T>(this T component, string title) where T : IComponent
        {
            if (component is ProgressModal pm) pm.SetTitle(title);
            else component.Render().setAttribute("title", title ?? "");
            return component;
        }

        /// <summary>
        /// Tesserae shows a styled popup tooltip. Here the tooltip is only the element's title
        /// attribute, and the animation, placement and showDelay arguments are ignored.
        /// </summary>
        public static T Tooltip<T>(this T component, string tooltip, TooltipAnimation animation = TooltipAnimation.None, TooltipPlacement placement = TooltipPlacement.Top, int showDelay = 0) where T : IComponent
        {
            if (string.IsNullOrEmpty(tooltip)) component.Render().removeAttribute("title");
            else component.Render().setAttribute("title", tooltip);
            return component;
        }

        /// <summary>
        /// Tesserae shows the component itself inside the tooltip. Here only its text content
        /// reaches the title attribute.
        /// </summary>
        public static T Tooltip<T>(this T component, IComponent tooltip, TooltipAnimation animation = TooltipAnimation.None, TooltipPlacement placement = TooltipPlacement.Top, int showDelay = 0) where T : IComponent
            => component.Tooltip(tooltip?.Render().textContent ?? "", animation, placement, showDelay);

        /// <summary>
        /// Only the icon's name is passed on. Tesserae also applies the colour, size, weight and
        /// fixed width, which this stub ignores.
        /// </summary>
        public static Button SetIcon(this Button button, UIcons icon, string color = "", TextSize size = TextSize.Small, UIconsWeight weight = UIconsWeight.Regular, bool fixedWidth = false)
        {
            button.SetIcon(icon.ToString());
            return button;
        }

        /// <summary>
        /// The color and fixedWidth arguments are ignored here, unlike in Tesserae.
        /// </summary>
        public static Button SetIcon(this Button button, string icon, string color = "", bool fixedWidth = false)
        {
            button.SetIcon(icon);
            return button;
        }

        // Events

        public static T OnClick<T>(this T component, Action onClick, bool clearPrevious = false, bool preventDefaultClick = false) where T : IComponent
            => component.OnClick((_, __) => onClick(), clearPrevious, preventDefaultClick);

        public static T OnClick<T>(this T component, Action<T> onClick, bool clearPrevious = false, bool preventDefaultClick = false) where T : IComponent
            => component.OnClick((c, __) => onClick(c), clearPrevious, preventDefaultClick);

        public static T OnClick<T>(this T component, Action<T, MouseEvent> onClick, bool clearPrevious = false, bool preventDefaultClick = false) where T : IComponent
        {
            void Handle(MouseEvent e)
            {
                if (preventDefaultClick) e?.preventDefault();
                onClick(component, e);
            }
            if (component is Component c) c.AddClick(Handle, clearPrevious);
            else component.Render().addEventListener("click", e => Handle(e as MouseEvent));
            return component;
        }

        public static SearchBox OnSearch(this SearchBox searchBox, Action<SearchBox, string> onSearch)
        {
            searchBox.On("input", _ => onSearch(searchBox, searchBox.Text));
            return searchBox;
        }

        public static EditableLabel OnSave(this EditableLabel label, Func<EditableLabel, string, bool> onSave)
        {
            label.OnSave(onSave);
            return label;
        }

        public static TextBox ReadOnly(this TextBox textBox)
        {
            textBox.Field.setAttribute("readonly", "readonly");
            return textBox;
        }

        public static TextBox Password(this TextBox textBox)
        {
            textBox.Field.setAttribute("type", "password");
            return textBox;
        }

        /// <summary>Disables the button while the task runs, then enables it again.</summary>
        public static Button OnClickSpinWhile(this Button button, Func<Task> action, string text = null, Action<Button, Exception> onError = null)
        {
            button.AddClick(_ => button.SpinWhileAsync(action, text, onError).FireAndForget(), false);
            return button;
        }

        public static Button SpinWhile(this Button button, Func<Task> action, string text = null, Action<Button, Exception> onError = null)
        {
            button.SpinWhileAsync(action, text, onError).FireAndForget();
            return button;
        }

        /// <summary>
        /// Tesserae also shows a spinner on the button while the task runs. Here the button is only
        /// disabled and, when text is given, relabelled.
        /// </summary>
        private static async Task SpinWhileAsync(this Button button, Func<Task> action, string text, Action<Button, Exception> onError)
        {
            var previousText = button.Text;
            button.IsEnabled = false;
            if (text != null) button.Text = text;
            try
            {
                await action();
            }
            catch (Exception e) when (onError != null)
            {
                onError(button, e);
            }
            finally
            {
                if (text != null) button.Text = previousText;
                button.IsEnabled = true;
            }
        }

        public static T OnChange<T>(this T component, Action<T, Event> onChange) where T : IComponent => On(component, "change", onChange);

        public static T OnInput<T>(this T component, Action<T, Event> onInput) where T : IComponent => On(component, "input", onInput);

        private static T On<T>(T component, string eventName, Action<T, Event> handler) where T : IComponent
        {
            Action<Event> listener = e => handler(component, e);
            switch (component)
            {
                case TextInput t: t.On(eventName, listener); break;
                case CheckInput c: c.On(eventName, listener); break;
                case Slider s: s.On(eventName, listener); break;
                default: component.Render().addEventListener(eventName, listener); break;
            }
            return component;
        }

        public static Dropdown.Item OnSelected(this Dropdown.Item item, Action<Dropdown.Item> onSelected)
        {
            item.OnSelected(onSelected);
            return item;
        }

        public static ChoiceGroup.Choice OnSelected(this ChoiceGroup.Choice choice, Action<ChoiceGroup.Choice> onSelected)
        {
            choice.OnSelected(onSelected);
            return choice;
        }

        public static FileSelector OnFileSelected(this FileSelector selector, Action<FileSelector, File> onFileSelected)
        {
            selector.OnSelected(f => onFileSelected(selector, f));
            return selector;
        }

        public static FileSelector SetAccepts(this FileSelector selector, string accepts)
        {
            selector.SetAccepts(accepts);
            return selector;
        }

        public static T OnHide<T>(this T layer, Action<T> onHide) where T : Layer
        {
            layer.OnHide(() => onHide(layer));
            return layer;
        }

        // State

        public static T Checked<T>(this T check, bool value = true) where T : CheckInput
        {
            check.IsChecked = value;
            return check;
        }

        public static T Disabled<T>(this T component, bool disabled = true) where T : IComponent
        {
            if (component is Component c) c.SetEnabled(!disabled);
            return component;
        }

        public static T Required<T>(this T component) where T : IComponent
        {
            var el = component is TextInput t ? t.Field : component.Render();
            el.setAttribute("required", "required");
            return component;
        }

        public static T Validation<T>(this T component, Func<T, string> validate, Validator validator = null, bool validateOnlyAfterBlur = false, bool displayErrorAlways = false) where T : IComponent
        {
            if (component is IValidatable v) v.AddValidation(() => validate(component), validator);
            return component;
        }

        public static T Focus<T>(this T input) where T : TextInput
        {
            input.Field.focus();
            return input;
        }

        public static TextBox Reset(this TextBox textBox)
        {
            textBox.Text = "";
            return textBox;
        }

        public static Slider SetMin(this Slider slider, int min) { slider.SetMin(min); return slider; }
        public static Slider SetMax(this Slider slider, int max) { slider.SetMax(max); return slider; }
        public static Slider SetStep(this Slider slider, int step) { slider.SetStep(step); return slider; }
        public static Slider SetValue(this Slider slider, int value) { slider.Value = value; return slider; }

        // Dropdowns, choices, pickers, menus

        public static Dropdown Items(this Dropdown dropdown, params Dropdown.Item[] items)
        {
            dropdown.SetItems(items);
            return dropdown;
        }

        public static Dropdown Multi(this Dropdown dropdown)
        {
            dropdown.IsMulti = true;
            return dropdown;
        }

        public static Dropdown Single(this Dropdown dropdown)
        {
            dropdown.IsMulti = false;
            return dropdown;
        }

        public static Dropdown.Item Selected(this Dropdown.Item item)
        {
            item.MarkSelected(true);
            return item;
        }

        public static Dropdown.Item SelectedIf(this Dropdown.Item item, bool selected)
        {
            if (selected) item.MarkSelected(true);
            return item;
        }

        public static Dropdown.Item SetData(this Dropdown.Item item, object data)
        {
            item.Data = data;
            return item;
        }

        public static Dropdown.Item Header(this Dropdown.Item item)
        {
            item.AsHeader();
            return item;
        }

        public static Dropdown.Item Divider(this Dropdown.Item item)
        {
            item.AsDivider();
            return item;
        }

        public static ContextMenu.Item Header(this ContextMenu.Item item)
        {
            item.AsHeader();
            return item;
        }

        public static ContextMenu.Item Divider(this ContextMenu.Item item)
        {
            item.AsDivider();
            return item;
        }

        public static ContextMenu Items(this ContextMenu menu, params ContextMenu.Item[] items)
        {
            foreach (var i in items) menu.AddItem(i);
            return menu;
        }

        /// <summary>
        /// The distance and offset arguments are ignored, while Tesserae uses them to place the
        /// menu next to the target.
        /// </summary>
        public static ContextMenu ShowFor(this ContextMenu menu, IComponent target, int distance = 0, int offset = 0)
        {
            menu.ShowFor(target);
            return menu;
        }

        /// <summary>
        /// The x and y coordinates are ignored, and the menu is shown for no target. Tesserae opens
        /// the menu at the given point.
        /// </summary>
        public static ContextMenu ShowAt(this ContextMenu menu, double x, double y)
        {
            menu.ShowFor(null);
            return menu;
        }

        public static Breadcrumb Items(this Breadcrumb breadcrumb, params IComponent[] items)
        {
            breadcrumb.SetItems(items);
            return breadcrumb;
        }

        public static Picker<T> Items<T>(this Picker<T> picker, params T[] items) where T : class, IPickerItem
        {
            picker.SetItems(items);
            return picker;
        }

        public static ChoiceGroup Choices(this ChoiceGroup group, params ChoiceGroup.Choice[] choices)
        {
            group.SetChoices(choices);
            return group;
        }

        public static ChoiceGroup.Choice Selected(this ChoiceGroup.Choice choice)
        {
            choice.SetSelected(true);
            return choice;
        }

        // Lists

        public static T AfterSearchBox<T>(this T list, params IComponent[] components) where T : IComponent
        {
            (list as ISearchableList)?.After(components);
            return list;
        }

        public static T BeforeSearchBox<T>(this T list, params IComponent[] components) where T : IComponent
        {
            (list as ISearchableList)?.Before(components);
            return list;
        }

        public static T WithNoResultsMessage<T>(this T list, Func<IComponent> message) where T : IComponent
        {
            (list as ISearchableList)?.NoResults(message);
            return list;
        }

        public static T SearchBox<T>(this T list, Action<SearchBox> configure) where T : IComponent
        {
            if (list is ISearchableList s) configure(s.Search);
            return list;
        }

        public static DetailsList<T> WithListItems<T>(this DetailsList<T> list, params T[] items) where T : class, IDetailsListItem<T>
        {
            list.AddItems(items);
            return list;
        }

        public static DetailsList<T> WithEmptyMessage<T>(this DetailsList<T> list, Func<IComponent> message) where T : class, IDetailsListItem<T>
        {
            list.EmptyMessage(message);
            return list;
        }

        public static DetailsList<T> SortedBy<T>(this DetailsList<T> list, string columnSortingKey) where T : class, IDetailsListItem<T>
        {
            list.SortBy(columnSortingKey);
            return list;
        }

        // Layers

        public static T Show<T>(this T component) where T : IComponent
        {
            if (component is Layer layer) layer.Show();
            else Html.Show(component.Render(), true);
            return component;
        }

        public static T Hide<T>(this T component) where T : IComponent
        {
            if (component is Layer layer) layer.Hide();
            else Html.Show(component.Render(), false);
            return component;
        }

        public static T Collapse<T>(this T component) where T : IComponent
        {
            Html.Show(component.Render(), false);
            return component;
        }

        public static T SetHeader<T>(this T modal, IComponent header) where T : Modal
        {
            modal.SetHeader(header);
            return modal;
        }

        public static T SetFooter<T>(this T modal, IComponent footer) where T : Modal
        {
            modal.SetFooter(footer);
            return modal;
        }

        public static T SetFooterCommands<T>(this T modal, params IComponent[] commands) where T : Modal
        {
            modal.SetFooterCommands(commands);
            return modal;
        }

        public static T SetHeaderCommands<T>(this T modal, params IComponent[] commands) where T : Modal
        {
            modal.SetHeaderCommands(commands);
            return modal;
        }

        public static T ShowCloseButton<T>(this T modal) where T : Modal
        {
            modal.ShowCloseButton();
            return modal;
        }

        public static ProgressModal Message(this ProgressModal modal, string message) => modal.Message(new TextBlock(message));

        public static ProgressModal Message(this ProgressModal modal, IComponent message)
        {
            modal.SetMessage(message);
            return modal;
        }

        public static ProgressModal Progress(this ProgressModal modal, float percent)
        {
            modal.SetProgress(percent.ToString("0") + "%");
            return modal;
        }

        public static ProgressModal Progress(this ProgressModal modal, int position, int total)
        {
            modal.SetProgress(position + " / " + total);
            return modal;
        }

        public static ProgressModal ProgressIndeterminated(this ProgressModal modal)
        {
            modal.SetProgress("");
            return modal;
        }

        public static ProgressModal ProgressSpin(this ProgressModal modal)
        {
            modal.SetProgress("");
            return modal;
        }

        public static ProgressIndicator Progress(this ProgressIndicator indicator, float percent)
        {
            indicator.SetProgress(percent);
            return indicator;
        }

        public static ProgressIndicator Progress(this ProgressIndicator indicator, int position, int total)
        {
            indicator.SetProgress(total == 0 ? 0 : 100f * position / total);
            return indicator;
        }

        public static Toast Duration(this Toast toast, TimeSpan duration)
        {
            toast.SetDuration(duration);
            return toast;
        }

        // Misc

        public static T Var<T>(this T component, out T variable)
        {
            variable = component;
            return component;
        }

        public static T Out<T>(this T component, out T variable)
        {
            variable = component;
            return component;
        }

        public static T ShowEmbedded<T>(this T layer) where T : Layer
        {
            layer.Embedded = true;
            layer.Show();
            return layer;
        }

        public static IDefer Debounce(this IDefer defer, int milliseconds)
        {
            (defer as DeferedComponent)?.Debounce(milliseconds);
            return defer;
        }

        public static T Do<T>(this T component, Action<T> action)
        {
            action(component);
            return component;
        }

        public static Task<IComponent> AsTask<T>(this T component) where T : IComponent => Task.FromResult<IComponent>(component);

        public static T Class<T>(this T component, string className) where T : IComponent
        {
            var el = component.Render();
            var current = el.getAttribute("class");
            el.setAttribute("class", string.IsNullOrEmpty(current) ? className : current + " " + className);
            return component;
        }

        public static T Style<T>(this T component, Action<CSSStyleDeclaration> style) where T : IComponent
        {
            style(component.Render().style);
            return component;
        }

        public static T WhenMounted<T>(this T component, Action callback) where T : IComponent
        {
            Html.WhenMounted(component.Render(), callback);
            return component;
        }

        public static T WhenRemoved<T>(this T component, Action callback) where T : IComponent
        {
            Html.WhenRemoved(component.Render(), callback);
            return component;
        }

        public static HTMLElement WhenMounted(this HTMLElement element, Action callback)
        {
            Html.WhenMounted(element, callback);
            return element;
        }

        public static HTMLElement WhenRemoved(this HTMLElement element, Action callback)
        {
            Html.WhenRemoved(element, callback);
            return element;
        }

        public static bool IsMounted(this HTMLElement element) => Html.IsMounted(element);
    }
}
