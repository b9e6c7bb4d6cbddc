// Part of the server stand-in: the graph (nodes, aliases, edges, owners, queries), schemas, inferencing rules and graph settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    internal static class GraphArea
    {
        internal static Store Aliases(ServerState s) => s.Store("aliases");
        internal static Store Owners(ServerState s) => s.Store("owners");

        private static JObject Schema(string name, string type, string key, params (string Name, string Type)[] fields) => new JObject
        {
            ["Name"]              = name,
            ["Type"]              = type,
            ["Key"]               = key,
            ["Fields"]            = new JArray(fields.Select(f => new JObject { ["SchemaType"] = f.Name == key ? "Primitive" : "Field", ["Name"] = f.Name, ["Type"] = f.Type, ["Hidden"] = false })),
            ["DeletedFieldNames"] = new JArray(),
            ["HideOnDataHub"]     = name.StartsWith("_", StringComparison.Ordinal),
        };

        private static void PutSchema(ServerState s, JObject schema) => Graph.Schemas(s).Put(schema.Str("Type") + ":" + schema.Str("Name"), schema);

        internal static void Seed(ServerState s)
        {
            PutSchema(s, Schema("_User", "Node", "Email", ("Email", "string"), ("Name", "string")));
            PutSchema(s, Schema("_FileEntry", "Node", "FileName", ("FileName", "string"), ("Extension", "string"), ("Size", "long"), ("Content", "string")));
            // internal type of taught abbreviations; the data view of _Abbreviation (Disallowed, teach form) needs its schema
            PutSchema(s, Schema("_Abbreviation", "Node", "Description", ("Description", "string"), ("Abbreviation", "string")));
            PutSchema(s, Schema("Person", "Node", "Name", ("Name", "string"), ("Email", "string"), ("City", "string")));
            PutSchema(s, Schema("Company", "Node", "Name", ("Name", "string"), ("Country", "string")));
            PutSchema(s, Schema("WorksAt", "Edge", null));
            PutSchema(s, Schema("HasEmployee", "Edge", null));

            Graph.NewNode(s, "_User", F(("Email", s.User.Email), ("Name", s.User.FirstName + " " + s.User.LastName)), s.User.UID);
            var acme = Graph.NewNode(s, "Company", F(("Name", "Acme Corporation"), ("Country", "Germany")));
            var globex = Graph.NewNode(s, "Company", F(("Name", "Globex"), ("Country", "Brazil")));
            var people = new[]
            {
                Graph.NewNode(s, "Person", F(("Name", "Ada Lovelace"), ("Email", "ada@acme.local"), ("City", "London"))),
                Graph.NewNode(s, "Person", F(("Name", "Alan Turing"), ("Email", "alan@acme.local"), ("City", "Manchester"))),
                Graph.NewNode(s, "Person", F(("Name", "Grace Hopper"), ("Email", "grace@globex.local"), ("City", "New York"))),
            };
            AddEdge(s, (string)people[0]["UID"], (string)acme["UID"], "WorksAt", "HasEmployee");
            AddEdge(s, (string)people[1]["UID"], (string)acme["UID"], "WorksAt", "HasEmployee");
            AddEdge(s, (string)people[2]["UID"], (string)globex["UID"], "WorksAt", "HasEmployee");
            Graph.NewNode(s, "_PinnedResult", F(("SearchTerm", "acme"), ("Target", (string)acme["UID"])));

            var backups = s.Doc<JArray>("backups", () => new JArray());
            for (int i = 0; i < 3; i++)
            {
                backups.Add(new JObject { ["Timestamp"] = DateTimeOffset.UtcNow.Date.AddDays(-i).AddHours(2).ToString("o"), ["Tag"] = i == 0 ? "latest" : "daily", ["Index"] = i });
            }
            // one long-running query, so the running-queries page has a row to cancel
            s.Doc<JObject>("running-queries", () => new JObject())[s.NewUID128()] = new JObject
            {
                ["Item1"] = "00:00:42", ["Item2"] = 1250L, ["Item3"] = 52428800L, ["Item4"] = "Q().StartAt(\"Person\").Out(\"Company\")",
            };
            NlpArea.Disallowed(s).Put("Customer Management", new JObject { ["Description"] = "Customer Management", ["AbbreviatedAs"] = new JArray("CM") });
            s.AddLog(2, "Server stand-in started");
        }

        internal static IEnumerable<KeyValuePair<string, JToken>> F(params (string Name, string Value)[] fields) =>
            fields.Select(f => new KeyValuePair<string, JToken>(f.Name, f.Value));

        internal static JObject AddEdge(ServerState s, string from, string to, string edgeType, string returnEdgeType = null)
        {
            var edges = Graph.Edges(s);
            JObject Add(string a, string b, string t)
            {
                var existing = edges.All.FirstOrDefault(e => (string)e["From"] == a && (string)e["To"] == b && (string)e["EdgeType"] == t);
                if (existing != null) return existing;
                var uid = s.NewUID128();
                return edges.Put(uid, new JObject { ["UID"] = uid, ["From"] = a, ["To"] = b, ["EdgeType"] = t });
            }
            var edge = Add(from, to, edgeType);
            if (!string.IsNullOrEmpty(returnEdgeType)) Add(to, from, returnEdgeType);
            return edge;
        }

        internal static JObject Node(ServerState s, string uid) => Graph.Nodes(s).Get(uid) ?? throw new ApiError("Unknown node " + uid, 404);

        private static void DeleteNode(ServerState s, string uid)
        {
            Graph.Nodes(s).Remove(uid);
            foreach (var e in Graph.Edges(s).All.Where(e => (string)e["From"] == uid || (string)e["To"] == uid).Select(e => (string)e["UID"]).ToList()) Graph.Edges(s).Remove(e);
            foreach (var a in Aliases(s).All.Where(a => (string)a["NodeUID"] == uid).Select(a => (string)a["UID"]).ToList()) Aliases(s).Remove(a);
            Owners(s).Remove(uid);
        }

        private static JObject NewAlias(ServerState s, string nodeUID, string value, string language, bool ignoreCase)
        {
            var existing = Aliases(s).All.FirstOrDefault(a => (string)a["NodeUID"] == nodeUID && (string)a["Value"] == value && (string)a["Language"] == language);
            if (existing != null) return existing;
            var uid = s.NewUID128();
            return Aliases(s).Put(uid, new JObject { ["UID"] = uid, ["NodeUID"] = nodeUID, ["Value"] = value, ["Language"] = language, ["IgnoreCase"] = ignoreCase });
        }

        private static JArray ScopedTypes(ServerState s) => s.Doc<JArray>("permission-scoped-types", () => new JArray());

        internal static void Map(Routes r)
        {
            // nodes ----------------------------------------------------------------------------------------------------
            r.Api("Nodes.GetAsync", "GET", "nodes/{uid}", c =>
            {
                var alias = Graph.AliasNode(Aliases(c.State).Get(c.Need("uid")));
                if (alias != null) return alias;
                var n = Node(c.State, c.Need("uid"));
                AuditArea.Accessed(c.State, n);
                UsageArea.CountOpened(c.State, n);
                return n;
            });
            r.Api("Nodes.UpdateAsync", "POST", "nodes/{uid}", c =>
            {
                var n = Node(c.State, c.Need("uid"));
                var fields = c.Dto("fields") as JObject ?? throw new ApiError("Expected an object of field values");
                var inner = fields["Fields"] as JObject ?? fields;
                Graph.SetFields(n, inner.Properties().Select(p => new KeyValuePair<string, JToken>(p.Name, p.Value)));
                AuditArea.Accessed(c.State, n, "NodeEdited");
                return null;
            });
            r.Api("Nodes.ImportNodes", "POST", "nodes/import", c =>
            {
                var data = c.Dto("data") ?? throw new ApiError("Expected NodesData");
                var type = data.Str("NodeType") ?? throw new ApiError("NodesData needs a NodeType");
                if (!Graph.Schemas(c.State).Has("Node:" + type)) throw new ApiError("There is no schema for the node type " + type);
                var key = Graph.KeyOf(c.State, type);
                var ignoreInvalid = data.Bool("IgnoreInvalid");
                var uids = new JArray();
                var errors = new JArray();
                int row = 0;
                foreach (var o in (data.Prop("Nodes") as JArray ?? new JArray()).OfType<JObject>())
                {
                    row++;
                    var keyValue = key == null ? null : o.Str(key);
                    if (key != null && string.IsNullOrWhiteSpace(keyValue))
                    {
                        if (!ignoreInvalid) errors.Add("Row " + row + ": the key field '" + key + "' is missing");
                        continue;
                    }
                    var fields = o.Properties().Select(p => new KeyValuePair<string, JToken>(p.Name, p.Value));
                    var existing = Graph.FindByKey(c.State, type, keyValue);
                    if (existing != null)
                    {
                        Graph.SetFields(existing, fields);
                        uids.Add(existing["UID"]);
                    }
                    else
                    {
                        uids.Add(Graph.NewNode(c.State, type, fields)["UID"]);
                    }
                }
                return new JObject { ["UIDs"] = uids, ["Errors"] = errors };
            });
            r.Api("Nodes.ListAliases", "GET", "nodes/{uid}/aliases", c =>
            {
                var uid = c.Need("uid", "nodeUID");
                Node(c.State, uid);
                return new JObject { ["Aliases"] = new JArray(Aliases(c.State).All.Where(a => (string)a["NodeUID"] == uid).Select(a => new JObject { ["UID"] = a["UID"], ["Value"] = a["Value"], ["Language"] = a["Language"] })) };
            });
            r.Api("Nodes.AddAlias", "PUT", "nodes/{uid}/aliases", c =>
            {
                var uid = c.Need("uid", "nodeUID");
                Node(c.State, uid);
                NewAlias(c.State, uid, c.Need("alias"), c.Arg("language", "lang") ?? "Any", c.Flag("ignoreCase"));
                return null;
            });
            r.Api("Nodes.DeleteAlias", "DELETE", "nodes/{uid}/aliases/{aliasUID}", c =>
            {
                var uid = c.Need("uid", "nodeUID");
                var aliasUID = c.Need("aliasUID");
                var a = Aliases(c.State).Get(aliasUID);
                if (a == null || (string)a["NodeUID"] != uid) throw new ApiError("Unknown alias", 404);
                Aliases(c.State).Remove(aliasUID);
                return null;
            });
            r.Api("Nodes.AddAliases", "POST", "nodes/aliases/add", c =>
            {
                var req = c.Dto("request", "req") ?? throw new ApiError("Expected an AddAliasesRequest");
                var type = req.Str("NodeType");
                var lang = req.Str("Language") ?? "Any";
                var uids = new JArray();
                var errors = new JArray();
                foreach (var entry in (req.Prop("Aliases") as JArray ?? new JArray()).OfType<JObject>())
                {
                    var key = entry.Str("Key");
                    var node = Graph.FindByKey(c.State, type, key);
                    if (node == null)
                    {
                        if (!req.Bool("IgnoreInvalid")) errors.Add("No " + type + " with the key '" + key + "'");
                        continue;
                    }
                    var nodeUID = (string)node["UID"];
                    if (req.Bool("DeletePreviousAliases"))
                    {
                        foreach (var a in Aliases(c.State).All.Where(a => (string)a["NodeUID"] == nodeUID).Select(a => (string)a["UID"]).ToList()) Aliases(c.State).Remove(a);
                    }
                    foreach (var alias in entry.Prop("Aliases").Strs()) uids.Add(NewAlias(c.State, nodeUID, alias, lang, req.Bool("IgnoreCase"))["UID"]);
                }
                return new JObject { ["UIDs"] = uids, ["Errors"] = errors };
            });
            r.Api("Nodes.DownloadAliasesForNodeType", "POST", "nodes/aliases/download", c =>
            {
                var req = c.Dto("request", "req") ?? new JObject();
                var type = req.Str("NodeType") ?? c.Arg("nodeType");
                var withAliases = req.Bool("IncludeAliasesAsWellAsKeys");
                var lang = req.Str("LanguageForAliases") ?? "Any";
                // one row per key of the type, followed (with aliases) by the key's aliases in the language asked for
                var sb = new StringBuilder(withAliases ? "Key,Alias\n" : "Key\n");
                foreach (var n in Graph.OfType(c.State, type))
                {
                    sb.Append(Csv(Graph.Label(c.State, n)));
                    var aliases = Aliases(c.State).All.Where(a => withAliases && (string)a["NodeUID"] == (string)n["UID"] && string.Equals((string)a["Language"], lang, StringComparison.OrdinalIgnoreCase));
                    foreach (var a in aliases) sb.Append(',').Append(Csv((string)a["Value"]));
                    sb.Append('\n');
                }
                return new FileAnswer((type ?? "aliases") + "-aliases.csv", "text/csv", sb.ToString());
            });
            r.Api("Nodes.AddEdges", "POST", "nodes/edges/add", c =>
            {
                var req = c.Dto("request", "req") ?? throw new ApiError("Expected an AddEdgesRequest");
                var fromType = req.Str("FromNodeType");
                var toType = req.Str("ToNodeType");
                var edgeType = req.Str("OutwardEdgeType") ?? throw new ApiError("The request needs an OutwardEdgeType");
                int ok = 0;
                var errors = new JArray();
                foreach (var conn in (req.Prop("Connections") as JArray ?? new JArray()).OfType<JObject>())
                {
                    var from = Graph.FindByKey(c.State, fromType, conn.Str("FromKey"));
                    var to = Graph.FindByKey(c.State, toType, conn.Str("ToKey"));
                    if (from == null) { errors.Add("No " + fromType + " with the key '" + conn.Str("FromKey") + "'"); continue; }
                    if (to == null) { errors.Add("No " + toType + " with the key '" + conn.Str("ToKey") + "'"); continue; }
                    AddEdge(c.State, (string)from["UID"], (string)to["UID"], edgeType, req.Str("ReturnEdgeType"));
                    ok++;
                }
                return new JObject { ["NumberOfConnectionsSuccessfullyProcessed"] = ok, ["Errors"] = errors };
            });
            r.Api("Nodes.MergeAsAliases", "POST", "nodes/merge-as-aliases", c =>
            {
                var req = c.Dto("request", "req") ?? throw new ApiError("Expected a MergeNodesRequest");
                var keep = Node(c.State, req.Str("ToKeep"));
                var keepUID = (string)keep["UID"];
                var labelFields = req.Prop("LabelFields").Strs();
                foreach (var uid in req.Prop("ToMergeAndDelete").Strs().Where(u => u != keepUID))
                {
                    var n = Node(c.State, uid);
                    var label = labelFields.Select(f => Graph.Field(n, f)).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? Graph.Label(c.State, n);
                    NewAlias(c.State, keepUID, label, "Any", true);
                    foreach (var a in Aliases(c.State).All.Where(a => (string)a["NodeUID"] == uid).ToList()) NewAlias(c.State, keepUID, (string)a["Value"], (string)a["Language"], (bool?)a["IgnoreCase"] ?? true);
                    foreach (var e in Graph.Edges(c.State).All.ToList())
                    {
                        if ((string)e["From"] == uid && (string)e["To"] != keepUID) AddEdge(c.State, keepUID, (string)e["To"], (string)e["EdgeType"]);
                        if ((string)e["To"] == uid && (string)e["From"] != keepUID) AddEdge(c.State, (string)e["From"], keepUID, (string)e["EdgeType"]);
                    }
                    DeleteNode(c.State, uid);
                }
                return null;
            });
            r.Api("Nodes.GetNodesNeighborsSummary", "POST", "nodes/neighbors-summary", c =>
            {
                var uids = new HashSet<string>((c.Dto("uids") ?? new JArray()).Strs());
                var counts = new JObject();
                foreach (var e in Graph.Edges(c.State).All.Where(e => uids.Contains((string)e["From"])))
                {
                    var neighbour = Graph.Nodes(c.State).Get((string)e["To"]);
                    if (neighbour == null) continue;
                    var et = (string)e["EdgeType"];
                    var per = counts[et] as JObject ?? (JObject)(counts[et] = new JObject());
                    var nt = (string)neighbour["Type"];
                    per[nt] = (per.Value<int?>(nt) ?? 0) + 1;
                }
                return new JObject { ["Counts"] = counts };
            });
            r.Api("Nodes.GetOwners", "GET", "nodes/{uid}/owners", c =>
            {
                var n = Node(c.State, c.Need("uid", "nodeUID"));
                var stored = Owners(c.State).Get((string)n["UID"]);
                return new JObject
                {
                    ["IsPublicAccessNodeType"] = !ScopedTypes(c.State).Any(x => (string)x == (string)n["Type"]),
                    ["IsPublic"]               = stored?.Bool("IsPublic", true) ?? true,
                    ["Owners"]                 = stored?["Owners"]?.DeepClone() ?? new JArray(),
                };
            });
            r.Api("Nodes.SetOwners", "POST", "nodes/{uid}/owners", c =>
            {
                var n = Node(c.State, c.Need("uid", "nodeUID"));
                var owners = c.Dto("owners") ?? new JArray();
                Owners(c.State).Put((string)n["UID"], new JObject { ["IsPublic"] = c.Flag("isPublic"), ["Owners"] = new JArray(owners.Strs()) });
                return null;
            });
            r.Api("Nodes.GetPermissionScopedNodeTypes", "GET", "nodes/permission-scoped-types", c => ScopedTypes(c.State));
            r.Api("Nodes.SetPermissionScopedNodeType", "POST", "nodes/permission-scoped-types/{nodeType}", c =>
            {
                var nt = c.Need("nodeType");
                var set = ScopedTypes(c.State);
                foreach (var x in set.Where(x => (string)x == nt).ToList()) x.Remove();
                if (c.Flag("enabled")) set.Add(nt);
                return null;
            });

            // queries over the store: StartAt(type[, keys]).Skip(n).Take(m) --------------------------------------------
            Func<Call, (List<JObject> All, int Skip, int Take)> run = c =>
            {
                var q = c.Body ?? new JObject();
                var type = c.Arg("nodeType", "type") ?? q.Str("NodeType");
                var keys = (c.ArgToken("keys") ?? q.Prop("Keys")).Strs();
                var all = Graph.OfType(c.State, type).ToList();
                if (keys.Length > 0) all = keys.Select(k => Graph.FindByKey(c.State, type, k)).Where(n => n != null).Distinct().ToList();
                var skip = c.Int("skip", 0);
                var take = c.Int("take", int.MaxValue);
                return (all, Math.Max(0, skip), take < 0 ? int.MaxValue : take);
            };
            r.Api("Query.GetUIDsAsync", "POST", "query/start-at/uids", c =>
            {
                var (all, skip, take) = run(c);
                return new JObject { ["Count"] = all.Count, ["UIDs"] = new JArray(all.Skip(skip).Take(take).Select(n => n["UID"])) };
            });
            r.Api("Query.GetAsync", "POST", "query/start-at/nodes", c =>
            {
                var (all, skip, take) = run(c);
                return new JObject { ["Count"] = all.Count, ["Nodes"] = new JArray(all.Skip(skip).Take(take)) };
            });

            // schemas ----------------------------------------------------------------------------------------------------
            r.Get("schema/all", c => new JObject
            {
                ["Nodes"] = new JArray(Graph.Schemas(c.State).All.Where(x => x.Str("Type") != "Edge")),
                ["Edges"] = new JArray(Graph.Schemas(c.State).All.Where(x => x.Str("Type") == "Edge")),
            });
            r.Get("schema/styles", c => c.State.Store("styles").All.ToList());
            r.Put("schema/styles", c =>
            {
                var style = c.Dto("style") as JObject ?? throw new ApiError("Expected a SchemaStyleInfo");
                var name = style.Str("Name") ?? throw new ApiError("The style needs a Name");
                c.State.Store("styles").Put(name, (JObject)style.DeepClone());
                return null;
            });
            r.Put("schema", c =>
            {
                var def = Normalise(c.Body as JObject ?? throw new ApiError("Expected a SchemaDefinition"));
                var id = def.Str("Type") + ":" + def.Str("Name");
                if (Graph.Schemas(c.State).Has(id)) throw new ApiError("The schema " + def.Str("Name") + " already exists: use UpdateSchema to change it", 409);
                PutSchema(c.State, def);
                return "Created " + def.Str("Type") + " schema " + def.Str("Name");
            });
            r.Put("schema/update/{type}/{mode}", c =>
            {
                var def = Normalise(c.Body as JObject ?? throw new ApiError("Expected a SchemaDefinition"));
                var type = c.Arg("type").Equals("edge", StringComparison.OrdinalIgnoreCase) ? "Edge" : "Node";
                def["Type"] = type;
                var id = type + ":" + def.Str("Name");
                var old = Graph.Schemas(c.State).Get(id);
                if (old != null && c.Arg("mode").Equals("update", StringComparison.OrdinalIgnoreCase))
                {
                    var fields = (JArray)old["Fields"].DeepClone();
                    foreach (var f in ((JArray)def["Fields"]).OfType<JObject>())
                    {
                        var same = fields.OfType<JObject>().FirstOrDefault(x => x.Str("Name") == f.Str("Name"));
                        if (same != null) same.Replace(f.DeepClone()); else fields.Add(f.DeepClone());
                    }
                    foreach (var d in def["DeletedFieldNames"].Strs()) foreach (var x in fields.OfType<JObject>().Where(x => x.Str("Name") == d).ToList()) x.Remove();
                    def["Fields"] = fields;
                    if (string.IsNullOrEmpty(def.Str("Key"))) def["Key"] = old["Key"];
                }
                def["DeletedFieldNames"] = new JArray();
                PutSchema(c.State, def);
                return "Updated " + type + " schema " + def.Str("Name");
            });
            r.Put("schema/{type}/{name}", c =>
            {
                var type = c.Arg("type").Equals("edge", StringComparison.OrdinalIgnoreCase) ? "Edge" : "Node";
                var name = c.Need("name");
                var schema = Graph.Schemas(c.State).Get(type + ":" + name) ?? throw new ApiError("There is no schema " + name, 404);
                var fields = (JArray)schema["Fields"];
                foreach (var f in (c.Body.Prop("nonKeyFieldsAdded") as JArray ?? new JArray()).OfType<JObject>())
                {
                    if (!fields.Any(x => x.Str("Name") == f.Str("Name"))) fields.Add(f.DeepClone());
                }
                foreach (var d in c.Body.Prop("fieldNamesDeleted").Strs())
                {
                    if (d == schema.Str("Key")) throw new ApiError("The key field " + d + " cannot be deleted");
                    foreach (var x in fields.Where(x => x.Str("Name") == d).ToList()) x.Remove();
                }
                return "Updated " + name;
            });
            r.Delete("schema/{type}/{name}", c =>
            {
                var type = c.Arg("type").Equals("edge", StringComparison.OrdinalIgnoreCase) ? "Edge" : "Node";
                var name = c.Need("name");
                if (!Graph.Schemas(c.State).Remove(type + ":" + name)) throw new ApiError("There is no schema " + name, 404);
                if (type == "Node")
                {
                    foreach (var n in Graph.OfType(c.State, name).Select(n => (string)n["UID"]).ToList()) DeleteNode(c.State, n);
                }
                else
                {
                    foreach (var e in Graph.Edges(c.State).All.Where(e => (string)e["EdgeType"] == name).Select(e => (string)e["UID"]).ToList()) Graph.Edges(c.State).Remove(e);
                }
                return "Deleted " + type + " schema " + name;
            });

            // edge inferencing rules -----------------------------------------------------------------------------------
            r.Get("graph/inferencing/list", c => c.State.Doc<JObject>("inferencing", () => new JObject()));
            r.Put("graph/inferencing/for/{nodeType}", c =>
            {
                var rule = c.Body as JObject ?? throw new ApiError("Expected an EdgeInferencingRule");
                var all = c.State.Doc<JObject>("inferencing", () => new JObject());
                var nt = c.Need("nodeType");
                var list = all[nt] as JArray ?? (JArray)(all[nt] = new JArray());
                if (!list.Any(x => JToken.DeepEquals(x, rule))) list.Add(rule.DeepClone());
                return "Added";
            });
            r.Delete("graph/inferencing/for/{nodeType}", c =>
            {
                var rule = c.Body as JObject ?? throw new ApiError("Expected an EdgeInferencingRule");
                var all = c.State.Doc<JObject>("inferencing", () => new JObject());
                var nt = c.Need("nodeType");
                var list = all[nt] as JArray;
                var same = list?.OfType<JObject>().FirstOrDefault(x => x.Str("EdgeType") == rule.Str("EdgeType") && x.Str("SecondEdgeType") == rule.Str("SecondEdgeType")
                                                                      && x.Str("ResultingEdgeType") == rule.Str("ResultingEdgeType") && x.Bool("Recursive") == rule.Bool("Recursive"));
                if (same == null) throw new ApiError("No such rule", 404);
                same.Remove();
                if (list.Count == 0) all.Remove(nt);
                return "Removed";
            });

            // graph settings -------------------------------------------------------------------------------------------
            r.Api("Graph.GetCounters", "GET", "graph/counters", c =>
            {
                var bytes = Graph.Nodes(c.State).All.Sum(n => n.ToString(Formatting.None).Length) + c.State.Store("files").All.Sum(f => (long?)f["Size"] ?? 0);
                return new JObject
                {
                    ["Users"]                   = Graph.OfType(c.State, "_User").Count(),
                    ["Documents"]               = Graph.Nodes(c.State).All.Count(n => !((string)n["Type"]).StartsWith("_", StringComparison.Ordinal) || (string)n["Type"] == "_FileEntry"),
                    ["DataSources"]             = SchedulingArea.Tasks(c.State).Count,
                    ["Storage"]                 = Math.Round(bytes / 1e9, 6),
                    ["IsSubscriptionWorkspace"] = false,
                };
            });
            r.Api("Graph.GetNodeRendererDefinition", "GET", "graph/renderer/{nodeType}", c => c.State.Store("renderers").Get(c.Need("nodeType"))?["Definition"]);
            r.Api("Graph.SetNodeRendererDefinition", "POST", "graph/renderer/{nodeType}", c =>
            {
                c.State.Store("renderers").Put(c.Need("nodeType"), new JObject { ["Definition"] = c.Dto("definition", "def")?.DeepClone() });
                return null;
            });
            StringDoc(r, "Graph.GetExtraHTML", "Graph.SetExtraHTML", "graph/extra-html");
            StringDoc(r, "Graph.GetExtraCSS", "Graph.SetExtraCSS", "graph/extra-css");
            HolderDoc(r, "Graph.GetCloudServicesSettings", "Graph.SetCloudServicesSettings", "graph/cloud-services", () => Holder.New(
                ("EnableCloudServices", "bool", "False"), ("CloudRegion", "string", "eu-west")));
            HolderDoc(r, "Graph.GetProxySettings", "Graph.SetProxySettings", "graph/proxy", () => Holder.New(
                ("UseProxy", "bool", "False"), ("ProxyAddress", "string", ""), ("UserName", "string", ""), ("Password", "string", ""), ("IgnoreCertificateErrors", "bool", "False")));
            r.Api("Graph.GetBackupInfo", "GET", "graph/backups", c => c.State.Doc<JArray>("backups", () => new JArray()));
            r.Api("Graph.RestoreToIndex", "POST", "graph/backups/restore/{backupIndex}", c =>
            {
                var index = c.Int("backupIndex", -1);
                var b = c.State.Doc<JArray>("backups", () => new JArray()).FirstOrDefault(x => (int)x["Index"] == index) ?? throw new ApiError("No backup with index " + index, 404);
                c.State.AddLog(3, "Restore to backup " + index + " (" + b["Timestamp"] + ") requested");
                return null;
            });
            r.Api("Graph.EstimateSizesFor", "GET", "graph/sizes/{nodeType}", c =>
            {
                var nt = c.Need("nodeType");
                var nodes = Graph.OfType(c.State, nt).ToList();
                var result = new JObject { [nt] = (float)nodes.Sum(n => n.ToString(Formatting.None).Length) };
                var aliases = Aliases(c.State).All.Count(a => nodes.Any(n => (string)n["UID"] == (string)a["NodeUID"]));
                result["!aliases"] = (float)(aliases * 64);
                result["!edges"] = (float)(Graph.Edges(c.State).All.Count(e => nodes.Any(n => (string)n["UID"] == (string)e["From"])) * 48);
                return result;
            });
            r.Post("graph/app-name", c =>
            {
                var name = c.Need("name");
                c.State.SetDoc("app-name", name);
                return "App name set to " + name;
            });
            r.Post("graph/logo", c => StoreFile(c, "logo"));
            r.Post("graph/terms-of-service", c => StoreFile(c, "terms-of-service"));
            r.Get("graph/logo", c => AdminArea.StoredFile(c.State, "logo"));
            r.Get("graph/terms-of-service", c => AdminArea.StoredFile(c.State, "terms-of-service"));
            r.Get("graph/queries", c => c.State.Doc<JObject>("running-queries", () => new JObject()));
            r.Delete("graph/query/{uid}", c =>
            {
                var q = c.State.Doc<JObject>("running-queries", () => new JObject());
                if (!q.Remove(c.Need("uid"))) throw new ApiError("The query has already finished", 404);
                return "Cancelled";
            });

            // labels ---------------------------------------------------------------------------------------------------
            r.Api("Aggregated.GetMultipleNodeLabelsAsync", "POST", "aggregated/labels", c =>
            {
                var uids = (c.ArgToken("uids") ?? c.Dto("uids")).Strs();
                var field = c.Arg("labelField");
                var result = new JObject();
                foreach (var uid in uids.Distinct())
                {
                    var n = Graph.Nodes(c.State).Get(uid);
                    if (n != null) result[uid] = Graph.Label(c.State, n, field);
                }
                return result;
            });
            r.Api("Aggregated.GetNodeLabelAsync", "GET", "aggregated/label/{uid}", c =>
            {
                var n = Node(c.State, c.Need("uid"));
                return Graph.Label(c.State, n, c.Arg("labelField"));
            });

            // notifications --------------------------------------------------------------------------------------------
            r.Api("Notifications.NewNotification", "POST", "notifications", c => NewNotification(c, null));
            r.Api("Notifications.NewGroupNotification", "POST", "notifications/group/{groupUID}", c => NewNotification(c, c.Need("groupUID")));
            r.Get("notifications", c => Graph.OfType(c.State, "_Notification")
                .Where(n => !(AuditArea.ParseDate(Graph.Field(n, "ExpiresAtUtc")) is DateTimeOffset d) || d > DateTimeOffset.UtcNow).ToList());
            r.Delete("notifications/{uid}", c =>
            {
                var n = Node(c.State, c.Need("uid"));
                if ((string)n["Type"] != "_Notification") throw new ApiError("Not a notification", 400);
                DeleteNode(c.State, (string)n["UID"]);
                return null;
            });
        }

        private static object NewNotification(Call c, string groupUID)
        {
            var body = c.Body as JObject ?? new JObject();
            var title = c.Arg("title") ?? throw new ApiError("A notification needs a title");
            var fields = new Dictionary<string, JToken>
            {
                ["Title"]              = title,
                ["Message"]            = title,
                ["HtmlContent"]        = c.Arg("htmlContent") ?? "",
                ["JsonContent"]        = c.Arg("jsonContent"),
                ["Access"]             = c.Arg("access") ?? (groupUID != null ? "RestrictedToGroups" : "Everyone"),
                ["ExpiresAtUtc"]       = c.Arg("expiresAtUtc"),
                ["UsersToRestrictTo"]  = new JArray(c.ArgToken("usersToRestrictTo").Strs()),
                ["GroupsToRestrictTo"] = groupUID != null ? new JArray(groupUID) : new JArray(c.ArgToken("groupsToRestrictTo").Strs()),
                ["Created"]            = Graph.Now(),
                ["CreatedBy"]          = c.State.User.UID,
                ["SenderUID"]          = c.State.User.UID,
            };
            var uid = (string)Graph.NewNode(c.State, "_Notification", fields)["UID"];
            AdminArea.Push(c.State, "NotificationsChanged", uid);
            return uid;
        }

        private static object StoreFile(Call c, string name)
        {
            var (fileName, bytes) = c.File();
            if (bytes.Length == 0) throw new ApiError("No file was sent");
            c.State.Store("files").Put(name, new JObject { ["Name"] = name, ["FileName"] = fileName, ["Size"] = bytes.Length, ["Bytes"] = Convert.ToBase64String(bytes) });
            return "Stored " + fileName + " (" + bytes.Length + " bytes)";
        }

        /// <summary>A string document with GET and POST (the body is the string, JSON-quoted or plain).</summary>
        internal static void StringDoc(Routes r, string getMember, string setMember, string path)
        {
            r.Api(getMember, "GET", path, c => (string)c.State.Doc(path, () => "") ?? "");
            r.Api(setMember, "POST", path, c =>
            {
                string v = c.IsText ? c.Text : c.Body != null && c.Body.Type == JTokenType.String ? (string)c.Body : c.Arg("value", "html", "css") ?? c.Text ?? "";
                c.State.SetDoc(path, v);
                return null;
            });
        }

        /// <summary>A SettingsHolder document with GET and POST (Get returns the last Set).</summary>
        internal static void HolderDoc(Routes r, string getMember, string setMember, string path, Func<JArray> seed)
        {
            r.Api(getMember, "GET", path, c => c.State.Doc(path, () => seed()));
            r.Api(setMember, "POST", path, c =>
            {
                var h = c.Dto("settings") ?? throw new ApiError("Expected a SettingsHolder");
                var old = c.State.Doc(path, () => seed());
                var copy = h.DeepClone();
                // an empty password keeps the stored one
                foreach (var item in Holder.Items(copy))
                {
                    if (string.Equals(item.Str("Name"), "Password", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(item.Str("Value")))
                    {
                        item["Value"] = Holder.Get(old, item.Str("Name"));
                    }
                }
                c.State.SetDoc(path, copy);
                return null;
            });
        }

        private static JObject Normalise(JObject def)
        {
            def = (JObject)def.DeepClone();
            if (string.IsNullOrWhiteSpace(def.Str("Name"))) throw new ApiError("The schema needs a Name");
            def["Type"] = string.Equals(def.Str("Type"), "Edge", StringComparison.OrdinalIgnoreCase) ? "Edge" : "Node";
            if (!(def["Fields"] is JArray)) def["Fields"] = new JArray();
            if (!(def["DeletedFieldNames"] is JArray)) def["DeletedFieldNames"] = new JArray();
            return def;
        }

        private static string Csv(string v) => v == null ? "" : v.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
