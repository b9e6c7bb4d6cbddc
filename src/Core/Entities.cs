namespace Mosaik
{
    /// <summary>Styles (colour, icon) of the recognised entity types.</summary>
    public static class Entities
    {
        /// <summary>
        /// Reloads the entity styles. No page of this program draws entity styles (entity types show by name only),
        /// so there is nothing to reload.
        /// </summary>
        public static void UpdateEntityStylesFromServer()
        {
        }
    }
}
