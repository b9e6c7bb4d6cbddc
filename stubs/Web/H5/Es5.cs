// Stand-in for H5.Core.es5: the JavaScript JSON object, handed on to Newtonsoft.Json.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace H5.Core
{
    public static partial class es5
    {
        public static class JSON
        {
            public delegate object stringifyFn(string key, object value);

            /// <summary>
            /// Ignoring reference loops drops a looping reference here, whereas JavaScript's
            /// JSON.stringify throws a TypeError on a cyclic value.
            /// </summary>
            private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter() },
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            /// <summary>
            /// Objects come back as JObject, arrays of strings as string[], other arrays as JArray, and plain values as
            /// string, double, bool or null. `.As&lt;T&gt;()` turns the result into T.
            /// </summary>
            public static object parse(string text)
            {
                if (text == null) return null;
                var token = JToken.Parse(text);
                return Unwrap(token);
            }

            internal static object Unwrap(JToken token)
            {
                switch (token.Type)
                {
                    case JTokenType.Null:
                    case JTokenType.Undefined:
                        return null;
                    case JTokenType.String:
                        return (string)token;
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return (double)token;
                    case JTokenType.Boolean:
                        return (bool)token;
                    case JTokenType.Array:
                        var arr = (JArray)token;
                        if (arr.Count > 0 && arr.All(t => t.Type == JTokenType.String)) return arr.Select(t => (string)t).ToArray();
                        if (arr.Count == 0) return new string[0];
                        return arr;
                    default:
                        return token;
                }
            }

            public static string stringify(object value)
            {
                if (value is JToken t) return t.ToString(Formatting.None);
                return JsonConvert.SerializeObject(value, Formatting.None, Settings);
            }

            public static string stringify(object value, stringifyFn replacer, int space = 0)
            {
                var token = value as JToken ?? (value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(Settings)));
                if (replacer != null) token = Replace("", token, replacer);
                if (token == null) return null;
                // No cap is put on the indent here, whereas JavaScript's JSON.stringify uses at
                // most 10 spaces.
                if (space <= 0) return token.ToString(Formatting.None);
                using (var sw = new System.IO.StringWriter())
                using (var w = new JsonTextWriter(sw) { Formatting = Formatting.Indented, Indentation = space, IndentChar = ' ' })
                {
                    token.WriteTo(w);
                    w.Flush();
                    return sw.ToString();
                }
            }

            public static string stringify(object value, stringifyFn replacer, string space)
            {
                // A string space is used only for its length and always indents with spaces, so
                // "\t" gives one space, whereas JavaScript indents with the string itself.
                return stringify(value, replacer, string.IsNullOrEmpty(space) ? 0 : space.Length);
            }

            private static JToken Replace(string key, JToken token, stringifyFn replacer)
            {
                var asObject = token is JContainer ? (object)token : Unwrap(token);
                var result = replacer(key, asObject);
                if (!ReferenceEquals(result, asObject) && !Equals(result, asObject))
                {
                    return result == null ? JValue.CreateNull() : result as JToken ?? JToken.FromObject(result, JsonSerializer.Create(Settings));
                }
                if (token is JObject o)
                {
                    var copy = new JObject();
                    foreach (var p in o.Properties())
                    {
                        var v = Replace(p.Name, p.Value, replacer);
                        if (v != null) copy[p.Name] = v;
                    }
                    return copy;
                }
                if (token is JArray a)
                {
                    var copy = new JArray();
                    for (int i = 0; i < a.Count; i++) copy.Add(Replace(i.ToString(), a[i], replacer) ?? JValue.CreateNull());
                    return copy;
                }
                return token;
            }
        }
    }
}
