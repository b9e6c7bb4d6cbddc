using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tesserae;
using UID;

namespace Mosaik.Schema
{
    /// <summary>
    /// A node or an edge as the server sends it: UID, Type and Timestamp, plus its fields flat beside them
    /// ({"UID":"…","Type":"Person","Timestamp":"…","Name":"Ada"}).
    /// </summary>
    public class NodeOrEdge
    {
        public UID128 UID { get; set; }

        public string Type { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        /// <summary>The node's fields by name.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();

        /// <summary>A field as text; UID, Type and Timestamp are fields too. Missing fields give null.</summary>
        public string GetString(string field)
        {
            switch (field)
            {
                case "UID": return UID;
                case "Type": return Type;
                case "Timestamp": return Timestamp.ToString("o");
            }
            if (Fields is null || !Fields.TryGetValue(field, out var token) || token is null || token.Type == JTokenType.Null) return null;
            switch (token.Type)
            {
                case JTokenType.String: return token.Value<string>();
                case JTokenType.Date: return token.Value<DateTime>().ToString("o", CultureInfo.InvariantCulture);
                case JTokenType.Object:
                case JTokenType.Array: return token.ToString(Formatting.None);
                default: return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            }
        }

        public UID128 GetUID128(string field)
        {
            var text = GetString(field);
            return string.IsNullOrWhiteSpace(text) ? null : new UID128(text);
        }

        /// <summary>A field converted to T (through JSON); missing fields give default(T).</summary>
        public T UnsafeGetAs<T>(string field)
        {
            switch (field)
            {
                case "UID": return (T)(object)UID;
                case "Type": return (T)(object)Type;
                case "Timestamp": return (T)(object)Timestamp;
            }
            if (Fields is null || !Fields.TryGetValue(field, out var token) || token is null) return default;
            return token.ToObject<T>();
        }

        public bool HasField(string field) => Fields is not null && Fields.ContainsKey(field);

        public void Set(string field, object value) => Fields[field] = value is null ? JValue.CreateNull() : JToken.FromObject(value);

        /// <summary><c>node["Name"]</c>: the field as text.</summary>
        public string this[string field]
        {
            get => GetString(field);
            set => Set(field, value);
        }
    }

    public class Node : NodeOrEdge
    {
    }

    /// <summary>A user group node (Settings: notify a group).</summary>
    public class GroupNode : Node
    {
    }

    /// <summary>Search or query results.</summary>
    public class Results
    {
        public Node[] Nodes { get; set; } = Array.Empty<Node>();

        public int Count { get; set; }
    }

    /// <summary>A node emitted by a graph query run from the shell: U = UID, T = type.</summary>
    public class EmittedNode
    {
        public string U { get; set; }

        public string T { get; set; }
    }

    /// <summary>What a shell query emits: nodes per key (R) and counts per key (C).</summary>
    public class QueryResults
    {
        public Dictionary<string, EmittedNode[]> R { get; set; } = new Dictionary<string, EmittedNode[]>();

        public Dictionary<string, long> C { get; set; } = new Dictionary<string, long>();
    }

    /// <summary>One alias of a node; Language is a language code ("en", "da"...).</summary>
    public class Alias
    {
        public UID128 UID { get; set; }

        public string Value { get; set; }

        public string Language { get; set; }
    }

    public class AliasesList
    {
        public Alias[] Aliases { get; set; } = Array.Empty<Alias>();
    }

    public class AddAliasesRequest
    {
        public string NodeType { get; set; }

        public AliasesForKey[] Aliases { get; set; } = Array.Empty<AliasesForKey>();

        public bool IgnoreCase { get; set; }

        public bool IgnoreInvalid { get; set; }

        public Language Language { get; set; }

        public bool DeletePreviousAliases { get; set; }

        public class AliasesForKey
        {
            public string Key { get; set; }

            public ReadOnlyArray<string> Aliases { get; set; }
        }
    }

    public class GetAliasesForNodeTypeRequest
    {
        public string NodeType { get; set; }

        public bool IncludeAliasesAsWellAsKeys { get; set; }

        public Language LanguageForAliases { get; set; }
    }

    /// <summary>Edges to add between nodes found by key; ReturnEdgeType may be null for one-way edges.</summary>
    public class AddEdgesRequest
    {
        public string FromNodeType { get; set; }

        public string OutwardEdgeType { get; set; }

        public string ToNodeType { get; set; }

        public string ReturnEdgeType { get; set; }

        public Connection[] Connections { get; set; } = Array.Empty<Connection>();

        public class Connection
        {
            public string FromKey { get; set; }

            public string ToKey { get; set; }
        }
    }

    public class AddEdgesResponse
    {
        public int NumberOfConnectionsSuccessfullyProcessed { get; set; }

        public string[] Errors { get; set; } = Array.Empty<string>();
    }

    public class MergeNodesRequest
    {
        public UID128 ToKeep { get; set; }

        public UID128[] ToMergeAndDelete { get; set; } = Array.Empty<UID128>();

        public string[] LabelFields { get; set; } = Array.Empty<string>();
    }

    /// <summary>The UIDs of imported nodes and the errors of the rows that failed.</summary>
    public class ImportResponse
    {
        public UID128[] UIDs { get; set; } = Array.Empty<UID128>();

        public string[] Errors { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// How many edges of each type go from a set of nodes to each neighbour node type:
    /// Counts[edgeType][neighbourNodeType] = count.
    /// </summary>
    public class NodeNeighborsSummary
    {
        public Dictionary<string, Dictionary<string, int>> Counts { get; set; } = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>Adds another summary's counts into this one.</summary>
        public void Add(NodeNeighborsSummary other)
        {
            if (other?.Counts is null) return;
            Counts ??= new Dictionary<string, Dictionary<string, int>>();
            foreach (var (edgeType, perNodeType) in other.Counts)
            {
                if (!Counts.TryGetValue(edgeType, out var mine))
                {
                    mine = new Dictionary<string, int>();
                    Counts[edgeType] = mine;
                }
                foreach (var (nodeType, count) in perNodeType)
                {
                    mine[nodeType] = mine.GetValueOrDefault(nodeType, 0) + count;
                }
            }
        }

        /// <summary>The counts by neighbour node type first: result[neighbourNodeType][edgeType] = count.</summary>
        public Dictionary<string, Dictionary<string, int>> Transpose()
        {
            var result = new Dictionary<string, Dictionary<string, int>>();
            foreach (var (edgeType, perNodeType) in Counts ?? new Dictionary<string, Dictionary<string, int>>())
            {
                foreach (var (nodeType, count) in perNodeType)
                {
                    if (!result.TryGetValue(nodeType, out var edges))
                    {
                        edges = new Dictionary<string, int>();
                        result[nodeType] = edges;
                    }
                    edges[edgeType] = edges.GetValueOrDefault(edgeType, 0) + count;
                }
            }
            return result;
        }
    }
}

namespace Mosaik.Schema.DataImport
{
    /// <summary>Nodes to import: one dictionary (field → value) per node; the key field is the schema's Key.</summary>
    public class NodesData
    {
        public string NodeType { get; set; }

        public Dictionary<string, string>[] Nodes { get; set; } = Array.Empty<Dictionary<string, string>>();

        public bool IgnoreInvalid { get; set; }
    }
}
