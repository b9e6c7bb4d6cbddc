using static Tesserae.UI;
using static TNT.T;

using Tesserae;

namespace Mosaik.Components.Data
{
    /// <summary>
    /// Target of the "delete" route; renders only a placeholder card.
    /// </summary>
    internal static class DataViewDelete
    {
        public static IComponent Show(out string sectionName)
        {
            sectionName = t("Delete Schema");

            return UI.CenteredCardWithBackground(
                TextBlock(t("Not yet implemented"))
            );
        }
    }

}
