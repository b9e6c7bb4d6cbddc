// Stands in for Tesserae's styling extensions (sizes, spacing, typography, colours, alignment): they keep the receiver unchanged here.
namespace Tesserae
{
    /// <summary>
    /// Scroll and InvisibleScroll hand back the component as given, and InvisibleScroll ignores
    /// smooth, unlike Tesserae, where these helpers set overflow styles on the component's element
    /// so that it scrolls.
    /// </summary>
    public static class ScrollBar
    {
        public static T Scroll<T>(T component) where T : IComponent => component;
        public static T InvisibleScroll<T>(T component, bool smooth = true) where T : IComponent => component;
    }

    /// <summary>
    /// Every method here returns the receiver unchanged, unlike Tesserae, where each one sets a CSS
    /// class or inline style on the component's rendered element. Width sets its width, Padding its
    /// padding and Bold its font weight, for example. Layout and look set through these calls
    /// therefore never show in this stub.
    /// </summary>
    public static class StyleExtensions
    {
        public static T WS<T>(this T component) where T : IComponent => component;
        public static T S<T>(this T component) where T : IComponent => component;
        public static T SemiBold<T>(this T component) where T : IComponent => component;
        public static T AlignItemsCenter<T>(this T component) where T : IComponent => component;
        public static T Inline<T>(this T component) where T : IComponent => component;
        public static T Primary<T>(this T component) where T : IComponent => component;
        public static T AutoWidth<T>(this T component) where T : IComponent => component;
        public static T Compact<T>(this T component) where T : IComponent => component;
        public static T NoWrap<T>(this T component) where T : IComponent => component;
        public static T Secondary<T>(this T component) where T : IComponent => component;
        public static T Danger<T>(this T component) where T : IComponent => component;
        public static T AlignCenter<T>(this T component) where T : IComponent => component;
        public static T NoMargin<T>(this T component) where T : IComponent => component;
        public static T TextLeft<T>(this T component) where T : IComponent => component;
        public static T LightDismiss<T>(this T component) where T : IComponent => component;
        public static T XSmall<T>(this T component) where T : IComponent => component;
        public static T Ellipsis<T>(this T component) where T : IComponent => component;
        public static T NoPadding<T>(this T component) where T : IComponent => component;
        public static T NoMinSize<T>(this T component) where T : IComponent => component;
        public static T Tiny<T>(this T component) where T : IComponent => component;
        public static T LessPadding<T>(this T component) where T : IComponent => component;
        public static T Fade<T>(this T component) where T : IComponent => component;
        public static T Scroll<T>(this T component) where T : IComponent => component;
        public static T TextCenter<T>(this T component) where T : IComponent => component;
        public static T Small<T>(this T component) where T : IComponent => component;
        public static T NoSplitter<T>(this T component) where T : IComponent => component;
        public static T Medium<T>(this T component) where T : IComponent => component;
        public static T ScrollY<T>(this T component) where T : IComponent => component;
        public static T Wrap<T>(this T component) where T : IComponent => component;
        public static T Dark<T>(this T component) where T : IComponent => component;
        public static T HS<T>(this T component) where T : IComponent => component;
        public static T Vertical<T>(this T component) where T : IComponent => component;
        public static T Horizontal<T>(this T component) where T : IComponent => component;
        public static T NoAnimation<T>(this T component) where T : IComponent => component;
        public static T NoLightDismiss<T>(this T component) where T : IComponent => component;
        public static T AlignStart<T>(this T component) where T : IComponent => component;
        public static T Center<T>(this T component) where T : IComponent => component;
        public static T NoContentPadding<T>(this T component) where T : IComponent => component;
        public static T NoShrink<T>(this T component) where T : IComponent => component;
        public static T AlignEnd<T>(this T component) where T : IComponent => component;
        public static T NoHover<T>(this T component) where T : IComponent => component;
        public static T Contain<T>(this T component) where T : IComponent => component;
        public static T Indeterminated<T>(this T component) where T : IComponent => component;
        public static T Large<T>(this T component) where T : IComponent => component;
        public static T Link<T>(this T component) where T : IComponent => component;
        public static T NoBorder<T>(this T component) where T : IComponent => component;
        public static T NoLinkStyle<T>(this T component) where T : IComponent => component;
        public static T Regular<T>(this T component) where T : IComponent => component;
        public static T Resizable<T>(this T component) where T : IComponent => component;
        public static T SelectMarkerOnRight<T>(this T component) where T : IComponent => component;
        public static T SplitInMiddle<T>(this T component) where T : IComponent => component;
        public static T Bold<T>(this T component) where T : IComponent => component;
        public static T FadeThenCollapse<T>(this T component) where T : IComponent => component;
        public static T LightFade<T>(this T component) where T : IComponent => component;
        public static T BreakSpaces<T>(this T component) where T : IComponent => component;
        public static T MediumPlus<T>(this T component) where T : IComponent => component;
        public static T OverflowHidden<T>(this T component) where T : IComponent => component;
        public static T GrowBody<T>(this T component) where T : IComponent => component;
        public static T TextRight<T>(this T component) where T : IComponent => component;
        public static T InvisibleScroll<T>(this T component) where T : IComponent => component;
        public static T Underlined<T>(this T component) where T : IComponent => component;
        public static T SearchAsYouType<T>(this T component) where T : IComponent => component;
        public static T SameSide<T>(this T component) where T : IComponent => component;
        public static T PB<T>(this T component) where T : IComponent => component;
        public static T Success<T>(this T component) where T : IComponent => component;

