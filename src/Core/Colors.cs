using System;

namespace Mosaik
{
    /// <summary>Colours derived from names, so one name always gets the same colour.</summary>
    public static class Colors
    {
        /// <summary>A dark colour (CSS hsl) picked from the text's hash.</summary>
        public static string DarkerFor(string text)
        {
            unchecked
            {
                int hash = 17;

                foreach (var c in text ?? "")
                {
                    hash = hash * 31 + c;
                }

                var hue = Math.Abs(hash % 360);
                return $"hsl({hue}, 55%, 35%)";
            }
        }
    }
}
