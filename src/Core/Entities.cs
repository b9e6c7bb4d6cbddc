namespace Mosaik
{
    /// <summary>Styles (colour, icon) of the recognised entity types.</summary>
    public static class Entities
    {
        /// <summary>
        /// Reloads the entity styles. The stand-in pages show entity types by name only, so there is nothing to
        /// update on screen; the call stays so the hubs open as they do in the product.
        /// </summary>
        public static void UpdateEntityStylesFromServer()
        {
        }
    }
}
