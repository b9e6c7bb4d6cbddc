/*
 * Maps the program's icon names to Tesserae UIcons, so several names can share one icon; for
 * example, ArrowRight and RightArrow both give UIcons.ArrowRight. Each property returns the enum
 * value directly.
 */
using Tesserae;

namespace Mosaik
{
    /// <summary>The program's names for the icons it uses in several places.</summary>
    public static class Icons
    {
        public static UIcons ArrowRight => UIcons.ArrowRight;

        public static UIcons RightArrow => UIcons.ArrowRight;

        public static UIcons ChevronRight => UIcons.AngleRight;

        public static UIcons Checked => UIcons.Checked;

        /// <summary>
        /// "Unchecked" is shown as a cross, not as an empty box.
        /// </summary>
        public static UIcons Unchecked => UIcons.Cross;

        public static UIcons ClosedLock => UIcons.Lock;

        public static UIcons Unlocked => UIcons.Lock_open;

        public static UIcons Cog => UIcons.Cog;

        public static UIcons Gears => UIcons.Settings;

        public static UIcons Functions => UIcons.Code;

        public static UIcons Pen => UIcons.Edit;

        /// <summary>
        /// Power shares the Play icon.
        /// </summary>
        public static UIcons Power => UIcons.Play;

        public static UIcons StrictMatch => UIcons.Check;

        public static UIcons RelaxMatch => UIcons.Asterisk;

        public static UIcons Trash => UIcons.Trash;
    }

    /// <summary>Icons of the program's own concepts.</summary>
    public static class MosaikIcons
    {
        public static UIcons Schema => UIcons.NodeTree;

        public static UIcons SchemaDisabled => UIcons.EyeCrossed;
    }
}
