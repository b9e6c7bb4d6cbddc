// Stands in for Tesserae's enums (sizes, alignments, tooltip options, icon weights).
namespace Tesserae
{
    public enum ItemJustify
    {
        Start,
        Center,
        End,
        Between,
        Left
    }

    /// <summary>
    /// Tesserae's ItemAlign has more members than this single one.
    /// </summary>
    public enum ItemAlign
    {
        Center
    }

    public enum TextAlign
    {
        Right
    }

    public enum TextSize
    {
        XSmall,
        Small,
        Smaller,
        Normal,
        MediumPlus,
        Large,
        sm = Small
    }

    public enum TextWeight
    {
        Regular
    }

    public enum TooltipAnimation
    {
        None,
        Fade
    }

    public enum TooltipPlacement
    {
        Top,
        Left,
        BottomStart
    }

    public enum UIconsWeight
    {
        Regular,
        Bold
    }
}
