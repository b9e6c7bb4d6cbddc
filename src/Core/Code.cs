/*
 * Computes the edit distance between two strings with the usual dynamic programming. It keeps only
 * two rows of length b.Length + 1, swapping them after each character of a.
 */
using System;

namespace Mosaik.FrontEnd.Helpers
{
    /// <summary>Text algorithms.</summary>
    public static class Code
    {
        public static class LevenshteinDistance
        {
            /// <summary>The number of single-character edits that turn <paramref name="a"/> into <paramref name="b"/>.</summary>
            public static int Between(string a, string b)
            {
                // Null counts as empty, so Between(null, "abc") is 3.
                a ??= "";
                b ??= "";

                var previous = new int[b.Length + 1];
                var current = new int[b.Length + 1];

                for (int j = 0; j <= b.Length; j++)
                {
                    // Row zero holds the cost of building each prefix of b from nothing: j
                    // insertions.
                    previous[j] = j;
                }

                for (int i = 1; i <= a.Length; i++)
                {
                    current[0] = i;

                    for (int j = 1; j <= b.Length; j++)
                    {
                        var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                        // The cell takes the cheapest of insertion (left + 1), deletion (up + 1)
                        // and substitution or match (diagonal + cost). For example, "cat" to "cut"
                        // gives 1.
                        current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    }

                    (previous, current) = (current, previous);
                }

                // After the final swap, previous holds the last row. If a is empty, this is still
                // row zero, so the result is b.Length.
                return previous[b.Length];
            }
        }
    }
}
