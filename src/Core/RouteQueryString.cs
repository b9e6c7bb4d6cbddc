using System;
using System.Collections.Generic;
using static H5.Core.dom;

namespace Mosaik
{
    /// <summary>The query string of the current hash (<c>#/admin/search?show=x</c>).</summary>
    public static class RouteQueryString
    {
        /// <summary>The query of the address the page on screen was opened with; Router.Push and Replace leave it.</summary>
        internal static Dictionary<string, string> OpenedWith = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The value of the key in the current hash's query string; else the value the page was opened with, handed out
        /// once (a page that replaced its address still sees it, a tab shown again does not); else null.
        /// </summary>
        public static string TryToGet(string key)
        {
            var hash = window.location.hash ?? "";
            var queryStart = hash.IndexOf('?');

            if (queryStart >= 0 && Parse(hash.Substring(queryStart + 1)).TryGetValue(key, out var value))
            {
                return value;
            }

            return OpenedWith.Remove(key, out var opened) ? opened : null;
        }

        internal static Dictionary<string, string> Parse(string query)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);

            if (string.IsNullOrEmpty(query))
            {
                return values;
            }

            foreach (var pair in query.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }

                var eq = pair.IndexOf('=');
                var name = eq >= 0 ? pair.Substring(0, eq) : pair;
                var value = eq >= 0 ? pair.Substring(eq + 1) : "";
                values[Decode(name)] = Decode(value);
            }

            return values;
        }

        private static string Decode(string s)
        {
            try
            {
                return Uri.UnescapeDataString(s.Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                return s;
            }
        }
    }
}
