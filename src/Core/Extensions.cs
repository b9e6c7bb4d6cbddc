using System;
using System.Collections.Generic;
using System.Linq;
using Mosaik.Helpers;
using Tesserae;

namespace Mosaik
{
    /// <summary>
    /// Extension methods the program calls on strings, arrays and dates. They live in namespace Mosaik so every file
    /// of the program (all in Mosaik.*) sees them without a using line.
    /// </summary>
    public static class MosaikExtensions
    {
        public static string InsertSpaceBeforeUpperCase(this string text) => StringHelpers.InsertSpaceBeforeUpperCase(text);

        /// <summary>Font Awesome: "fa-user" → "fal fa-user".</summary>
        public static string AppendStyle(this string iconClass) => JS.FontAwesome.AppendStyle(iconClass);

        public static bool IsNullOrWhiteSpace(this string text) => string.IsNullOrWhiteSpace(text);

        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        /// <summary>The text to show, translated by TNT.</summary>
        public static string T(this string text, params object[] args) => TNT.T.t(text, args);

        /// <summary>Once the task ends, shows the success text as a toast, or the error the task failed with.</summary>
        public static Task ToastOutcome(this Task task, string success) =>
            task.ContinueWith(t => t.IsFaulted ? Tesserae.UI.Toast().Error(TNT.T.t("Failed"), t.Exception.GetBaseException().Message) : Tesserae.UI.Toast().Success(success));

        /// <summary>A pivot tab title.</summary>
        public static IComponent PivotTitle(this string title) => Mosaik.UI.PivotTitle(title);

        /// <summary>A copy of the array with <paramref name="item"/> inserted at <paramref name="index"/> (appended when the index is past the end).</summary>
        public static T[] InsertAt<T>(this T[] array, int index, T item)
        {
            var list = new List<T>(array ?? Array.Empty<T>());
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
            return list.ToArray();
        }

        /// <summary>A copy of the array without the first occurrence of <paramref name="item"/>.</summary>
        public static T[] Remove<T>(this T[] array, T item)
        {
            var list = new List<T>(array ?? Array.Empty<T>());
            list.Remove(item);
            return list.ToArray();
        }

        public static IEnumerable<T> ToEnumerable<T>(this Array array) => array is null ? Enumerable.Empty<T>() : array.Cast<T>();

        /// <summary>"3 minutes ago", "in 2 hours".</summary>
        public static string Humanize(this DateTimeOffset moment) => HumanizeSpan(DateTimeOffset.UtcNow - moment.ToUniversalTime());

        public static string Humanize(this DateTime moment) => HumanizeSpan(DateTime.UtcNow - moment.ToUniversalTime());

        private static string HumanizeSpan(TimeSpan span)
        {
            var future = span < TimeSpan.Zero;
            var d = future ? span.Negate() : span;
            string text;

            if (d.TotalSeconds < 60) text = d.TotalSeconds < 2 ? "a moment" : $"{(int)d.TotalSeconds} seconds";
            else if (d.TotalMinutes < 60) text = (int)d.TotalMinutes == 1 ? "a minute" : $"{(int)d.TotalMinutes} minutes";
            else if (d.TotalHours < 24) text = (int)d.TotalHours == 1 ? "an hour" : $"{(int)d.TotalHours} hours";
            else if (d.TotalDays < 30) text = (int)d.TotalDays == 1 ? "a day" : $"{(int)d.TotalDays} days";
            else if (d.TotalDays < 365) text = (int)(d.TotalDays / 30) <= 1 ? "a month" : $"{(int)(d.TotalDays / 30)} months";
            else text = (int)(d.TotalDays / 365) <= 1 ? "a year" : $"{(int)(d.TotalDays / 365)} years";

            return future ? "in " + text : text + " ago";
        }
    }
}
