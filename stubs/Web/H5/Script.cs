// Stand-in for the H5 compiler's runtime surface: Script, the compiler attributes and the As<T> cast.
using System;
using System.Linq;
using System.Text;

namespace H5
{
    /// <summary>Inline JavaScript. Nothing is evaluated here: Write returns default and the callers' own fallbacks carry on.</summary>
    public static class Script
    {
        /// <summary>
        /// Nothing runs here, unlike H5, which emits the text as inline JavaScript.
        /// </summary>
        public static void Write(string js, params object[] args) { }

        public static T Write<T>(string js, params object[] args) => default;

        /// <summary>Same result as the browser's encodeURIComponent.</summary>
        public static string EncodeURIComponent(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                var c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "-_.!~*'()".IndexOf(c) >= 0)
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(((int)b).ToString("X2"));
                }
            }
            return sb.ToString();
        }

        public static string EncodeURIComponent(object o) => EncodeURIComponent(o?.ToString());

        /// <summary>
        /// Null gives null here, whereas the browser's decodeURIComponent turns null into the text
        /// "null".
        /// </summary>
        public static string DecodeURIComponent(string s) => s == null ? null : Uri.UnescapeDataString(s);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReadyAttribute : Attribute { }

    public enum ObjectCreateMode
    {
        Plain,
        Constructor
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class ObjectLiteralAttribute : Attribute
    {
        public ObjectLiteralAttribute() { }
        public ObjectLiteralAttribute(ObjectCreateMode mode) { Mode = mode; }
        public ObjectCreateMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NameAttribute : Attribute
    {
        public NameAttribute(string value) { Value = value; }
        public string Value { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class TemplateAttribute : Attribute
    {
        public TemplateAttribute(string format) { Format = format; }
        public string Format { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExternalAttribute : Attribute { }

    public static class H5Ext
    {
        /// <summary>A JavaScript cast: a parsed JSON value becomes the asked type; anything else is cast.</summary>
        public static T As<T>(this object o)
        {
            if (o == null) return default;
            if (o is T t) return t;
            if (o is Newtonsoft.Json.Linq.JToken j) return j.ToObject<T>();
            if (o is string || o.GetType().IsArray || o is System.Collections.IDictionary)
            {
                try
                {
                    return Newtonsoft.Json.Linq.JToken.FromObject(o).ToObject<T>();
                }
                catch
                {
                }
            }
            // Unlike H5's As<T>, which only retypes, this converts JSON-like values and otherwise
            // casts, throwing InvalidCastException on a mismatch.
            return (T)o;
        }
    }
}

namespace H5.Core.Json
{
    /// <summary>Only there so that `using H5.Core.Json;` binds.</summary>
    public static class NamespaceMarker { }
}
