// Stand-in for TNT (translations): every text is returned untranslated, formatted with its arguments.
using System;
using System.Globalization;

namespace TNT
{
    /// <summary>
    /// Translation entry points. The stand-in has one language, so <c>t</c> returns the text itself,
    /// formatted like string.Format (e.g. "{0:n1}") when arguments are given.
    /// </summary>
    public static class T
    {
        /// <summary>Unqualified <c>t("…")</c> under <c>using static TNT.T</c> and <c>T.t("…", args)</c>.</summary>
        public static string t(string text, params object[] args)
        {
            if (text is null) return null;
            if (args is null || args.Length == 0) return text;
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }

        /// <summary><c>"…".t()</c>.</summary>
        public static string t(this string text) => text;

        /// <summary><c>T.t((FormattableString)$"…")</c> and <c>T.t(t: $"…")</c>: the interpolated text with its values.</summary>
        public static string t(FormattableString t) => t?.ToString(CultureInfo.CurrentCulture);
    }
}

namespace TNT.Internal
{
    /// <summary>Only imported (<c>using static TNT.Internal.TemplateString</c>); the program reads nothing from it.</summary>
    public static class TemplateString
    {
    }
}
