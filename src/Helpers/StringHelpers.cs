/*
 * Turns a PascalCase name into spaced words for display, deciding for each capital letter whether
 * a space goes before it.
 */
using System.Text;

namespace Mosaik.Helpers
{
    public static class StringHelpers
    {
        /// <summary>"FileOpened" → "File Opened" (runs of capitals such as "API" stay together).</summary>
        public static string InsertSpaceBeforeUpperCase(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length + 8);

            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];

                if (i > 0 && char.IsUpper(c) && text[i - 1] != ' ')
                {
                    var previousIsLower = char.IsLower(text[i - 1]) || char.IsDigit(text[i - 1]);
                    var nextIsLower = i + 1 < text.Length && char.IsLower(text[i + 1]);

                    // A space goes before a capital that follows a lower-case letter or a digit.
                    // It also goes before a capital that follows another capital when a lower-case
                    // letter comes next, which ends an acronym: "APIKey" gives "API Key", and
                    // "Item2Name" gives "Item2 Name".
                    if (previousIsLower || (char.IsUpper(text[i - 1]) && nextIsLower))
                    {
                        sb.Append(' ');
                    }
                }

                sb.Append(c);
            }

            return sb.ToString();
        }
    }
}
