// Stand-in for PlotlyH5 (the typed Plotly.js wrapper): an option is a key with a value or with nested options.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PlotlyH5
{
    /// <summary>
    /// One Plotly option, as the typed builders (Layout.height(150), Scatter.x(...), Traces.bar(...)) return it:
    /// a key with a plain value (number, text, bool, array) or with nested options (a trace, an axis, the layout).
    /// Callers outside this library (e.g. the program's PlotlyConfig) build their own with the constructors.
    /// </summary>
    public sealed class Opt
    {
        public string Key { get; }

        /// <summary>The plain value, or null for a group.</summary>
        public object Value { get; }

        /// <summary>The nested options of a group (empty for a plain value).</summary>
        public IReadOnlyList<Opt> Children { get; }

        public Opt(string key, object value)
        {
            Key = key;
            Value = value;
            Children = Array.Empty<Opt>();
        }

        public Opt(string key, params Opt[] children)
        {
            Key = key;
            Children = (children ?? Array.Empty<Opt>()).Where(c => c is not null).ToArray();
        }

        /// <summary>The option as plain data: the value, or a dictionary of the children (same keys merge, later wins).</summary>
        public object ToData()
        {
            if (Value is not null) return ToPlain(Value);
            var dict = new Dictionary<string, object>();
            foreach (var child in Children)
            {
                if (child.Key is null)
                {
                    // A keyless child (e.g. Scatter.mode's parts) contributes its own children or value.
                    if (child.ToData() is Dictionary<string, object> inner)
                    {
                        foreach (var kv in inner) dict[kv.Key] = kv.Value;
                    }
                    continue;
                }
                dict[child.Key] = child.ToData();
            }
            return dict;
        }

        /// <summary>The child with that key, if any.</summary>
        public Opt Get(string key) => Children.LastOrDefault(c => c.Key == key);

        public override string ToString() => JsonConvert.SerializeObject(Key is null ? ToData() : new Dictionary<string, object> { [Key] = ToData() });

        private static object ToPlain(object value)
        {
            switch (value)
            {
                case string: return value;
                case Opt o: return o.ToData();
                case IEnumerable e: return e.Cast<object>().Select(ToPlain).ToArray();
                default: return value;
            }
        }

        internal static Opt Of(string key, object value) => new Opt(key, value);

        internal static Opt Group(string key, Opt[] children) => new Opt(key, children);
    }
}
