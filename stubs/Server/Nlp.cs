// Part of the server stand-in: NLP pipelines, models, entities, patterns, linking, test runs, abbreviations and synonyms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    internal static class NlpArea
    {
        internal static Store Pipelines(ServerState s) => s.Store("pipelines");
        internal static Store Models(ServerState s) => s.Store("models");
        internal static Store Patterns(ServerState s) => s.Store("patterns");
        internal static Store Linking(ServerState s) => s.Store("linking");
        internal static Store Synonyms(ServerState s) => s.Store("synonyms");
        internal static Store Disallowed(ServerState s) => s.Store("abbreviations-disallowed");

        private static readonly Dictionary<string, string> ModelTypes = new Dictionary<string, string>
        {
            ["Spotter"]               = "Mosaik.NLP.Models.Spotter",
            ["CaseSensitiveSpotter"]  = "Mosaik.NLP.Models.Spotter",
            ["PatternSpotter"]        = "Mosaik.NLP.Models.PatternSpotter",
            ["SpotterCS"]             = "Mosaik.NLP.Models.Spotter",
            ["PatternCS"]             = "Mosaik.NLP.Models.PatternSpotter",
            ["DocumentParsing"]       = "Mosaik.NLP.Models.DocumentParser",
            ["FormalKnowledgeModel"]  = "Mosaik.NLP.Models.FormalKnowledgeModel",
        };

        internal static JObject NewModel(ServerState s, string category, string entityType, string language, string name, JToken extra = null)
        {
            var uid = s.NewUID128();
            var m = new JObject
            {
                ["ModelUID"]      = uid,
                ["Name"]          = name,
                ["ModelType"]     = ModelTypes.TryGetValue(category, out var t) ? t : "Mosaik.NLP.Models." + category,
                ["EntityType"]    = entityType ?? "",
                ["ModelCategory"] = category,
                ["Language"]      = language ?? "Any",
            };
            if (extra != null) m["Definition"] = extra.DeepClone();
            return Models(s).Put(uid, m);
        }

        /// <summary>The models written in code that every workspace has (the models page starts from their types and languages).</summary>
        internal static void Seed(ServerState s)
        {
            NewModel(s, "SpotterCS", "_Country", "Any", "Countries");
            NewModel(s, "PatternCS", "_Email", "Any", "Email addresses");
        }

        private static JObject Pipeline(ServerState s, string uid) => Pipelines(s).Get(uid) ?? throw new ApiError("Unknown pipeline " + uid, 404);

        /// <summary>A pipeline as the client sees it: its models expanded to ModelInfo.</summary>
        private static JObject View(ServerState s, JObject p)
        {
            var v = (JObject)p.DeepClone();
            v["Models"] = new JArray(((JArray)p["Models"]).Select(u => (JToken)Models(s).Get((string)u)).Where(m => m != null));
            return v;
        }

        private static JObject NewPipeline(ServerState s, string lang, string name, bool forSearch, params string[] modelUIDs)
        {
            var uid = s.NewUID128();
            return Pipelines(s).Put(uid, new JObject
            {
                ["PipelineUID"]   = uid,
                ["Name"]          = name,
                ["Language"]      = lang ?? "Any",
                ["IsForSearch"]   = forSearch,
                ["Models"]        = new JArray(modelUIDs),
                ["UsedForFiles"]  = false,
                ["UsedForSearch"] = forSearch,
                ["UsedForNodes"]  = new JArray(),
            });
        }

        private static IEnumerable<JObject> Entities(ServerState s) => Models(s).All
            .Where(m => !string.IsNullOrEmpty(m.Str("EntityType")))
            .GroupBy(m => m.Str("EntityType"))
            .Select(g =>
            {
                var m = g.First();
                var name = g.Key;
                return new JObject
                {
                    ["Name"]        = name,
                    ["DisplayName"] = name.Replace('.', ' ').TrimStart('_'),
                    ["ModelUID"]    = m["ModelUID"],
                    ["Icon"]        = "ec-tag",
                    ["Color"]       = "#" + ((int)(Graph.Hash01(name) * 0xFFFFFF)).ToString("X6"),
                };
            });

        private static IEnumerable<JObject> ParsedFields(ServerState s)
        {
            var seen = new HashSet<string>();
            foreach (var p in Pipelines(s).All)
            {
                foreach (var f in ((JArray)p["UsedForNodes"]).OfType<JObject>())
                {
                    var key = f.Str("NodeType") + "/" + f.Str("FieldName");
                    if (seen.Add(key)) yield return new JObject { ["NodeType"] = f["NodeType"], ["FieldName"] = f["FieldName"] };
                }
                if (p.Bool("UsedForFiles"))
                {
                    foreach (var nt in new[] { "_FileEntry", "_WebPage" })
                    {
                        if (seen.Add(nt + "/Content")) yield return new JObject { ["NodeType"] = nt, ["FieldName"] = "Content" };
                    }
                }
            }
        }

        internal static void Map(Routes r)
        {
            r.Api("NLP.GetPipelines", "GET", "nlp/pipelines", c => Pipelines(c.State).All.Select(p => View(c.State, p)).ToList());
            r.Api("NLP.GetPipeline", "GET", "nlp/pipelines/{pipelineUID}", c => View(c.State, Pipeline(c.State, c.Need("pipelineUID", "uid"))));
            r.Api("NLP.CreatePipeline", "POST", "nlp/pipelines/new/{language}", c =>
            {
                var lang = c.Arg("lang", "language") ?? "Any";
                var name = c.Arg("name") ?? lang + " pipeline";
                var forSearch = c.Flag("isForSearch");
                var parser = forSearch ? null : (string)NewModel(c.State, "DocumentParsing", null, lang, "Document parsing (" + lang + ")")["ModelUID"];
                return NewPipeline(c.State, lang, name, forSearch, parser == null ? new string[0] : new[] { parser })["PipelineUID"];
            });
            r.Api("NLP.DeletePipeline", "DELETE", "nlp/pipelines/{pipelineUID}", c =>
            {
                var uid = c.Need("pipelineUID", "uid");
                Pipeline(c.State, uid);
                Pipelines(c.State).Remove(uid);
                return null;
            });
            r.Api("NLP.AddModelToPipeline", "PUT", "nlp/pipelines/{pipelineUID}/models/{modelUID}", c =>
            {
                var p = Pipeline(c.State, c.Need("pipelineUID"));
                var m = c.Need("modelUID");
                if (!Models(c.State).Has(m)) throw new ApiError("Unknown model " + m, 404);
                var list = (JArray)p["Models"];
                if (!list.Any(x => (string)x == m)) list.Add(m);
                return null;
            });
            r.Api("NLP.RemoveModelFromPipeline", "DELETE", "nlp/pipelines/{pipelineUID}/models/{modelUID}", c =>
            {
                var p = Pipeline(c.State, c.Need("pipelineUID"));
                var m = c.Need("modelUID");
                foreach (var x in ((JArray)p["Models"]).Where(x => (string)x == m).ToList()) x.Remove();
                return null;
            });
            r.Api("NLP.RegisterForFiles", "PUT", "nlp/pipelines/{pipelineUID}/files", c => SetFlag(c, "UsedForFiles", true));
            r.Api("NLP.UnregisterForFiles", "DELETE", "nlp/pipelines/{pipelineUID}/files", c => SetFlag(c, "UsedForFiles", false));
            r.Api("NLP.RegisterForSearch", "PUT", "nlp/pipelines/{pipelineUID}/search", c => SetFlag(c, "UsedForSearch", true));
            r.Api("NLP.UnregisterForSearch", "DELETE", "nlp/pipelines/{pipelineUID}/search", c => SetFlag(c, "UsedForSearch", false));
            r.Api("NLP.RegisterForNodeAndField", "PUT", "nlp/pipelines/{pipelineUID}/nodes", c =>
            {
                var p = Pipeline(c.State, c.Need("pipelineUID"));
                var nt = c.Need("nodeType");
                var f = c.Need("fieldName");
                var list = (JArray)p["UsedForNodes"];
                if (!list.Any(x => x.Str("NodeType") == nt && x.Str("FieldName") == f)) list.Add(new JObject { ["NodeType"] = nt, ["FieldName"] = f });
                return null;
            });
            r.Api("NLP.UnregisterForNodeAndField", "DELETE", "nlp/pipelines/{pipelineUID}/nodes", c =>
            {
                var p = Pipeline(c.State, c.Need("pipelineUID"));
                var nt = c.Need("nodeType");
                var f = c.Need("fieldName");
                foreach (var x in ((JArray)p["UsedForNodes"]).Where(x => x.Str("NodeType") == nt && x.Str("FieldName") == f).ToList()) x.Remove();
                return null;
            });
            r.Api("NLP.GetPossibleTargets", "GET", "nlp/possible-targets", c =>
            {
                // every string field of every node schema, plus what pipelines already parse
                var all = new List<JObject>();
                foreach (var schema in Graph.Schemas(c.State).All.Where(x => x.Str("Type") != "Edge"))
                {
                    foreach (var f in (schema["Fields"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        var t = f.Str("Type") ?? "string";
                        if (t.IndexOf("string", StringComparison.OrdinalIgnoreCase) >= 0) all.Add(new JObject { ["NodeType"] = schema["Name"], ["FieldName"] = f["Name"] });
                    }
                }
                foreach (var p in ParsedFields(c.State)) if (!all.Any(a => a.Str("NodeType") == p.Str("NodeType") && a.Str("FieldName") == p.Str("FieldName"))) all.Add(p);
                return all;
            });
            r.Api("NLP.ConfigureDefaultsForLanguage", "POST", "nlp/configure-defaults/{lang}", c =>
            {
                var lang = c.Need("lang", "language");
                var parser = (string)NewModel(c.State, "DocumentParsing", null, lang, "Document parsing (" + lang + ")")["ModelUID"];
                var data = NewPipeline(c.State, lang, lang + " data", false, parser);
                data["UsedForFiles"] = true;
                NewPipeline(c.State, lang, lang + " search", true);
                // the abbreviation, word-sense and embeddings indexes trained on the language's file text, and the models pipelines use them through
                foreach (var type in new[] { "AbbreviationModel", "Word2Sense", "Embeddings" })
                {
                    IndexesArea.CreateIndex(c.State, type, "_FileEntry", Holder.New(("NodeType", "string", "_FileEntry"), ("FieldName", "string", "Content"), ("Language", "string", lang)));
                }
                NewModel(c.State, "SpotterStandaloneCS", "_Abbreviation", lang, "Abbreviations (" + lang + ")");
                NewModel(c.State, "SpotterStandaloneCS", "_Token.Sense", lang, "Word senses (" + lang + ")");
                return null;
            });
            r.Api("NLP.GetModels", "GET", "nlp/models", c => Models(c.State).All.ToList());
            r.Api("NLP.GetEntities", "GET", "nlp/entities", c => Entities(c.State).ToList());
            r.Api("NLP.CreateSpotterModel", "POST", "nlp/models/spotter", c =>
            {
                var def = c.Dto("def", "info") as JObject ?? throw new ApiError("Expected a SpotterFromGraphInfo");
                var nt = def.Str("NodeType") ?? throw new ApiError("The spotter needs a NodeType");
                var category = def.Bool("IgnoreCase", true) ? "Spotter" : "CaseSensitiveSpotter";
                return NewModel(c.State, category, nt, def.Str("Language"), nt + " spotter (" + (def.Str("FieldName") ?? "key") + ")", def)["ModelUID"];
            });
            r.Api("NLP.CreatePatternSpotterModel", "POST", "nlp/models/pattern-spotter", c =>
            {
                var entity = c.Need("entityName", "entity", "name");
                return NewModel(c.State, "PatternSpotter", entity, c.Arg("lang", "language"), entity + " patterns")["ModelUID"];
            });
            r.Api("NLP.CreatePatternSpotterModelForNodeType", "POST", "nlp/models/pattern-spotter-for-node-type", c =>
            {
                var nt = c.Need("nodeType");
                return NewModel(c.State, "PatternSpotter", nt, c.Arg("lang", "language"), nt + " patterns")["ModelUID"];
            });
            r.Api("NLP.GetPatternsFor", "GET", "nlp/models/{modelUID}/patterns", c =>
            {
                var uid = c.Need("modelUID", "uid");
                if (!Models(c.State).Has(uid)) throw new ApiError("Unknown model " + uid, 404);
                return Patterns(c.State).Get(uid)?["Patterns"] ?? new JArray();
            });
            r.Api("NLP.SetPatternsFor", "POST", "nlp/models/{modelUID}/patterns", c =>
            {
                var uid = c.Need("modelUID", "uid");
                if (!Models(c.State).Has(uid)) throw new ApiError("Unknown model " + uid, 404);
                var patterns = c.Dto("patterns") as JArray ?? throw new ApiError("Expected an array of patterns");
                Patterns(c.State).Put(uid, new JObject { ["Patterns"] = patterns.DeepClone() });
                return null;
            });
            r.Api("NLP.GetCommonShapes", "GET", "nlp/common-shapes/{lang}", c =>
            {
                // the shapes of the words stored in the graph (X = upper case, x = lower case, d = digit)
                var words = Graph.Nodes(c.State).All.Where(n => !((string)n["Type"]).StartsWith("_", StringComparison.Ordinal))
                    .SelectMany(Graph.Texts).SelectMany(t => Regex.Split(t ?? "", @"[\s,;:()]+")).Where(w => w.Length > 1).ToList();
                if (words.Count == 0) words = new List<string> { "Paris", "London", "2024", "AB-1234", "USA" };
                return words.GroupBy(WordShape).OrderByDescending(g => g.Count()).Take(20).Select(g => new JObject
                {
                    ["Shape"]        = g.Key,
                    ["CompactShape"] = Regex.Replace(g.Key, @"(.)\1+", "$1"),
                    ["Frequency"]    = Math.Round((double)g.Count() / words.Count, 4),
                    ["Examples"]     = new JArray(g.Distinct().Take(3)),
                }).ToList();
            });
            r.Api("NLP.TestTemporaryModel", "POST", "nlp/test-temporary-model", c =>
            {
                var req = c.Dto("req", "request");
                var text = req.Str("Data") ?? "";
                var model = req.Prop("Model");
                var spotter = model.Prop("SpotterModel");
                var values = spotter.Prop("Values").Strs();
                var ignoreCase = spotter.Bool("IgnoreCase", true);
                var entity = req.Str("EntityType") ?? model.Str("EntityType") ?? "Entity";
                return Annotate(text, req.Str("Language"), values.Select(v => (v, entity, (string)null)).ToList(), ignoreCase, FindPatterns(text, model.Prop("PatternSpotterPatterns"), entity));
            });
            r.Api("NLP.CreateTrainingForTemporaryModel", "POST", "nlp/training-for-temporary-model", c =>
            {
                var req = c.Dto("req", "request") ?? throw new ApiError("Expected a TemporaryModelTestRequest");
                var id = c.State.NewUID128();
                c.State.Store("experiments").Put(id, new JObject { ["Request"] = req.DeepClone() });
                return id;
            });
            r.Get("nlp/experiments/{id}", c =>
            {
                var exp = c.State.Store("experiments").Get(c.Need("id")) ?? throw new ApiError("Unknown experiment", 404);
                return Experiment(c.State, exp["Request"]);
            });
            r.Delete("nlp/linking", c =>
            {
                var li = c.Dto("li", "linking", "info") as JObject ?? throw new ApiError("Expected a LinkingInfo");
                var same = Linking(c.State).Ids.Where(id =>
                {
                    var x = Linking(c.State).Get(id);
                    return x.Str("EntityType") == li.Str("EntityType") && x.Str("NodeType") == li.Str("NodeType")
                        && x.Prop("IndexOf")?.Str("NodeType") == li.Prop("IndexOf")?.Str("NodeType")
                        && x.Prop("IndexOf")?.Str("FieldName") == li.Prop("IndexOf")?.Str("FieldName");
                }).ToList();
                if (same.Count == 0) throw new ApiError("No such linking", 404);
                foreach (var id in same) Linking(c.State).Remove(id);
                return null;
            });
            r.Api("NLP.TestPipeline", "POST", "nlp/pipelines/{pipelineUID}/test", c =>
            {
                var p = Pipeline(c.State, c.Need("pipelineUID", "uid"));
                var text = c.Arg("text") ?? c.Text ?? "";
                var candidates = new List<(string Value, string Entity, string UID)>();
                var found = new List<(int Begin, int End, string Entity)>();
                foreach (var m in ((JArray)p["Models"]).Select(u => Models(c.State).Get((string)u)).Where(m => !string.IsNullOrEmpty(m?.Str("EntityType"))))
                {
                    var et = m.Str("EntityType");
                    if (m.Str("ModelCategory") is "PatternSpotter" or "PatternCS")
                    {
                        found.AddRange(FindPatterns(text, Patterns(c.State).Get((string)m["ModelUID"])?["Patterns"], et));
                        continue;
                    }
                    var field = m.Prop("Definition")?.Str("FieldName");
                    foreach (var n in Graph.OfType(c.State, et)) candidates.Add((Graph.Label(c.State, n, field), et, (string)n["UID"]));
                }
                return Annotate(text, (string)p["Language"], candidates, true, found);
            });
            r.Api("NLP.SetLinking", "POST", "nlp/linking", c =>
            {
                var li = c.Dto("li", "linking", "info") as JObject ?? throw new ApiError("Expected a LinkingInfo");
                var key = li.Str("EntityType") + "|" + li.Str("NodeType") + "|" + li.Prop("IndexOf")?.Str("NodeType") + "|" + li.Prop("IndexOf")?.Str("FieldName");
                Linking(c.State).Put(key, (JObject)li.DeepClone());
                return null;
            });
            r.Api("NLP.GetAllLinking", "GET", "nlp/linking", c => Linking(c.State).All.ToList());
            r.Api("NLP.GetLinking", "GET", "nlp/linking/entity/{entityType}", c =>
            {
                var et = c.Need("entityType");
                return Linking(c.State).All.Where(l => l.Str("EntityType") == et).ToList();
            });
            r.Api("NLP.GetSearchLinking", "GET", "nlp/search-linking/{entityType}", c =>
            {
                var et = c.Need("entityType");
                var stored = c.State.Store("search-linking").Get(et);
                return stored ?? new JObject { ["EntityType"] = et, ["NodeType"] = "" };
            });
            r.Post("nlp/search-linking/{entityType}", c =>
            {
                var et = c.Need("entityType");
                c.State.Store("search-linking").Put(et, new JObject { ["EntityType"] = et, ["NodeType"] = c.Arg("nodeType") ?? "" });
                return null;
            });
            r.Api("NLP.GetLinkingIndexes", "GET", "nlp/linking-indexes", c => ParsedFields(c.State).Select(f =>
            {
                var idx = IndexesArea.Indexes(c.State).All.FirstOrDefault(i => i.Str("NodeType") == f.Str("NodeType") && i.Str("FieldName") == f.Str("FieldName"));
                f["IndexUID"] = idx?["IndexUID"] ?? c.State.Doc("linking-index-" + f.Str("NodeType") + "/" + f.Str("FieldName"), () => c.State.NewUID64());
                f["Type"] = idx?["Type"] ?? "FullText";
                return f;
            }).ToList());
            r.Api("NLP.ReparseFiles", "POST", "nlp/reparse/files", c =>
            {
                c.State.AddLog(2, "Reparsing " + Graph.OfType(c.State, "_FileEntry").Count() + " files");
                return null;
            });
            r.Api("NLP.ReparseNodeAndField", "POST", "nlp/reparse/nodes", c =>
            {
                var nt = c.Need("nodeType");
                c.State.AddLog(2, "Reparsing " + Graph.OfType(c.State, nt).Count() + " nodes of " + nt + "." + c.Arg("fieldName"));
                return null;
            });
            r.Get("nlp/download-model-definitions/{token}", c =>
            {
                AdminArea.CheckToken(c);
                var sb = new System.Text.StringBuilder("models:\n");
                foreach (var m in Models(c.State).All)
                {
                    sb.Append("  - name: ").Append(m["Name"]).Append('\n').Append("    category: ").Append(m["ModelCategory"]).Append('\n');
                    if (m.Str("EntityType") is { Length: > 0 } et) sb.Append("    entityType: ").Append(et).Append('\n');
                }
                return new FileAnswer("models.yaml", "application/x-yaml", sb.ToString());
            });

            // abbreviations
            r.Post("nlp/abbreviations/teach", c =>
            {
                var list = c.Body.Prop("abbreviations") as JArray ?? throw new ApiError("Expected {abbreviations: [...]}");
                foreach (var a in list.OfType<JObject>())
                {
                    var abbr = a.Str("Abbreviation");
                    var desc = a.Str("Description");
                    if (string.IsNullOrWhiteSpace(abbr) || string.IsNullOrWhiteSpace(desc)) throw new ApiError("An abbreviation needs both Abbreviation and Description");
                    Graph.NewNode(c.State, "_Abbreviation", new Dictionary<string, JToken> { ["Abbreviation"] = abbr, ["Description"] = desc });
                }
                return "Stored " + list.Count + " abbreviations";
            });
            r.Get("nlp/abbreviations/disallowed", c =>
            {
                var skip = c.Int("skip", 0);
                var take = c.Int("limit", c.Int("take", int.MaxValue));
                return new JObject { ["Abbreviations"] = new JArray(Disallowed(c.State).All.Skip(skip).Take(take)) };
            });
            r.Post("nlp/abbreviations/disallowed", c =>
            {
                var desc = c.Need("description");
                var abbr = c.ArgToken("abbreviatedAs").Strs();
                Disallowed(c.State).Put(desc, new JObject { ["Description"] = desc, ["AbbreviatedAs"] = new JArray(abbr) });
                return null;
            });
            r.Delete("nlp/abbreviations/disallowed", c =>
            {
                var desc = c.Need("description");
                if (!Disallowed(c.State).Remove(desc)) throw new ApiError("No disallowed abbreviation for " + desc, 404);
                return null;
            });

            SynonymsMap(r);
        }

        /// <summary>Runs a kept temporary model over the stored nodes: one entry per distinct text matched.</summary>
        private static JArray Experiment(ServerState s, JToken req)
        {
            var model = req.Prop("Model");
            var spotter = model.Prop("SpotterModel");
            var ignoreCase = spotter.Bool("IgnoreCase", true);
            var values = spotter.Prop("Values").Strs().ToList();
            var entity = model.Str("EntityType") ?? req.Str("EntityType") ?? "Entity";
            var found = new Dictionary<string, (int Count, HashSet<string> In)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (var n in Graph.Nodes(s).All)
            {
                foreach (var text in Graph.Fields(n).Properties().Where(p => p.Value.Type == JTokenType.String).Select(p => (string)p.Value))
                {
                    var matched = values.Distinct()
                        .SelectMany(v => new Regex(@"(?<![\p{L}\p{N}])" + Regex.Escape(v) + @"(?![\p{L}\p{N}])", ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None).Matches(text).Select(m => m.Value))
                        .Concat(FindPatterns(text, model.Prop("PatternSpotterPatterns"), entity).Select(f => text.Substring(f.Begin, f.End - f.Begin)));
                    foreach (var value in matched)
                    {
                        if (!found.TryGetValue(value, out var e)) e = (0, new HashSet<string>());
                        e.In.Add((string)n["UID"]);
                        found[value] = (e.Count + 1, e.In);
                    }
                }
            }
            return new JArray(found.OrderByDescending(kv => kv.Value.Count).Select(kv => new JObject
            {
                ["Entity"]    = kv.Key,
                ["EntityType"] = entity,
                ["Count"]     = kv.Value.Count,
                ["AppearsIn"] = new JArray(kv.Value.In),
            }));
        }

        private static object SetFlag(Call c, string flag, bool on)
        {
            Pipeline(c.State, c.Need("pipelineUID", "uid"))[flag] = on;
            return null;
        }

        private static string WordShape(string word) => new string(word.Select(ch => char.IsUpper(ch) ? 'X' : char.IsLower(ch) ? 'x' : char.IsDigit(ch) ? 'd' : ch).ToArray());

        /// <summary>The text's tokens: a run that starts and ends with a letter or digit (so "AB-1234" and "ada@acme.local" stay whole), or any other character alone.</summary>
        private static MatchCollection Tokenize(string text) => Regex.Matches(text ?? "", @"\w(?:\S*\w)?|\S[\uDC00-\uDFFF]?");

        /// <summary>
        /// Where pattern-spotter patterns match the text's tokens. Each pattern holds sequences of units; at each token the
        /// longest match of any sequence is taken, and the search goes on after it.
        /// </summary>
        internal static List<(int Begin, int End, string Entity)> FindPatterns(string text, JToken patterns, string entity)
        {
            var tokens = Tokenize(text).ToList();
            var sequences = (patterns as JArray ?? new JArray()).SelectMany(p => p.Prop("Patterns") as JArray ?? new JArray()).OfType<JArray>().Select(a => a.ToList()).ToList();
            var found = new List<(int, int, string)>();
            for (int at = 0; at < tokens.Count;)
            {
                var end = sequences.SelectMany(seq => Ends(seq, 0, tokens, at)).DefaultIfEmpty(at).Max();
                if (end > at) found.Add((tokens[at].Index, tokens[end - 1].Index + tokens[end - 1].Length, entity));
                at = Math.Max(end, at + 1);
            }
            return found;
        }

        /// <summary>The token positions where the units from <paramref name="u"/> on can end when they start at token <paramref name="at"/>.</summary>
        private static IEnumerable<int> Ends(List<JToken> units, int u, List<Match> tokens, int at)
        {
            if (u == units.Count)
            {
                yield return at;
                yield break;
            }
            var unit = units[u];
            var max = (int?)unit.Prop("MaxMatches") ?? 0;
            var most = unit.Str("Mode") != "Multiple" ? 1 : max > 0 ? max : tokens.Count;
            var n = 0;
            while (n < most && at + n < tokens.Count && Holds(unit, tokens[at + n].Value)) n++;
            for (; n >= (unit.Bool("Optional") ? 0 : 1); n--)
            {
                foreach (var end in Ends(units, u + 1, tokens, at + n)) yield return end;
            }
        }

        /// <summary>Whether a unit holds on a token: And and Or combine its two sides, Not negates it, and otherwise every kind set on it holds (a unit with none set holds on nothing).</summary>
        private static bool Holds(JToken unit, string token)
        {
            switch (unit.Str("Mode"))
            {
                case "And": return Holds(unit.Prop("LeftSide"), token) && Holds(unit.Prop("RightSide"), token);
                case "Or":  return Holds(unit.Prop("LeftSide"), token) || Holds(unit.Prop("RightSide"), token);
            }
            var kinds = (unit.Str("Type") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Where(k => k != "None").ToList();
            var holds = kinds.Count > 0 && kinds.All(k => Holds(k, unit, token));
            return unit.Str("Mode") == "Not" ? !holds : holds;
        }

        /// <summary>One kind of a unit on a token, computed from the token itself. Kinds that need a language model (part of speech, entity, lemma, morphology...) count as met.</summary>
        private static bool Holds(string kind, JToken u, string t)
        {
            var cmp = u.Bool("CaseSensitive") ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (kind)
            {
                case "Token": case "Word": return string.Equals(t, u.Str("Token"), cmp);
                case "Shape": case "Regex": case "RegexSingleToken": return u.Str("Shape") is string shape && (shape == WordShape(t) || shape == Regex.Replace(WordShape(t), @"(.)\1+", "$1"));
                case "Prefix": return t.StartsWith(u.Str("Prefix") ?? "", cmp);
                case "Suffix": return t.EndsWith(u.Str("Suffix") ?? "", cmp);
                case "Set": return u.Prop("Set").Strs().Any(x => string.Equals(x.Trim(), t, cmp));
                case "HasLength":
                    var (min, max) = ((int?)u.Prop("MinLength") ?? 0, (int?)u.Prop("MaxLength") ?? 0);
                    return t.Length >= min && (max <= 0 || t.Length <= max);
                case "ContainsChars":
                    var valid = string.Concat(u.Prop("ValidChars").Strs());
                    return t.All(ch => valid.Contains(ch.ToString(), cmp));
                case "IsDigit": return t.All(char.IsDigit);
                case "IsNumeric": return double.TryParse(t, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out _);
                case "HasNumeric": return t.Any(char.IsDigit);
                case "IsAlpha": return t.All(char.IsLetter);
                case "IsLetterOrDigit": return t.All(char.IsLetterOrDigit);
                case "IsEmoji": return t.Any(ch => char.IsSurrogate(ch) || char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.OtherSymbol);
                case "IsPunctuation": return t.All(char.IsPunctuation);
                case "IsLowerCase": return t.Any(char.IsLetter) && !t.Any(char.IsUpper);
                case "IsUpperCase": return t.Any(char.IsLetter) && !t.Any(char.IsLower);
                case "IsTitleCase": return char.IsUpper(t[0]) && !t.Skip(1).Any(char.IsUpper);
                case "LikeURL": return Regex.IsMatch(t, @"^(https?://|www\.)\S+$|^[\w-]+(\.[\w-]+)*\.[a-z]{2,}(/\S*)?$", RegexOptions.IgnoreCase);
                case "LikeEmail": return Regex.IsMatch(t, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
                case "IsOpeningParenthesis": return t is "(" or "[" or "{";
                case "IsClosingParenthesis": return t is ")" or "]" or "}";
                default: return true;
            }
        }

        /// <summary>A tokenised document of the text, with the spans found by patterns and the candidates found in it marked as entities.</summary>
        internal static JObject Annotate(string text, string language, List<(string Value, string Entity, string UID)> candidates, bool ignoreCase, List<(int Begin, int End, string Entity)> found)
        {
            text ??= "";
            var tokens = new JArray();
            foreach (Match m in Tokenize(text))
            {
                tokens.Add(new JObject { ["Value"] = m.Value, ["Begin"] = m.Index, ["End"] = m.Index + m.Length, ["Length"] = m.Length });
            }
            var spans = found.Select(f => (f.Begin, f.End, f.Entity, UID: (string)null)).ToList();
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var (value, entity, uid) in candidates.Where(x => !string.IsNullOrWhiteSpace(x.Value)).OrderByDescending(x => x.Value.Length))
            {
                int at = 0;
                while ((at = text.IndexOf(value, at, cmp)) >= 0)
                {
                    var end = at + value.Length;
                    bool wordStart = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
                    bool wordEnd = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                    bool overlaps = spans.Any(e => e.Begin < end && at < e.End);
                    if (wordStart && wordEnd && !overlaps) spans.Add((at, end, entity, uid));
                    at = end;
                }
            }
            var entities = spans.OrderBy(e => e.Begin).Select(e => new JObject
            {
                ["EntityType"]  = e.Entity,
                ["Value"]       = text.Substring(e.Begin, e.End - e.Begin),
                ["Begin"]       = e.Begin,
                ["End"]         = e.End,
                ["UID"]         = e.UID,
                ["IsNewEntity"] = e.UID == null,
            });
            return new JObject
            {
                ["Language"] = language ?? "Any",
                ["Text"]     = text,
                ["Spans"]    = new JArray(new JObject { ["Begin"] = 0, ["End"] = text.Length, ["Value"] = text, ["Tokens"] = tokens }),
                ["Tokens"]   = tokens,
                ["Entities"] = new JArray(entities),
            };
        }

        // synonyms -------------------------------------------------------------------------------------------------------

        private static JObject EmptySynonyms(string word) => new JObject
        {
            ["Word"]            = word,
            ["Synonyms"]        = new JArray(),
            ["Linked"]          = new JArray(),
            ["Alternates"]      = new JArray(),
            ["Blocked"]         = new JArray(),
            ["Possible"]        = new JArray(),
            ["UsersAlternates"] = new JObject(),
            ["UsersBlocked"]    = new JObject(),
        };

        private static string SynKey(string lang, string word) => (lang ?? "Any") + "|" + (word ?? "").ToLowerInvariant();

        internal static List<string> SynonymsOf(ServerState s, string word)
        {
            var w = (word ?? "").ToLowerInvariant();
            return Synonyms(s).All.Where(x => ((string)x["Word"] ?? "").ToLowerInvariant() == w)
                .SelectMany(x => x["Synonyms"].Strs().Concat(x["Alternates"].Strs())).Distinct().ToList();
        }

        private static double Similarity(string a, string b)
        {
            a = a.ToLowerInvariant(); b = b.ToLowerInvariant();
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return 1.0 - (double)d[a.Length, b.Length] / Math.Max(1, Math.Max(a.Length, b.Length));
        }

        private static void SynonymsMap(Routes r)
        {
            r.Api("Synonyms.SearchSynonyms", "GET", "synonyms/{lang}/{word}", c =>
            {
                var lang = c.Arg("lang", "language") ?? "Any";
                var word = c.Need("word");
                float.TryParse(c.Arg("tolerance"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var tol);
                var stored = Synonyms(c.State).Get(SynKey(lang, word));
                var result = stored != null ? (JObject)stored.DeepClone() : EmptySynonyms(word);
                // "possible" synonyms: known words spelt alike (the stand-in has no embeddings)
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var x in Synonyms(c.State).All) known.Add((string)x["Word"]);
                foreach (var n in Graph.Nodes(c.State).All)
                {
                    foreach (var t in Graph.Texts(n)) foreach (var w in Regex.Split(t ?? "", @"\W+")) if (w.Length > 2) known.Add(w);
                }
                known.Remove(word);
                // a synonym is linked when its own record lists the word back
                result["Linked"] = new JArray(result["Synonyms"].Strs().Where(x => Synonyms(c.State).Get(SynKey(lang, x))?["Synonyms"].Strs().Contains(word, StringComparer.OrdinalIgnoreCase) == true));
                var linked = new HashSet<string>(result["Synonyms"].Strs(), StringComparer.OrdinalIgnoreCase);
                var min = tol > 0 && tol <= 1 ? tol : 0.5;
                result["Possible"] = new JArray(known.Where(k => !linked.Contains(k))
                    .Select(k => (k, Sim: Similarity(word, k))).Where(x => x.Sim >= min).OrderByDescending(x => x.Sim).Take(20)
                    .Select(x => new JObject { ["Value"] = x.k, ["Score"] = Math.Round(x.Sim, 3) }));
                return result;
            });
            r.Api("Synonyms.PutSynonyms", "PUT", "synonyms/{lang}/{word}", c =>
            {
                var lang = c.Arg("lang", "language") ?? "Any";
                var word = c.Need("word");
                // the body is the record of the word linked to (its synonyms less itself, plus the word), or of the word when none is given
                var link = c.Arg("wordToLink");
                var owner = string.IsNullOrEmpty(link) ? word : link;
                var s = c.Dto("s", "settings", "synonyms") as JObject ?? EmptySynonyms(owner);
                var doc = EmptySynonyms(owner);
                foreach (var p in s.Properties()) doc[p.Name] = p.Value.DeepClone();
                doc["Word"] = owner;
                doc["Language"] = lang;
                doc["Possible"] = new JArray();
                doc["Linked"] = new JArray();
                doc["Synonyms"] = new JArray(doc["Synonyms"].Strs().Where(x => !string.Equals(x, owner, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase));
                Synonyms(c.State).Put(SynKey(lang, owner), doc);
                return null;
            });
            r.Api("Synonyms.FetchSynonyms", "GET", "synonyms/{lang}", c =>
            {
                var lang = c.Arg("lang", "language") ?? "Any";
                var filter = c.Arg("filter");
                var skip = c.Int("skip", 0);
                var take = c.Int("take", 10000);
                var pairs = Synonyms(c.State).All.Where(x => (string)x["Language"] == lang)
                    .SelectMany(x => x["Synonyms"].Strs().Select(y => (Word: (string)x["Word"], Synonym: y)))
                    .Where(p => string.IsNullOrEmpty(filter) || p.Word.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || p.Synonym.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Skip(skip).Take(take)
                    .Select(p => new JObject { ["Item1"] = p.Word, ["Item2"] = p.Synonym });
                return new JObject { ["Results"] = new JArray(pairs) };
            });
        }
    }
}
