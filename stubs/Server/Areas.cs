// Part of the server stand-in: the list of areas, their seeds, and helpers shared by areas (settings holders, nodes, ids).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    public static class Areas
    {
        internal static void MapAll(Routes r)
        {
            IndexesArea.Map(r);
            SearchArea.Map(r);
            SchedulingArea.Map(r);
            NlpArea.Map(r);
            GraphArea.Map(r);
            AdminArea.Map(r);
            CodeArea.Map(r);
        }

        internal static void Seed(ServerState s)
        {
            GraphArea.Seed(s);
            SearchArea.Seed(s);
            SchedulingArea.Seed(s);
            AdminArea.Seed(s);
            NlpArea.Seed(s);
        }
    }

    /// <summary>
    /// SettingsHolder documents: on the wire a SettingsHolder is a JSON array of Setting objects
    /// {Name, Type, Value, Default, IsReadOnly, HelpMessage, ValidValues, FeatureFlagName}. An object with a
    /// "Settings" array is read as well.
    /// </summary>
    public static class Holder
    {
        public static JArray New(params (string Name, string Type, string Value)[] settings)
        {
            var a = new JArray();
            foreach (var (n, t, v) in settings) a.Add(Setting(n, t, v));
            return a;
        }

        public static JObject Setting(string name, string type, string value, string defaultValue = null, string help = null, string[] validValues = null) => new JObject
        {
            ["Name"]            = name,
            ["Type"]            = type,
            ["Value"]           = value,
            ["Default"]         = defaultValue ?? value,
            ["IsReadOnly"]      = false,
            ["HelpMessage"]     = help,
            ["ValidValues"]     = validValues == null ? null : new JArray(validValues),
            ["FeatureFlagName"] = null,
        };

        /// <summary>The Setting objects of a holder in either wire form.</summary>
        public static IEnumerable<JObject> Items(JToken holder)
        {
            if (holder is JArray a) return a.OfType<JObject>();
            var inner = holder.Prop("Settings") ?? holder.Prop("Values") ?? holder.Prop("Items");
            if (inner is JArray ia) return ia.OfType<JObject>();
            if (holder is JObject o && o.Properties().All(p => p.Value is JObject)) return o.Properties().Select(p => (JObject)p.Value);
            return Enumerable.Empty<JObject>();
        }

        public static string Get(JToken holder, string name)
        {
            var s = Items(holder).FirstOrDefault(x => string.Equals(x.Str("Name"), name, StringComparison.OrdinalIgnoreCase));
            return s?.Str("Value");
        }

        public static JToken Copy(JToken holder) => holder == null ? new JArray() : holder.DeepClone();
    }

    /// <summary>Nodes and edges of the graph store.</summary>
    public static class Graph
    {
        public static Store Nodes(ServerState s) => s.Store("nodes");
        public static Store Edges(ServerState s) => s.Store("edges");
        public static Store Schemas(ServerState s) => s.Store("schemas");

        public static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "UID", "Type", "Timestamp" };

        public static string Now() => DateTimeOffset.UtcNow.ToString("o");

        /// <summary>The fields of a node (a node is {UID, Type, Timestamp, Fields:{name: value}}).</summary>
        public static JObject Fields(JObject node)
        {
            if (node["Fields"] is JObject f) return f;
            f = new JObject();
            node["Fields"] = f;
            return f;
        }

        public static string Field(JObject node, string name) => node == null || string.IsNullOrEmpty(name) ? null : Fields(node).Str(name);

        public static JObject NewNode(ServerState s, string type, IEnumerable<KeyValuePair<string, JToken>> fields, string uid = null)
        {
            var node = new JObject
            {
                ["UID"]       = uid ?? s.NewUID128(),
                ["Type"]      = type,
                ["Timestamp"] = Now(),
                ["Fields"]    = new JObject(),
            };
            SetFields(node, fields);
            return Nodes(s).Put((string)node["UID"], node);
        }

        public static void SetFields(JObject node, IEnumerable<KeyValuePair<string, JToken>> fields)
        {
            var f = Fields(node);
            foreach (var kv in fields)
            {
                if (!Reserved.Contains(kv.Key)) f[kv.Key] = kv.Value?.DeepClone() ?? JValue.CreateNull();
            }
            node["Timestamp"] = Now();
        }

        public static IEnumerable<JObject> OfType(ServerState s, string type) =>
            Nodes(s).All.Where(n => string.Equals((string)n["Type"], type, StringComparison.OrdinalIgnoreCase));

        /// <summary>The key field of a node type (from its schema), or null.</summary>
        public static string KeyOf(ServerState s, string type)
        {
            var schema = Schemas(s).Get("Node:" + type);
            return schema?.Str("Key");
        }

        public static JObject FindByKey(ServerState s, string type, string key)
        {
            if (key == null) return null;
            var keyField = KeyOf(s, type);
            foreach (var n in OfType(s, type))
            {
                if (keyField != null)
                {
                    if (string.Equals(Field(n, keyField), key, StringComparison.Ordinal)) return n;
                }
                else if (Fields(n).Properties().Any(p => p.Value.Type == JTokenType.String && (string)p.Value == key))
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>The text shown for a node: the named field, else its key, else a name-like field, else the first text field, else its UID.</summary>
        public static string Label(ServerState s, JObject node, string labelField = null)
        {
            if (node == null) return null;
            if (Field(node, labelField) is string l) return l;
            if (Field(node, KeyOf(s, (string)node["Type"])) is string k) return k;
            foreach (var name in new[] { "Name", "Title", "Label", "Email", "Key", "FileName" })
            {
                if (Field(node, name) is string v) return v;
            }
            var first = Fields(node).Properties().FirstOrDefault(p => p.Value.Type == JTokenType.String);
            return first != null ? (string)first.Value : (string)node["UID"];
        }

        /// <summary>All field texts of a node, for the stand-in's substring search.</summary>
        public static IEnumerable<string> Texts(JObject node) =>
            Fields(node).Properties().Select(p => p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None));

        /// <summary>A stored alias seen as a node of the internal type _Alias.</summary>
        public static JObject AliasNode(JObject a) => a == null ? null : new JObject { ["UID"] = a["UID"], ["Type"] = "_Alias", ["Timestamp"] = Now(), ["Fields"] = new JObject { ["Value"] = a["Value"], ["Language"] = a["Language"] } };

        /// <summary>Nodes whose fields contain the text (case-insensitive); an empty text matches every node.</summary>
        public static IEnumerable<JObject> Search(ServerState s, string text, ICollection<string> types = null)
        {
            var all = Nodes(s).All.Where(n => types == null || types.Count == 0 || types.Contains((string)n["Type"]));
            // Aliases are searchable as nodes of the internal type _Alias (asked for by that type only).
            if (types != null && types.Contains("_Alias"))
            {
                all = all.Concat(s.Store("aliases").All.Select(AliasNode));
            }
            if (text != null && text.Trim().StartsWith("type:", StringComparison.OrdinalIgnoreCase))
            {
                var t = text.Trim().Substring(5).Trim();
                return all.Where(n => string.Equals((string)n["Type"], t, StringComparison.OrdinalIgnoreCase));
            }
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "*") return all;
            var words = text.Trim().Trim('"').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return all.Where(n =>
            {
                var texts = Texts(n).ToList();
                return words.All(w => texts.Any(t => t != null && t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
            });
        }

        /// <summary>The query text of a SearchRequest (whatever its property is called), or null.</summary>
        public static string QueryText(JToken req)
        {
            if (req == null) return null;
            if (req.Type == JTokenType.String) return (string)req;
            foreach (var name in new[] { "Query", "SearchQuery", "Text", "Term", "Q", "SearchText" })
            {
                var v = req.Prop(name);
                if (v != null && v.Type == JTokenType.String) return (string)v;
                if (v is JObject o && o.Str("Value") is string inner) return inner;
            }
            return null;
        }

        /// <summary>The node types a SearchRequest restricts to, if any.</summary>
        public static HashSet<string> QueryTypes(JToken req)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[] { "OnlyTypes", "BeforeTypesFacet", "NodeTypes", "Types", "TypesFacet", "NodeType" })
            {
                var v = req.Prop(name);
                if (v == null || v.Type == JTokenType.Null) continue;
                if (v.Type == JTokenType.String)
                {
                    set.Add((string)v);
                }
                else if (v is JArray a)
                {
                    foreach (var x in a) set.Add(x.Type == JTokenType.String ? (string)x : x.ToString(Formatting.None));
                }
                else if (v.Prop("Values") is JArray va)
                {
                    foreach (var x in va) set.Add(x.ToString());
                }
            }
            return set;
        }

        /// <summary>A stable pseudo-random number in [0,1) from a text (used for stand-in coordinates and scores).</summary>
        public static double Hash01(string text, int salt = 0)
        {
            unchecked
            {
                uint h = 2166136261u ^ (uint)salt;
                foreach (var ch in text ?? "") h = (h ^ ch) * 16777619u;
                h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
                return (h % 1000000) / 1000000.0;
            }
        }
    }

    /// <summary>A tiny MessagePack writer (arrays, strings, floats, ints, nil) for the binary answers.</summary>
    public static class MsgPack
    {
        public static byte[] Write(object value)
        {
            var bytes = new List<byte>();
            Write(bytes, value);
            return bytes.ToArray();
        }

        private static void Write(List<byte> b, object v)
        {
            switch (v)
            {
                case null: b.Add(0xc0); break;
                case bool x: b.Add(x ? (byte)0xc3 : (byte)0xc2); break;
                case string s:
                {
                    var d = Encoding.UTF8.GetBytes(s);
                    if (d.Length < 32) b.Add((byte)(0xa0 | d.Length));
                    else if (d.Length < 256) { b.Add(0xd9); b.Add((byte)d.Length); }
                    else { b.Add(0xda); b.Add((byte)(d.Length >> 8)); b.Add((byte)d.Length); }
                    b.AddRange(d);
                    break;
                }
                case float f:
                {
                    var d = BitConverter.GetBytes(f);
                    if (BitConverter.IsLittleEndian) Array.Reverse(d);
                    b.Add(0xca); b.AddRange(d);
                    break;
                }
                case double dd:
                {
                    var d = BitConverter.GetBytes(dd);
                    if (BitConverter.IsLittleEndian) Array.Reverse(d);
                    b.Add(0xcb); b.AddRange(d);
                    break;
                }
                case int i:
                {
                    // Only non-negative ints below 128 get the one-byte positive fixint; every
                    // other int, even a small negative such as -1, is written as the five-byte
                    // int32 form (0xd2 and four big-endian bytes). MessagePack also has one-byte
                    // negative fixints and int8, int16 and unsigned forms, which a full writer
                    // picks to keep the encoding short; both forms decode to the same number.
                    if (i >= 0 && i < 128) b.Add((byte)i);
                    else
                    {
                        b.Add(0xd2); b.Add((byte)(i >> 24)); b.Add((byte)(i >> 16)); b.Add((byte)(i >> 8)); b.Add((byte)i);
                    }
                    break;
                }
                case System.Collections.IList list:
                {
                    var n = list.Count;
                    if (n < 16) b.Add((byte)(0x90 | n));
                    else if (n < 65536) { b.Add(0xdc); b.Add((byte)(n >> 8)); b.Add((byte)n); }
                    else { b.Add(0xdd); b.Add((byte)(n >> 24)); b.Add((byte)(n >> 16)); b.Add((byte)(n >> 8)); b.Add((byte)n); }
                    foreach (var x in list) Write(b, x);
                    break;
                }
                // Any value not matched above, such as a long, a byte or a dictionary, is written
                // as a MessagePack string holding its ToString text. The format itself has 64-bit
                // integer and map types, which a full MessagePack writer would use for these
                // values.
                default: Write(b, v.ToString()); break;
            }
        }
    }
}
