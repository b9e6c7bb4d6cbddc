// Part of the server stand-in: custom endpoints, the code and query shells, code checks and completions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    internal static class CodeArea
    {
        internal static Store Endpoints(ServerState s) => s.Store("endpoints");

        /// <summary>
        /// The stand-in's compiler: unbalanced (), [] and {} are errors (strings, chars and comments are skipped).
        /// Lines and characters are 0-based.
        /// </summary>
        internal static JArray Errors(string code)
        {
            code ??= "";
            var errors = new JArray();
            var stack = new Stack<(char Ch, int Line, int Col)>();
            int line = 0, col = 0;
            const string open = "([{", close = ")]}";
            for (int i = 0; i < code.Length; i++)
            {
                char ch = code[i];
                if (ch == '/' && i + 1 < code.Length && code[i + 1] == '/')
                {
                    while (i < code.Length && code[i] != '\n') i++;
                    line++; col = 0;
                    continue;
                }
                if (ch == '/' && i + 1 < code.Length && code[i + 1] == '*')
                {
                    i += 2;
                    while (i < code.Length && !(code[i] == '*' && i + 1 < code.Length && code[i + 1] == '/'))
                    {
                        if (code[i] == '\n') { line++; col = 0; } else col++;
                        i++;
                    }
                    i++; col += 4;
                    continue;
                }
                if (ch == '"' || ch == '\'')
                {
                    int startLine = line, startCol = col;
                    bool verbatim = ch == '"' && i > 0 && code[i - 1] == '@';
                    i++; col++;
                    while (i < code.Length && code[i] != ch)
                    {
                        if (code[i] == '\\' && !verbatim) { i++; col++; }
                        else if (code[i] == '\n')
                        {
                            if (!verbatim) break;
                            line++; col = -1;
                        }
                        i++; col++;
                    }
                    if (i >= code.Length || code[i] != ch)
                    {
                        errors.Add(Error("Newline in constant", startLine, startCol, startLine, startCol + 1));
                        if (i < code.Length && code[i] == '\n') { line++; col = 0; }
                        continue;
                    }
                    col++;
                    continue;
                }
                if (open.IndexOf(ch) >= 0)
                {
                    stack.Push((ch, line, col));
                }
                else if (close.IndexOf(ch) >= 0)
                {
                    var expected = open[close.IndexOf(ch)];
                    if (stack.Count == 0 || stack.Peek().Ch != expected)
                    {
                        errors.Add(Error("Unexpected '" + ch + "'", line, col, line, col + 1));
                    }
                    else
                    {
                        stack.Pop();
                    }
                }
                if (ch == '\n') { line++; col = 0; } else col++;
            }
            foreach (var (ch, l, c) in stack.Reverse())
            {
                errors.Add(Error("'" + close[open.IndexOf(ch)] + "' expected: the '" + ch + "' opened here is never closed", l, c, l, c + 1));
            }
            return errors;
        }

        private static JObject Error(string message, int l1, int c1, int l2, int c2) => new JObject
        {
            ["Message"]  = message,
            ["Location"] = new JObject
            {
                ["Start"] = new JObject { ["Line"] = l1, ["Character"] = c1 },
                ["End"]   = new JObject { ["Line"] = l2, ["Character"] = c2 },
            },
        };

        /// <summary>
        /// The stand-in's runner. A graph query chain (StartAt("T"[, "key"...]), Out("T2"), Skip(n), Take(n), Emit("K"))
        /// is run over the store and answers {R:{K:[{U,T}]}, C:{}}; a return of a string literal answers that text;
        /// anything else answers an echo of the input.
        /// </summary>
        internal static object Run(ServerState s, string code, string input)
        {
            code ??= "";
            var startAt = Regex.Match(code, "StartAt\\(\\s*\"([^\"]+)\"((?:\\s*,\\s*\"[^\"]*\")*)\\s*\\)");
            if (startAt.Success)
            {
                var type = startAt.Groups[1].Value;
                var keys = Regex.Matches(startAt.Groups[2].Value, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
                var current = keys.Count > 0 ? keys.Select(k => Graph.FindByKey(s, type, k)).Where(n => n != null).ToList() : Graph.OfType(s, type).ToList();
                var rest = code.Substring(startAt.Index + startAt.Length);
                var emitted = new JObject();
                var counts = new JObject();
                foreach (Match step in Regex.Matches(rest, "\\.(Out|Skip|Take|Emit|EmitCount|Where)\\(\\s*([^)]*)\\)"))
                {
                    var arg = step.Groups[2].Value.Split(',')[0].Trim().Trim('"');
                    switch (step.Groups[1].Value)
                    {
                        case "Out":
                        {
                            var parts = step.Groups[2].Value.Split(',').Select(p => p.Trim().Trim('"')).ToArray();
                            var uids = new HashSet<string>(current.Select(n => (string)n["UID"]));
                            current = Graph.Edges(s).All
                                .Where(e => uids.Contains((string)e["From"]) && (parts.Length < 2 || parts[1].Length == 0 || (string)e["EdgeType"] == parts[1]))
                                .Select(e => Graph.Nodes(s).Get((string)e["To"]))
                                .Where(n => n != null && (parts[0].Length == 0 || (string)n["Type"] == parts[0]))
                                .GroupBy(n => (string)n["UID"]).Select(g => g.First()).ToList();
                            break;
                        }
                        case "Skip": current = current.Skip(int.TryParse(arg, out var sk) ? sk : 0).ToList(); break;
                        case "Take": current = current.Take(int.TryParse(arg, out var tk) ? tk : int.MaxValue).ToList(); break;
                        case "Where":
                        {
                            var text = Regex.Match(step.Groups[2].Value, "\"([^\"]*)\"");
                            if (text.Success) current = current.Where(n => Graph.Texts(n).Any(t => t != null && t.IndexOf(text.Groups[1].Value, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                            break;
                        }
                        case "Emit": emitted[arg.Length == 0 ? "N" : arg] = Emit(current); break;
                        case "EmitCount": counts[arg.Length == 0 ? "C" : arg] = current.Count; break;
                    }
                }
                if (emitted.Count == 0 && counts.Count == 0) emitted["N"] = Emit(current);
                return new JObject { ["R"] = emitted, ["C"] = counts };
            }
            var ret = Regex.Match(code, "return\\s+@?\"((?:[^\"\\\\]|\\\\.)*)\"\\s*;");
            if (ret.Success) return Regex.Unescape(ret.Groups[1].Value);
            var lines = code.Split('\n').Count(l => l.Trim().Length > 0);
            return string.IsNullOrEmpty(input) ? "Ran " + lines + " line" + (lines == 1 ? "" : "s") + " of code" : input;
        }

        private static JArray Emit(IEnumerable<JObject> nodes) => new JArray(nodes.Select(n => new JObject { ["U"] = n["UID"], ["T"] = n["Type"] }));

        private static object Execute(Call c)
        {
            var code = c.Text ?? "";
            var errors = Errors(code);
            if (errors.Count > 0) return new JObject { ["Success"] = false, ["Result"] = (string)errors[0]["Message"], ["Errors"] = errors };
            var result = Run(c.State, code, null);
            c.State.AddLog(2, "Executed " + code.Length + " characters of code");
            return new JObject { ["Success"] = true, ["Result"] = Json.From(result), ["Errors"] = null };
        }

        private static object ResultsFile(Call c)
        {
            var code = c.Text ?? "";
            var errors = Errors(code);
            if (errors.Count > 0) throw new ApiError((string)errors[0]["Message"]);
            var result = Json.From(Run(c.State, code, null));
            if (result is JObject o && o["R"] is JObject r)
            {
                // the file holds the emitted nodes themselves
                var nodes = new JObject();
                foreach (var p in r.Properties()) nodes[p.Name] = new JArray(((JArray)p.Value).Select(e => (JToken)Graph.Nodes(c.State).Get((string)e["U"])).Where(n => n != null));
                result = nodes;
            }
            return new FileAnswer("results.json", "application/json", result.ToString(Formatting.Indented));
        }

        private static JObject EndpointByPath(ServerState s, string path) =>
            Endpoints(s).All.FirstOrDefault(e => string.Equals(e.Str("EndpointPath")?.Trim('/'), path?.Trim('/'), StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiError("There is no endpoint " + path, 404);

        private static string RunEndpoint(Call c)
        {
            if (!c.State.License.Has("CustomAPI")) throw new ApiError("Your licence does not include CustomAPI", 402);
            var ep = EndpointByPath(c.State, c.Need("path"));
            if (!ep.Bool("SuccessfullyPrecompiled"))
            {
                var message = "The endpoint " + ep.Str("EndpointPath") + " did not compile: " + (string)Errors(ep.Str("Code"))[0]?["Message"];
                Exception(c.State, ep, "CompilationException", message);
                throw new ApiError(message, 500);
            }
            var result = Run(c.State, ep.Str("Code"), c.Text ?? c.Body?.ToString(Formatting.None));
            c.Http.Response.Headers["X-Status"] = Uri.EscapeDataString("Running " + ep.Str("EndpointPath")) + "|" + Uri.EscapeDataString("Done");
            c.State.AddLog(2, "Endpoint " + ep.Str("EndpointPath") + " ran");
            return result is string str ? str : Json.From(result).ToString(Formatting.None);
        }

        private static void Exception(ServerState s, JObject ep, string type, string message)
        {
            var list = ep["Exceptions"] as JArray ?? (JArray)(ep["Exceptions"] = new JArray());
            list.Add(new JObject
            {
                ["UID"] = s.NewUID128(), ["Type"] = "_Exception", ["Timestamp"] = Graph.Now(),
                ["ExceptionType"] = type, ["Message"] = message, ["StackTrace"] = "at " + ep.Str("EndpointPath") + "(line 1)",
            });
        }

        private static JObject PublicView(JObject ep)
        {
            var v = (JObject)ep.DeepClone();
            v.Remove("Exceptions");
            return v;
        }

        private static JObject CreateEndpoint(ServerState s, JToken req)
        {
            var path = req.Str("EndpointPath")?.Trim().Trim('/');
            if (string.IsNullOrWhiteSpace(path)) throw new ApiError("An endpoint needs a path");
            if (!Regex.IsMatch(path, "^[A-Za-z0-9_\\-/\\.]+$")) throw new ApiError("The endpoint path '" + path + "' may only hold letters, digits, '-', '_', '.' and '/'");
            var code = req.Str("Code") ?? "";
            var errors = Errors(code);
            foreach (var old in Endpoints(s).All.Where(e => string.Equals(e.Str("EndpointPath"), path, StringComparison.OrdinalIgnoreCase)).Select(e => (string)e["UID"]).ToList())
            {
                Endpoints(s).Remove(old);
            }
            var uid = s.NewUID128();
            Endpoints(s).Put(uid, new JObject
            {
                ["UID"]                        = uid,
                ["EndpointPath"]               = path,
                ["Code"]                       = code,
                ["SuccessfullyPrecompiled"]    = errors.Count == 0,
                ["AdminOnly"]                  = req.Bool("AdminOnly"),
                ["AllowUnauthenticatedAccess"] = req.Bool("AllowUnauthenticatedAccess"),
                ["UseSimpleInterface"]         = req.Bool("UseSimpleInterface"),
                ["CacheDurationInSeconds"]     = (uint?)req.Prop("CacheDurationInSeconds") ?? 0,
                ["RunSyncWithRequest"]         = req.Bool("RunSyncWithRequest"),
            });
            return new JObject { ["Success"] = errors.Count == 0, ["Errors"] = errors, ["UID"] = uid };
        }

        internal static void Map(Routes r)
        {
            // endpoints ------------------------------------------------------------------------------------------------
            r.Api("Endpoints.List", "GET", "endpoints", c => new JObject { ["Endpoints"] = new JArray(Endpoints(c.State).All.Select(PublicView)) });
            r.Api("Endpoints.Get", "GET", "endpoints/{uid}", c => PublicView(Endpoints(c.State).Get(c.Need("uid")) ?? throw new ApiError("Unknown endpoint", 404)));
            r.Api("Endpoints.Delete", "DELETE", "endpoints/{uid}", c =>
            {
                if (!Endpoints(c.State).Remove(c.Need("uid"))) throw new ApiError("Unknown endpoint", 404);
                return null;
            });
            r.Api("Endpoints.CreateCodeEndpointAsync", "POST", "endpoints/create", c =>
            {
                if (!c.State.License.Has("CustomAPI")) throw new ApiError("Your licence does not include CustomAPI", 402);
                return CreateEndpoint(c.State, c.Dto("request") ?? throw new ApiError("Expected the endpoint"));
            });
            r.Api("Endpoints.GetErrors", "POST", "endpoints/geterrors", c => Errors(c.Text));
            r.Api("Endpoints.CallAsync", "POST", "endpoints/run/{**path}", c => new TextAnswer(RunEndpoint(c)));
            r.Post("endpoints/token/run/{**path}", c => new TextAnswer(RunEndpoint(c)));
            r.Post("cce/run/{**path}", c => new FileAnswer("results.json", "application/json", RunEndpoint(c)));
            r.Post("cce/token/run/{**path}", c => new FileAnswer("results.json", "application/json", RunEndpoint(c)));
            r.Get("cce/json/download/{token}", c =>
            {
                AdminArea.CheckToken(c);
                var all = new JArray(Endpoints(c.State).All.Select(PublicView));
                return new FileAnswer("endpoints.json", "application/json", all.ToString(Formatting.Indented));
            });
            r.Post("cce/import", c =>
            {
                var (name, bytes) = c.File();
                var json = Json.Parse(Encoding.UTF8.GetString(bytes)) ?? throw new ApiError("The file " + name + " is not JSON");
                var list = json is JArray a ? a : json.Prop("Endpoints") as JArray ?? new JArray(json);
                var ids = new List<string>();
                foreach (var ep in list.OfType<JObject>()) ids.Add((string)CreateEndpoint(c.State, ep)["UID"]);
                return string.Join(",", ids);
            });
            r.Get("cce/get/{uid}/exceptions", c =>
            {
                var ep = Endpoints(c.State).Get(c.Need("uid")) ?? throw new ApiError("Unknown endpoint", 404);
                return new JObject { ["Exceptions"] = ep["Exceptions"]?.DeepClone() ?? new JArray() };
            });

            // shells ---------------------------------------------------------------------------------------------------
            r.Post("code", Execute);
            r.Post("query", Execute);
            r.Post("code/resultsonly", ResultsFile);
            r.Post("query/resultsonly", ResultsFile);
            r.Post("code/geterrors", c => Errors(c.Text));
            r.Post("query/geterrors", c => Errors(c.Text));
            r.Post("scheduling/codetask/geterrors", c => Errors(c.Text));
            r.Post("code/autocomplete/code", c =>
            {
                var req = c.Body ?? new JObject();
                var code = req.Str("Code") ?? "";
                var pos = Math.Max(0, Math.Min(code.Length, (int?)req.Prop("Position") ?? code.Length));
                var start = pos;
                while (start > 0 && (char.IsLetterOrDigit(code[start - 1]) || code[start - 1] == '_')) start--;
                var prefix = code.Substring(start, pos - start);
                var inString = code.Substring(0, start).Count(ch => ch == '"') % 2 == 1;
                var items = new List<(string Label, int Kind, string Detail)>();
                foreach (var schema in Graph.Schemas(c.State).All)
                {
                    items.Add((schema.Str("Name"), 5, schema.Str("Type") + " type"));
                    foreach (var f in (schema["Fields"] as JArray ?? new JArray()).OfType<JObject>()) items.Add((f.Str("Name"), 3, schema.Str("Name") + "." + f.Str("Name") + " (" + f.Str("Type") + ")"));
                }
                if (!inString)
                {
                    foreach (var m in new[] { "StartAt", "Out", "Skip", "Take", "Emit", "EmitCount", "Where", "Q" }) items.Add((m, 0, "query method"));
                    if (c.Flag("isEndpoint")) foreach (var m in new[] { "Body", "Graph", "Return" }) items.Add((m, 4, "endpoint context"));
                }
                return items.Where(i => i.Label != null && i.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(i => i.Label).Select(g => g.First())
                    .OrderBy(i => i.Label, StringComparer.OrdinalIgnoreCase)
                    .Select((i, n) => new JObject
                    {
                        ["label"] = i.Label, ["kind"] = i.Kind, ["detail"] = i.Detail, ["insertText"] = i.Label, ["sortText"] = n.ToString("0000"),
                        ["documentation"] = new JObject { ["value"] = i.Detail, ["isTrusted"] = true }, ["preselect"] = n == 0, ["insertTextRules"] = 0,
                    }).ToList();
            });
        }
    }
}
