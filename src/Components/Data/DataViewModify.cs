/*
 * Gives the "Modify Data" section title and a centered card holding one translated text block.
 */
namespace Mosaik.Components.Data
{
    internal static class DataViewModify
    {
        public static Tesserae.IComponent Show( out string sectionName )
        {
            sectionName = T.t( "Modify Data" );

            return UI.CenteredCardWithBackground(
                UI.TextBlock( T.t( "Not yet implemented" ) ) );
        }
    }
}