        /// <summary>
        /// The int overloads ignore value, unlike Tesserae, where the number sets the matching
        /// padding, margin, width or height on the element.
        /// </summary>
        public static T PR<T>(this T component, int value) where T : IComponent => component;
        public static T PT<T>(this T component, int value) where T : IComponent => component;
        public static T PL<T>(this T component, int value) where T : IComponent => component;
        public static T PB<T>(this T component, int value) where T : IComponent => component;
        public static T P<T>(this T component, int value) where T : IComponent => component;
        public static T MR<T>(this T component, int value) where T : IComponent => component;
        public static T MB<T>(this T component, int value) where T : IComponent => component;
        public static T MT<T>(this T component, int value) where T : IComponent => component;
        public static T W<T>(this T component, int value) where T : IComponent => component;
        public static T H<T>(this T component, int value) where T : IComponent => component;
        public static T Grow<T>(this T component, int value = 1) where T : IComponent => component;

        /// <summary>
        /// The UnitSize arguments are ignored here, while Tesserae writes them into the element's
        /// size, margin or padding styles.
        /// </summary>
        public static T Width<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T Height<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MinWidth<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MinHeight<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MaxWidth<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MaxHeight<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MT<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MarginLeft<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MarginRight<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T MarginTop<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T PaddingBottom<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T PaddingLeft<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T RightIsSmaller<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T W<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T H<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T Padding<T>(this T component, UnitSize value) where T : IComponent => component;
        public static T Margin<T>(this T component, UnitSize value) where T : IComponent => component;

        /// <summary>
        /// Colour strings, alignment enums and the column count are all ignored, though Tesserae
        /// applies them to the element's style.
        /// </summary>
        public static T Background<T>(this T component, string value) where T : IComponent => component;
        public static T Foreground<T>(this T component, string value) where T : IComponent => component;
        public static T Padding<T>(this T component, string value) where T : IComponent => component;
        public static T Margin<T>(this T component, string value) where T : IComponent => component;
        public static T AutoWidth<T>(this T component, int columns, bool grow = false) where T : IComponent => component;
        public static T LeftIsSmaller<T>(this T component, UnitSize leftSize, UnitSize rightSize = default) where T : IComponent => component;
        public static T JustifyContent<T>(this T component, ItemJustify justify) where T : IComponent => component;
        public static T AlignContent<T>(this T component, ItemAlign align) where T : IComponent => component;
        public static T SetTextAlign<T>(this T component, TextAlign align) where T : IComponent => component;
        public static T SetTextSize<T>(this T component, TextSize size) where T : IComponent => component;
        public static T Color<T>(this T component, string background, string foreground, string border, string iconColor) where T : IComponent => component;
    }
}
