using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik
{
    /// <summary>
    /// The program's UI factories. Inside namespace Mosaik.* the name <c>UI</c> means this class, so it inherits all
    /// of Tesserae's factories (TextBlock, Button, …) and adds the program's own page building blocks.
    /// </summary>
    public partial class UI : Tesserae.UI
    {
        protected UI()
        {
        }

        /// <summary>
        /// The frame of a hub page: a header with the title (a button back to the hub when <paramref name="breadcrumbs"/>
        /// show a sub page), the breadcrumbs and the command buttons; the page adds its sections below.
        /// </summary>
        public static SectionStack HubStack(string title, string hubRoute, string homeRoute, IComponent[] breadcrumbs = null, IComponent[] commands = null)
        {
            var header = HStack().WS().AlignItemsCenter();

            if (breadcrumbs is object && breadcrumbs.Length > 0)
            {
                header.Add(Button(title).OnClick(() => Router.Navigate(hubRoute)));

                foreach (var crumb in breadcrumbs.Where(b => b is object))
                {
                    header.Add(TextBlock("/"));
                    header.Add(crumb);
                }
            }
            else
            {
                header.Add(TextBlock(title).SemiBold());
            }

            if (commands is object)
            {
                header.Add(Empty().Grow());

                foreach (var command in commands.Where(c => c is object))
                {
                    header.Add(command);
                }
            }

            return new SectionStack().Section(header);
        }

        /// <summary>A settings page: its areas one below the other.</summary>
        public static IComponent SettingsPage(params IComponent[] areas)
        {
            return VStack().WS().Children(areas.Where(a => a is object).ToArray());
        }

        /// <summary>One titled area of a settings page.</summary>
        public static IComponent SettingArea(string title, IComponent content)
        {
            return VStack().WS().PB(16).Children(TextBlock(title).SemiBold().PB(8), content ?? Empty());
        }

        public static BackgroundArea CenteredCardWithBackground(IComponent content)
        {
            return BackgroundArea(Card(content)).S();
        }

        public static BackgroundArea CenteredWithBackground(IComponent content)
        {
            return BackgroundArea(content).S();
        }

        /// <summary>A scrolling container (the scrolling is a style only).</summary>
        public static TC ScrollY<TC>(TC component) where TC : IComponent => component;

        /// <summary>The title of a pivot tab, with an optional icon.</summary>
        public static IComponent PivotTitle(string title, UIcons? icon = null)
        {
            return icon.HasValue
                ? HStack().AlignItemsCenter().Children(Icon(icon.Value).PR(4), TextBlock(title))
                : TextBlock(title);
        }

        /// <summary>A card with an icon and a title, meant to be clicked.</summary>
        public static Card ClickableCard(string title, UIcons icon)
        {
            return Card(VStack().AlignItemsCenter().Children(Icon(icon), TextBlock(title).SemiBold()));
        }

        /// <summary>The header line of a card.</summary>
        public static IComponent Header(IComponent content)
        {
            return HStack().WS().AlignItemsCenter().Children(content);
        }

        /// <summary>
        /// The onboarding screen of an empty page: title, up to four benefits (each with an icon) and the action
        /// that gets the user started.
        /// </summary>
        public static IComponent EmptyBenefits(string title, string imageUrl, string benefit1, string benefit2, string benefit3, string benefit4 = null,
            IComponent action = null,
            UIcons? iconOverride1 = null, UIcons? iconOverride2 = null, UIcons? iconOverride3 = null, UIcons? iconOverride4 = null,
            string iconColorOverride1 = null, string iconColorOverride2 = null, string iconColorOverride3 = null, string iconColorOverride4 = null)
        {
            var stack = VStack().AlignItemsCenter().Children(TextBlock(title).SemiBold().PB(16));

            void AddBenefit(string benefit, UIcons? icon)
            {
                if (!string.IsNullOrWhiteSpace(benefit))
                {
                    stack.Add(HStack().AlignItemsCenter().Children(Icon(icon ?? UIcons.Check).PR(8), TextBlock(benefit)));
                }
            }

            AddBenefit(benefit1, iconOverride1);
            AddBenefit(benefit2, iconOverride2);
            AddBenefit(benefit3, iconOverride3);
            AddBenefit(benefit4, iconOverride4);

            if (action is object)
            {
                stack.Add(action);
            }

            return stack;
        }

        /// <summary>A component with an explanation below it.</summary>
        public static IComponent ContentWithTooltip(IComponent content, string tooltip)
        {
            return VStack().WS().Children(content, TextBlock(tooltip).Secondary());
        }

        /// <summary>A data type's name with its icon.</summary>
        public static IComponent NodeTypeAndIcon(string nodeType)
        {
            return HStack().AlignItemsCenter().Children(TextBlock(NodeRenderer.GetDisplayName(nodeType)));
        }

        /// <summary>A Plotly chart of the traces, layout and config given (Plotly draws it; the element describes it).</summary>
        public static IComponent Plotly(params object[] options)
        {
            var plot = new PlotlyH5.Plot((options ?? Array.Empty<object>()).OfType<PlotlyH5.Opt>().ToArray());
            return Raw(plot.Render());
        }

        /// <summary>The current theme.</summary>
        public static Theme Theme { get; } = new Theme();

        /// <summary>An observable of both values, firing when either changes.</summary>
        public static CombinedObservable<T1, T2> Combine<T1, T2>(Tesserae.IObservable<T1> first, Tesserae.IObservable<T2> second)
        {
            return new CombinedObservable<T1, T2>(first, second);
        }

        /// <summary>Small text (a style only).</summary>
        public static TC Tiny<TC>(TC component) where TC : IComponent => component;

        /// <summary>A dropdown of the values of an enum, with the current one selected; a new selection is passed to <paramref name="onChange"/>.</summary>
        public static Dropdown EnumDropdown<TEnum>(TEnum current, Action<TEnum> onChange) where TEnum : struct, Enum
        {
            var dropdown = Dropdown();
            var items = new List<Dropdown.Item>();

            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var item = DropdownItem(StringHelpers.InsertSpaceBeforeUpperCase(value.ToString())).SetData(value).SelectedIf(value.Equals(current));
                item.OnSelected(_ => onChange?.Invoke(value));
                items.Add(item);
            }

            return dropdown.Items(items.ToArray());
        }

        /// <summary>A multi-select dropdown of the values of an enum that pass <paramref name="include"/>.</summary>
        public static EnumMultiDropdown<TEnum> EnumMultiDropdown<TEnum>(ReadOnlyArray<TEnum> selected, Func<TEnum, bool> include) where TEnum : struct, Enum
        {
            return new EnumMultiDropdown<TEnum>(selected, include);
        }
    }

    /// <summary>A multi-select dropdown of enum values; the selection reads as display texts ("File Opened").</summary>
    public sealed class EnumMultiDropdown<TEnum> : IComponent where TEnum : struct, Enum
    {
        private readonly Dropdown _dropdown;
        private readonly SettableObservable<IReadOnlyList<string>> _selection;

        public EnumMultiDropdown(IEnumerable<TEnum> selected, Func<TEnum, bool> include)
        {
            var initial = new HashSet<TEnum>(selected ?? Array.Empty<TEnum>());
            var items = Enum.GetValues(typeof(TEnum)).Cast<TEnum>()
                .Where(v => include is null || include(v))
                .Select(v => Tesserae.UI.DropdownItem(StringHelpers.InsertSpaceBeforeUpperCase(v.ToString())).SetData(v).SelectedIf(initial.Contains(v)))
                .ToArray();

            _dropdown = Tesserae.UI.Dropdown().Multi().Items(items);
            _selection = new SettableObservable<IReadOnlyList<string>>(SelectedItems.ToArray());
            _dropdown.AsObservable().ObserveFutureChanges(_ => _selection.Value = SelectedItems.ToArray());
        }

        public IEnumerable<string> SelectedItems => _dropdown.SelectedItems.Select(i => i.Text);

        public Tesserae.IObservable<IReadOnlyList<string>> AsObservable() => _selection;

        public HTMLElement Render() => _dropdown.Render();
    }
}
