// Part of the server stand-in: indexes, search settings, search, embeddings and classifier scores.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    internal static class IndexesArea
    {
        internal static Store Indexes(ServerState s) => s.Store("indexes");
        internal static Store IndexSettings(ServerState s) => s.Store("index-settings");
        internal static Store IndexStatus(ServerState s) => s.Store("index-status");

        private static readonly HashSet<string> FieldBased = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FullText", "MiniLMSearch", "ValueOrdered", "NoFacet", "Keyword", "Text", "Number", "Decimal", "DateTime", "Boolean",
            "Range", "Severity", "Hierarchy", "LabelList", "EntityValue", "SentenceEmbeddings", "BERTEmbeddings", "FastText",
            "Word2Vec", "Word2Sense", "ImageEmbeddings", "AudioEmbeddings", "ExternalEmbeddings", "Embedding", "Embeddings",
            "LabelClassification", "AbbreviationModel", "TransformerLink", "Context",
        };

        internal static JArray DefaultSettings(string type)
        {
            var h = Holder.New(("NodeType", "string", ""));
            if (FieldBased.Contains(type)) h.Add(Holder.Setting("FieldName", "string", ""));
            switch (type)
            {
                case "ValueOrdered":
                case "NoFacet":
                    h.Add(Holder.Setting("ProducesFacets", "bool", "True"));
                    break;
                case "FullText":
                    h.Add(Holder.Setting("SearchBoostFactor", "float", "1"));
                    h.Add(Holder.Setting("Searchable", "bool", "True"));
                    break;
                case "MiniLMSearch":
                    h.Add(Holder.Setting("EnableAISearch", "bool", "True"));
                    h.Add(Holder.Setting("RerankResultCutoff", "float", "0.5"));
                    h.Add(Holder.Setting("InjectResultCutoff", "float", "0.3"));
                    break;
                case "CSharp":
                case "CustomCode":
                case "Code":
                    h.Add(Holder.Setting("Code", "string", "// index code\nreturn node;"));
                    break;
                case "LabelClassification":
                    h.Add(Holder.Setting("LabelNodeType", "string", ""));
                    break;
                case "IncrementalGraphEmbedding":
                case "GraphEmbeddings":
                case "NodeSimilarity":
                    h.Add(Holder.Setting("EdgesToFollow", "string[]", ""));
                    h.Add(Holder.Setting("Dimensions", "int", "64"));
                    break;
            }
            return h;
        }

        internal static JObject Info(ServerState s, string uid) => Indexes(s).Get(uid) ?? throw new ApiError("Unknown index " + uid, 404);

        private static JObject NewStatus(string uid) => new JObject
        {
            ["IndexUID"]          = uid,
            ["QueueSize"]         = 0,
            ["CurrentlyIndexing"] = 0,
            ["IndexingSince"]     = 0,
            ["Running"]           = true,
            ["Values"]            = new JObject(),
        };

        internal static JObject Status(ServerState s, string uid)
        {
            var st = IndexStatus(s).Get(uid);
            if (st == null) st = IndexStatus(s).Put(uid, NewStatus(uid));
            return st;
        }

        internal static string CreateIndex(ServerState s, string type, string nodeType, JToken settings)
        {
            var uid = s.NewUID64();
            settings = Holder.Copy(settings);
            nodeType = string.IsNullOrEmpty(nodeType) ? Holder.Get(settings, "NodeType") : nodeType;
            // the index's own settings name the node type it was created on
            var ntSetting = Holder.Items(settings).FirstOrDefault(x => string.Equals(x.Str("Name"), "NodeType", StringComparison.OrdinalIgnoreCase));
            if (ntSetting != null && string.IsNullOrEmpty(ntSetting.Str("Value")) && !string.IsNullOrEmpty(nodeType)) ntSetting["Value"] = nodeType;
            var info = new JObject
            {
                ["IndexUID"]          = uid,
                ["Type"]              = type,
                ["NodeType"]          = nodeType,
                ["FieldName"]         = Holder.Get(settings, "FieldName"),
                ["SecondaryNodeType"] = Holder.Get(settings, "SecondaryNodeType") ?? Holder.Get(settings, "LabelNodeType"),
                ["Code"]              = Holder.Get(settings, "Code"),
                ["Language"]          = Holder.Get(settings, "Language") ?? "Any",
            };
            Indexes(s).Put(uid, info);
            IndexSettings(s).Put(uid, new JObject { ["Settings"] = settings });
            Status(s, uid);
            s.AddLog(2, "Created index " + type + " on " + nodeType + " (" + uid + ")");
            return uid;
        }

        private static JObject IndexesStatus(ServerState s, string type)
        {
            var idx = new JObject();
            var st = new JObject();
            foreach (var i in Indexes(s).All.Where(i => type == null || string.Equals((string)i["Type"], type, StringComparison.OrdinalIgnoreCase)))
            {
                var uid = (string)i["IndexUID"];
                idx[uid] = i;
                st[uid] = Status(s, uid);
            }
            return new JObject
            {
                ["Indexes"] = idx,
                ["Status"]  = st,
                ["Pauses"]  = s.Doc("index-pauses", () => new JObject()),
            };
        }

        internal static void Map(Routes r)
        {
            r.Api("Indexes.OfType", "GET", "indexes/of-type/{type}", c =>
            {
                var type = c.Need("type", "indexType");
                return Indexes(c.State).All.Where(i => string.Equals((string)i["Type"], type, StringComparison.OrdinalIgnoreCase)).ToList();
            });
            r.Api("Indexes.DefaultSettingsForType", "GET", "indexes/default-settings/{type}", c => DefaultSettings(c.Need("type", "indexType")));
            r.Api("Indexes.CreateIndex", "POST", "indexes/create/{type}", c =>
            {
                var settings = c.Dto("settings");
                return CreateIndex(c.State, c.Need("type", "indexType"), c.Arg("nodeType"), settings);
            });
            r.Api("Indexes.GetSettings", "GET", "indexes/settings/{indexUID}", c =>
            {
                var uid = c.Need("indexUID", "uid");
                Info(c.State, uid);
                return IndexSettings(c.State).Get(uid)?["Settings"] ?? new JArray();
            });
            r.Api("Indexes.SetSettings", "POST", "indexes/settings/{indexUID}", c =>
            {
                var uid = c.Need("indexUID", "uid");
                var info = Info(c.State, uid);
                var settings = Holder.Copy(c.Dto("settings"));
                IndexSettings(c.State).Put(uid, new JObject { ["Settings"] = settings });
                if (Holder.Get(settings, "FieldName") is string f) info["FieldName"] = f;
                if (Holder.Get(settings, "NodeType") is string nt && nt.Length > 0) info["NodeType"] = nt;
                if (Holder.Get(settings, "Code") is string code) info["Code"] = code;
                return null;
            });
            r.Api("Indexes.DeleteIndex", "DELETE", "indexes/{indexUID}", c =>
            {
                var uid = c.Need("indexUID", "uid");
                Info(c.State, uid);
                Indexes(c.State).Remove(uid);
                IndexSettings(c.State).Remove(uid);
                IndexStatus(c.State).Remove(uid);
                return null;
            });
            r.Api("Indexes.ClearIndex", "POST", "indexes/clear/{indexUID}", c => Touch(c, "cleared"));
            r.Api("Indexes.TrimIndex", "POST", "indexes/trim/{indexUID}", c => Touch(c, "trimmed"));
            r.Api("Indexes.RecreateIndex", "POST", "indexes/recreate/{indexUID}", c => Touch(c, "recreated"));
            r.Api("Indexes.TrainIndex", "POST", "indexes/train/{indexUID}", c =>
            {
                var uid = c.Need("indexUID", "uid");
                var info = Info(c.State, uid);
                var n = Math.Max(1, Graph.OfType(c.State, (string)info["NodeType"]).Count());
                var history = new JArray();
                for (int epoch = 1; epoch <= 5; epoch++)
                {
                    history.Add(new JObject { ["Epoch"] = epoch, ["Loss"] = Math.Round(1.0 / (epoch + n / 10.0), 4) });
                }
                var st = Status(c.State, uid);
                ((JObject)st["Values"])["Status"] = "Trained";
                ((JObject)st["Values"])["TrainedOn"] = n.ToString();
                c.State.AddLog(2, "Trained index " + uid + " on " + n + " nodes");
                var messages = new[] { "Preparing data: " + n + " nodes of " + info["NodeType"], "Training 5 epochs", "Trained" };
                c.Http.Response.Headers["X-Status"] = string.Join("|", messages.Select(Uri.EscapeDataString));
                return new JObject
                {
                    ["Messages"] = new JArray(messages),
                    ["History"]  = new JArray(new JObject { ["History"] = history }),
                };
            });
            r.Api("Indexes.GetStatusAsync", "GET", "indexes/status", c =>
            {
                var uid = c.Arg("indexUID", "uid");
                if (uid != null) return Status(c.State, uid);
                return IndexesStatus(c.State, c.Arg("type", "indexType"));
            });
            r.Get("indexes/status/of-type/{type}", c => IndexesStatus(c.State, c.Arg("type")));
            r.Get("indexes/status/{indexUID}", c => { Info(c.State, c.Arg("indexUID")); return Status(c.State, c.Arg("indexUID")); });
            r.Api("Indexes.PauseIndexing", "POST", "indexes/pause", c =>
            {
                var p = c.State.Doc("index-pauses", () => new JObject());
                ((JObject)p)[c.State.User.UserName] = 3600.0;
                return null;
            });
            r.Api("Indexes.ResumeIndexing", "POST", "indexes/resume", c =>
            {
                c.State.SetDoc("index-pauses", new JObject());
                return null;
            });
            r.Api("Indexes.AvailableSimilarityIndicesFor", "GET", "indexes/similarity/{nodeType}", c =>
            {
                var nt = c.Need("nodeType");
                return Indexes(c.State).All
                    .Where(i => (string)i["Type"] == "IncrementalGraphEmbedding" && string.Equals((string)i["NodeType"], nt, StringComparison.OrdinalIgnoreCase))
                    .Select(i => new JObject { ["UID"] = i["IndexUID"], ["Description"] = "Graph embeddings of " + i["NodeType"] + (i.Str("FieldName") is string f ? " (" + f + ")" : "") })
                    .ToList();
            });

            // downloads of the index definitions (YAML)
            r.Get("index/download-indexes/{token}", c =>
            {
                AdminArea.CheckToken(c);
                var sb = new System.Text.StringBuilder("indexes:\n");
                foreach (var i in Indexes(c.State).All)
                {
                    sb.Append("  - uid: ").Append(i["IndexUID"]).Append('\n')
                      .Append("    type: ").Append(i["Type"]).Append('\n')
                      .Append("    nodeType: ").Append(i["NodeType"]).Append('\n');
                    if (i.Str("FieldName") is string f) sb.Append("    fieldName: ").Append(f).Append('\n');
                }
                return new FileAnswer("indexes.yaml", "application/x-yaml", sb.ToString());
            });

            // classifier scores (the stand-in computes them from the index's own labels)
            r.Get("index/train/{indexUID}/info", c =>
            {
                var uid = c.Need("indexUID");
                var info = Info(c.State, uid);
                var labelType = IndexSettings(c.State).Get(uid)?["Settings"] is JToken st ? Holder.Get(st, "LabelNodeType") : null;
                var labels = Graph.OfType(c.State, string.IsNullOrEmpty(labelType) ? (string)info["NodeType"] : labelType).Take(4).Select(n => (string)n["UID"]).ToList();
                while (labels.Count < 2) labels.Add(c.State.NewUID128());
                return Scores(labels, uid);
            });
            r.Get("training/classifier/test/output/{trainingUID}/{testUID}/results", c =>
            {
                var training = c.Need("trainingUID");
                var model = NlpArea.Models(c.State).Get(training);
                var labels = new List<string>();
                if (model?.Str("EntityType") is string et) labels.Add(et);
                labels.Add("Other");
                if (labels.Count < 2) labels.Add("None");
                return Scores(labels, training + "/" + c.Arg("testUID"));
            });
        }

        private static object Touch(Call c, string what)
        {
            var uid = c.Need("indexUID", "uid");
            var info = Info(c.State, uid);
            var st = Status(c.State, uid);
            st["QueueSize"] = 0;
            ((JObject)st["Values"])["Last"] = what + " at " + Graph.Now();
            c.State.AddLog(2, "Index " + info["Type"] + " " + uid + " " + what);
            return null;
        }

        /// <summary>Train/Test scores for the labels given: stable pseudo-random values derived from the labels.</summary>
        internal static JObject Scores(IList<string> labels, string salt)
        {
            JObject Model(int part)
            {
                var overlap = new JArray();
                for (int i = 0; i < labels.Count; i++)
                {
                    var row = new JArray();
                    for (int j = 0; j < labels.Count; j++)
                    {
                        row.Add(Math.Round(i == j ? 0.7 + 0.3 * Graph.Hash01(labels[i] + salt, part) : 0.2 * Graph.Hash01(labels[i] + labels[j] + salt, part), 3));
                    }
                    overlap.Add(row);
                }
                var cutoffs = new JArray(0.1, 0.3, 0.5, 0.7, 0.9);
                JObject F1(string l) => new JObject
                {
                    ["Cutoffs"] = cutoffs.DeepClone(),
                    ["F1s"]     = new JArray(Enumerable.Range(0, 5).Select(k => (object)Math.Round(0.5 + 0.4 * Graph.Hash01(l + salt + k, part), 3))),
                    ["Text"]    = new JArray(Enumerable.Range(0, 5).Select(k => (object)("F1 of " + l + " at cutoff " + (0.1 + 0.2 * k).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)))),
                };
                JObject PR(string l) => new JObject
                {
                    ["Recalls"]    = new JArray(Enumerable.Range(0, 5).Select(k => (object)Math.Round(1 - k * 0.2, 2))),
                    ["Precisions"] = new JArray(Enumerable.Range(0, 5).Select(k => (object)Math.Round(0.5 + 0.1 * k * Graph.Hash01(l + salt, part), 3))),
                    ["Text"]       = new JArray(Enumerable.Range(0, 5).Select(k => (object)("Precision/recall of " + l + " at point " + (k + 1)))),
                };
                var f1Per = new JObject();
                var prPer = new JObject();
                foreach (var l in labels)
                {
                    f1Per[l] = F1(l);
                    prPer[l] = PR(l);
                }
                return new JObject
                {
                    ["LabelsOverlap"] = new JObject { ["Labels"] = new JArray(labels), ["Values"] = overlap },
                    ["MacroF1"]       = F1("all labels"),
                    ["F1perLabel"]    = f1Per,
                    ["MacroPR"]       = PR("all labels"),
                    ["PRperLabel"]    = prPer,
                };
            }
            return new JObject { ["Train"] = Model(1), ["Test"] = Model(2) };
        }
    }

    internal static class SearchArea
    {
        internal static JObject Facets(ServerState s) => s.Doc<JObject>("facet-settings", () => new JObject
        {
            ["DefaultIgnoreTypes"]    = new JArray(),
            ["DefaultRelatedFacets"]  = new JArray(),
            ["SaveViewsOf"]           = new JArray(),
            ["ExcludedFromTimestamp"] = new JArray(),
        });

        internal static void Seed(ServerState s)
        {
            s.SetDoc("search-parameters", new JArray
            {
                Holder.Setting("SimilarityToleranceLow", "float", "0.8", "0.8", "Lower bound of the similarity tolerance"),
                Holder.Setting("SimilarityToleranceHigh", "float", "0.9", "0.9", "Upper bound of the similarity tolerance"),
                Holder.Setting("MaximumNumberOfResults", "int", "1000", "1000"),
            });
        }

        private static IEnumerable<string> FacetArrayNames => new[] { "DefaultIgnoreTypes", "DefaultRelatedFacets", "SaveViewsOf", "ExcludedFromTimestamp" };

        internal static void Map(Routes r)
        {
            r.Api("Search.GetOnlyFacetSettings", "GET", "search/facet-settings", c => Facets(c.State));
            r.Api("Search.SetFacetSettings", "POST", "search/facet-settings", c =>
            {
                var body = c.Dto("settings", "facetSettings") as JObject ?? throw new ApiError("Expected FacetSettings");
                var copy = (JObject)body.DeepClone();
                foreach (var n in FacetArrayNames)
                {
                    if (copy[n] == null || copy[n].Type == JTokenType.Null) copy[n] = new JArray();
                }
                c.State.SetDoc("facet-settings", copy);
                return null;
            });
            r.Api("Search.GetNodeTypesEnabledForInferencingForFacets", "GET", "search/inferencing-for-facets", c => InferencingTypes(c.State));
            r.Api("Search.EnableInferencingForFacetsForNodeType", "PUT", "search/inferencing-for-facets/{nodeType}", c =>
            {
                var set = InferencingTypes(c.State);
                var nt = c.Need("nodeType");
                if (!set.Any(x => (string)x == nt)) set.Add(nt);
                return null;
            });
            r.Api("Search.DisableInferencingForFacetsForNodeType", "DELETE", "search/inferencing-for-facets/{nodeType}", c =>
            {
                var set = InferencingTypes(c.State);
                var nt = c.Need("nodeType");
                foreach (var x in set.Where(x => (string)x == nt).ToList()) x.Remove();
                return null;
            });
            r.Api("Search.GetSearchParameters", "GET", "search/parameters", c => c.State.Docs["search-parameters"]);
            r.Api("Search.SetSearchParameters", "POST", "search/parameters", c =>
            {
                var h = c.Dto("settings", "parameters") ?? throw new ApiError("Expected the search parameters");
                c.State.SetDoc("search-parameters", h.DeepClone());
                return null;
            });
            r.Api("Search.GetSearchReplacements", "GET", "search/replacements", c => Replacements(c.State));
            r.Api("Search.AddSearchReplacement", "PUT", "search/replacements", c =>
            {
                var rep = c.Dto("replacement") as JObject ?? throw new ApiError("Expected a ForcedSearchReplacement");
                // a regex pattern must compile
                try { if (rep.Bool("IsRegexPattern")) _ = new System.Text.RegularExpressions.Regex(rep.Str("Pattern") ?? ""); }
                catch (ArgumentException e) { throw new ApiError("Invalid regular expression: " + e.Message); }
                Replacements(c.State).Add(rep.DeepClone());
                return null;
            });
            r.Api("Search.DeleteReplacement", "DELETE", "search/replacements", c =>
            {
                var rep = c.Dto("replacement") as JObject ?? throw new ApiError("Expected a ForcedSearchReplacement");
                var list = Replacements(c.State);
                var same = list.OfType<JObject>().FirstOrDefault(x =>
                    x.Str("Pattern") == rep.Str("Pattern") && x.Str("Replacement") == rep.Str("Replacement") &&
                    (x.Str("Language") ?? "") == (rep.Str("Language") ?? "") &&
                    x.Bool("IsRegexPattern") == rep.Bool("IsRegexPattern") && x.Bool("IsCaseInsensitive") == rep.Bool("IsCaseInsensitive"));
                if (same == null) throw new ApiError("No such replacement", 404);
                same.Remove();
                return null;
            });
            r.Api("Search.GetPinnedResults", "GET", "search/pinned", c => new JObject { ["Nodes"] = new JArray(Graph.OfType(c.State, "_PinnedResult")) });
            r.Api("Search.DeletePinnedResult", "DELETE", "search/pinned/{uid}", c =>
            {
                var uid = c.Need("uid", "pinnedNodeUID");
                var n = Graph.Nodes(c.State).Get(uid);
                if (n == null || (string)n["Type"] != "_PinnedResult") throw new ApiError("No such pinned result", 404);
                Graph.Nodes(c.State).Remove(uid);
                return null;
            });
            r.Api("Search.ParseAsync", "POST", "search/parse", c =>
            {
                var req = c.Dto("request", "req");
                var text = Graph.QueryText(req) ?? c.Arg("query") ?? "";
                var syn = new JObject();
                foreach (var term in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var found = NlpArea.SynonymsOf(c.State, term);
                    if (found.Count > 0) syn[term] = new JArray(found.Select(f => new JObject { ["Value"] = f, ["Score"] = 1.0 }));
                }
                return new JObject
                {
                    ["Query"]    = text,
                    ["Tokens"]   = new JArray(text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)),
                    ["Synonyms"] = new JObject { ["Synonyms"] = syn },
                };
            });
            r.Api("Search.SearchAndReturnUIDsAsync", "POST", "search/uids", c =>
            {
                var found = Run(c);
                return found.Skip(c.Int("skip", 0)).Take(c.Int("take", 100)).Select(n => (string)n["UID"]).ToList();
            });
            // a plain search, answered as Results {Nodes, Count}: body SearchRequest, paging by ?skip=&take= or the request's Skip/Take
            r.Post("search", c =>
            {
                var found = Run(c);
                var req = c.Body;
                var skip = int.TryParse(c.Http.Request.Query["skip"], out var sk) ? sk : (int?)req.Prop("Skip") ?? 0;
                var take = int.TryParse(c.Http.Request.Query["take"], out var tk) ? tk : (int?)req.Prop("Take") ?? 50;
                return new JObject { ["Count"] = found.Count, ["Nodes"] = new JArray(found.Skip(skip).Take(take)) };
            });

            // embeddings
            r.Get("embeddings/available", c => IndexesArea.Indexes(c.State).All
                .Where(i => IsEmbedding((string)i["Type"]))
                .Select(i => new JObject { ["NodeType"] = i["NodeType"], ["IndexUID"] = i["IndexUID"], ["Tag"] = i.Str("FieldName") ?? (string)i["Type"], ["Type"] = i["Type"] })
                .ToList());
            r.Post("embeddings/projected", c =>
            {
                var req = c.Body;
                var nodeType = req.Str("NodeType");
                var dims = Math.Max(2, Math.Min(3, (int?)req.Prop("Dimensions") ?? 2));
                var max = (int?)req.Prop("MaximumNumberOfPoints") ?? 1000;
                var uids = req.Prop("UIDs") is JArray a && a.Count > 0 ? a.Select(x => (string)x).ToList() : Graph.OfType(c.State, nodeType).Select(n => (string)n["UID"]).ToList();
                var points = new List<object>();
                foreach (var uid in uids.Take(max))
                {
                    points.Add(new List<object> { uid, Coordinates(uid, dims).Cast<object>().ToList() });
                }
                return MsgPack.Write(points);
            });
            r.Post("embeddings/similar/{uid}", c =>
            {
                var uid = c.Need("uid");
                var req = c.Body;
                var nodeType = req.Str("NodeType") ?? (string)Graph.Nodes(c.State).Get(uid)?["Type"];
                var me = Coordinates(uid, 2);
                var pool = req.Prop("UIDs") is JArray a && a.Count > 0 ? a.Select(x => (string)x) : Graph.OfType(c.State, nodeType).Select(n => (string)n["UID"]);
                return pool.Where(x => x != uid)
                    .OrderBy(x => { var p = Coordinates(x, 2); return Math.Pow(p[0] - me[0], 2) + Math.Pow(p[1] - me[1], 2); })
                    .Take(10).ToList();
            });
        }

        /// <summary>Runs a SearchRequest over the store: substring match of the query, type filters, target UIDs and sort order.</summary>
        private static List<JObject> Run(Call c)
        {
            var req = c.Body ?? new JObject();
            if (req.Bool("NoResults")) return new List<JObject>();
            var found = Graph.Search(c.State, Graph.QueryText(req), Graph.QueryTypes(req));
            var targets = req.Prop("TargetUIDs").Strs();
            if (targets.Length > 0) found = found.Where(n => targets.Contains((string)n["UID"]));
            switch (req.Str("SortMode"))
            {
                case "Ascending": found = found.OrderBy(n => (string)n["Timestamp"], StringComparer.Ordinal); break;
                case "Descending": found = found.OrderByDescending(n => (string)n["Timestamp"], StringComparer.Ordinal); break;
            }
            var list = found.ToList();
            UsageArea.CountQuery(c.State, list);
            return list;
        }

        private static bool IsEmbedding(string type) => type != null && (type.Contains("Embedding") || type == "MiniLMSearch" || type == "Word2Vec" || type == "FastText");

        internal static float[] Coordinates(string uid, int dims) =>
            Enumerable.Range(0, dims).Select(d => (float)Math.Round(Graph.Hash01(uid, d + 1) * 20 - 10, 3)).ToArray();

        private static JArray InferencingTypes(ServerState s) => s.Doc<JArray>("inferencing-for-facets", () => new JArray());

        private static JArray Replacements(ServerState s) => s.Doc<JArray>("search-replacements", () => new JArray());
    }
}
