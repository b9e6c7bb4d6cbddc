/*
 * Shared pieces for embedding projection views. It holds a colour palette, a delegate that picks
 * each marker's colour by UID, and a delegate that receives lasso-selected vectors. It also
 * defines the IUpdater contract, through which a rendered projection exposes its data and accepts
 * recolouring filters. In the 2D projection, a null colour from a MarkerFilter hides that point
 * entirely.
 */
using H5;
using Tesserae;

namespace Mosaik.Helpers
{
    public static class EmbeddingsProjection
    {
        public static class CommonColors
        {
            /// <summary>
            /// The four-argument FromArgb takes alpha first, while the trailing comments write it
            /// last in #RRGGBBAA form.
            /// </summary>
            public static Color Default { get; } = Color.FromArgb(0xB4, 0, 0, 0xFF); // #0000ffb4
            public static Color Background { get; } = Color.FromArgb(0xEF, 0xF3, 0xF5); // EFF3F5
            public static Color Tooltip { get; } = Color.FromArgb(0xD2, 0xD5, 0xD6); // #D2D5D6
            public static Color TooltipText { get; } = Color.FromArgb(0x33, 0x33, 0x33); // #333333
            public static Color GrayedOut { get; } = Color.FromArgb(0xB4, 0xC0, 0xC0, 0xC0); // #c0c0c0b4
            public static Color Highlighted { get; } = Color.FromArgb(0xFF, 0xA5, 0x00); // #ffa500
            public static Color DefaultSemiTransparent { get; } = Color.FromArgb(0x10, 0x00, 0x00, 0xFF); // #0000ff10
            public static Color GrayedOutSemiTransparent { get; } = Color.FromArgb(0x10, 0xC0, 0xC0, 0xC0); // #c0c0c010
            public static Color HighlightedSemiTransparent { get; } = Color.FromArgb(0x10, 0xFF, 0xA5, 0x00); // #ffa50010
        }

        public delegate Color MarkerFilter(UID.UID128 uid);
        public delegate void MarkersSelected(ReadOnlyArray<EmbeddingVector> indexes);

        /// <summary>
        /// Provides an object that can be used to tell the projection masks to apply to it over time
        /// </summary>
        public interface IUpdater
        {
            ReadOnlyArray<EmbeddingVector> Data { get; }
            void Update(MarkerFilter filter);
        }
    }
}
