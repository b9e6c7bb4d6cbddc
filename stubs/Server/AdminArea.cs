// Part of the server stand-in: signed-in user, interface settings, licence, single sign-on, tokens, files, apps, website and downloads.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    internal static class AdminArea
    {
        private static readonly string[] SsoProviders = { "saml", "google", "microsoft", "okta", "auth0" };

        internal static void Seed(ServerState s)
        {
            var types = s.Store("file-types");
            foreach (var (ext, desc, on) in new[]
            {
                (".pdf", "PDF documents", true), (".docx", "Word documents", true), (".xlsx", "Excel workbooks", true),
                (".pptx", "PowerPoint presentations", true), (".txt", "Text files", true), (".html", "Web pages", true),
                (".eml", "E-mail messages", true), (".msg", "Outlook messages", true), (".png", "PNG images", false), (".jpg", "JPEG images", false),
            })
            {
                types.Put(ext, new JObject { ["Extension"] = ext, ["Description"] = desc, ["Enabled"] = on });
            }
            var apps = s.Store("apps");
            foreach (var (name, url, allowed, generic, export) in new[]
            {
                ("Office add-in", "https://office.local/addin", true, false, true),
                ("Browser extension", "chrome-extension://local-extension", true, true, false),
            })
            {
                var uid = s.NewUID128();
                apps.Put(uid, new JObject { ["UID"] = uid, ["Name"] = name, ["Url"] = url, ["Allowed"] = allowed, ["Generic"] = generic, ["Export"] = export });
            }
        }

        /// <summary>A message for the websocket stand-in (polled through websocket/messages).</summary>
        internal static void Push(ServerState s, string type, object data)
        {
            var list = s.Doc<JArray>("socket-messages", () => new JArray());
            var id = list.Count == 0 ? 1 : (long)list.Last()["ID"] + 1;
            list.Add(new JObject { ["ID"] = id, ["Type"] = type, ["Data"] = Json.From(data) });
        }

        /// <summary>A one-time token for a download URL (answered as plain text).</summary>
        private static TextAnswer NewDownloadToken(Call c)
        {
            var token = c.State.NewUID128();
            c.State.Store("download-tokens").Put(token, new JObject { ["Token"] = token, ["Created"] = Graph.Now() });
            return new TextAnswer(token);
        }

        /// <summary>Checks (and uses up) the download token in the route.</summary>
        internal static void CheckToken(Call c)
        {
            var token = c.Arg("token");
            if (!c.State.Store("download-tokens").Remove(token) && !ApiTokenValid(c.State, token)) throw new ApiError("Invalid or expired download token", 401);
        }

        private static bool ApiTokenValid(ServerState s, string token) => token != null && s.Store("tokens").All.Any(t => (string)t["Secret"] == token);

        private static void NeedFeature(ServerState s, string feature)
        {
            if (!s.License.Has(feature)) throw new ApiError("Your licence does not include " + feature, 402);
        }

        private static JObject InterfaceSettings(ServerState s)
        {
            var features = s.License.ToInfo()["Features"];
            var sources = new List<string> { "Files" };
            sources.AddRange(SchedulingArea.Tasks(s).All.Select(t => (string)t["Name"]));
            return new JObject
            {
                ["AppName"]                         = (string)s.Doc("app-name", () => "Workspace"),
                ["Features"]                        = features,
                ["AvailableSources"]                = new JArray(sources.Distinct()),
                ["WorkspaceSourcesDisplaySettings"] = s.Doc<JObject>("sources-display", () => new JObject()),
                ["HasIssues"]                       = false,
                ["HasTickets"]                      = false,
            };
        }

        internal static void Map(Routes r)
        {
            // user and interface ---------------------------------------------------------------------------------------
            r.Get("user/me", c => new JObject
            {
                ["UID"]     = c.State.User.UID,
                ["Name"]    = c.State.User.FirstName + " " + c.State.User.LastName,
                ["Email"]   = c.State.User.Email,
                ["IsAdmin"] = c.State.User.IsAdmin,
                ["UserName"] = c.State.User.UserName,
            });
            r.Get("ui/settings", c => InterfaceSettings(c.State));
            r.Api("UI.SetWorkspaceSourcesDisplaySettings", "POST", "ui/sources-display", c =>
            {
                var all = c.Dto("all") as JObject ?? throw new ApiError("Expected a dictionary of source display settings");
                var stored = new JObject();
                foreach (var p in all.Properties())
                {
                    var v = (JObject)(p.Value as JObject ?? new JObject()).DeepClone();
                    v["SourceName"] = v.Str("SourceName") ?? p.Name;
                    // a null DisplayName or ImageUrl resets that part; a setting with neither is dropped
                    if (v.Str("DisplayName") == null && v.Str("ImageUrl") == null) continue;
                    stored[p.Name] = v;
                }
                c.State.SetDoc("sources-display", stored);
                return null;
            });
            r.Post("ui/sources-display/image", c =>
            {
                var (name, bytes) = c.File();
                if (bytes.Length == 0) throw new ApiError("No image was sent");
                var id = c.State.NewUID128();
                c.State.Store("files").Put("source-image:" + id, new JObject
                {
                    ["Name"] = id, ["FileName"] = name, ["Source"] = c.Arg("source"), ["Size"] = bytes.Length, ["Bytes"] = Convert.ToBase64String(bytes),
                });
                var imageUrl = c.Http.Request.Scheme + "://" + c.Http.Request.Host + "/api/ui/sources-display/image/" + id;
                // the uploaded image becomes the source's display image (the page only reloads its settings)
                var source = c.Arg("source");
                if (!string.IsNullOrWhiteSpace(source))
                {
                    var display = c.State.Doc<JObject>("sources-display", () => new JObject());
                    var entry = display[source] as JObject ?? new JObject { ["SourceName"] = source };
                    entry["ImageUrl"] = imageUrl;
                    display[source] = entry;
                }
                return imageUrl;
            });
            r.Get("ui/sources-display/image/{id}", c => StoredFile(c.State, "source-image:" + c.Need("id")));
            GraphArea.HolderDoc(r, "UI.GetOptions", "UI.SaveOptions", "ui/options", () => new JArray
            {
                Holder.Setting("ShowSearchHistory", "bool", "True"),
                Holder.Setting("DefaultResultsView", "enum", "List", "List", null, new[] { "List", "Grid", "Table" }),
                Holder.Setting("EnableChat", "bool", "False"),
                Holder.Setting("WelcomeMessage", "string", ""),
            });

            r.Get("websocket/messages", c =>
            {
                long.TryParse(c.Arg("since"), out var since);
                return new JArray(c.State.Doc<JArray>("socket-messages", () => new JArray()).Where(m => (long)m["ID"] > since));
            });

            // licence: a trial with every feature off; every licence sent is refused ----------------------------------------
            r.Api("License.GetLicenseInformation", "GET", "license", c => c.State.License.ToInfo());
            r.Api("License.CheckLicense", "POST", "license/check", c => throw RefuseLicense(c));
            r.Api("License.SetLicense", "POST", "license", c => throw RefuseLicense(c));
            r.Api("License.ResetLicense", "DELETE", "license", c => c.State.License.Reset());

            // single sign-on -------------------------------------------------------------------------------------------
            r.Api("SAML.GetConfiguration", "GET", "sso/saml", c =>
            {
                var cfg = c.State.Store("sso").Get("saml");
                return new JObject
                {
                    ["Provider"]       = cfg?.Str("Provider") ?? "",
                    ["Application"]    = cfg?.Str("Application") ?? "",
                    ["Endpoint"]       = cfg?.Str("Endpoint") ?? "",
                    ["HasCertificate"] = c.State.Store("files").Has("saml-certificate"),
                };
            });
            r.Api("SAML.Configure", "POST", "sso/saml", c =>
            {
                NeedFeature(c.State, "SSO");
                var b = c.Body ?? new JObject();
                if (string.IsNullOrWhiteSpace(b.Str("Endpoint")))
                {
                    c.State.Store("sso").Remove("saml");
                    return null;
                }
                c.State.Store("sso").Put("saml", new JObject { ["Provider"] = b.Str("Provider"), ["Application"] = b.Str("Application"), ["Endpoint"] = b.Str("Endpoint") });
                return null;
            });
            r.Api("SAML.UploadCertificate", "POST", "sso/saml/certificate", c =>
            {
                NeedFeature(c.State, "SSO");
                var (name, bytes) = c.File();
                if (bytes.Length == 0) throw new ApiError("No certificate was sent");
                c.State.Store("files").Put("saml-certificate", new JObject { ["Name"] = "saml-certificate", ["FileName"] = name, ["Size"] = bytes.Length, ["Bytes"] = Convert.ToBase64String(bytes) });
                return null;
            });
            r.Api("SAML.RemoveCertificate", "DELETE", "sso/saml/certificate", c =>
            {
                if (!c.State.Store("files").Remove("saml-certificate")) throw new ApiError("There is no certificate", 404);
                return null;
            });
            OpenId(r, "GoogleLogin", "google", new[] { "ClientID", "RestrictToEmailDomain" }, "ClientID");
            OpenId(r, "MicrosoftLogin", "microsoft", new[] { "TenantID", "ClientID" }, "TenantID", "ClientID");
            OpenId(r, "OktaLogin", "okta", new[] { "Domain", "AuthorizationServerName", "ClientID" }, "Domain", "ClientID");
            OpenId(r, "Auth0Login", "auth0", new[] { "Domain", "AuthorizationServerName", "ClientID" }, "Domain", "ClientID");

            // tokens ---------------------------------------------------------------------------------------------------
            r.Api("Tokens.CreateForLibrary", "POST", "tokens/library", c =>
            {
                var name = c.Arg("name");
                if (string.IsNullOrWhiteSpace(name)) throw new ApiError("A token needs a name");
                var uid = c.State.NewUID128();
                var secret = "tok_" + c.State.NewUID128() + c.State.NewUID128();
                c.State.Store("tokens").Put(uid, new JObject { ["UID"] = uid, ["Name"] = name, ["Scope"] = "API", ["Created"] = Graph.Now(), ["Secret"] = secret });
                return secret;
            });
            r.Get("tokens", c => c.State.Store("tokens").All.Select(t => new JObject { ["UID"] = t["UID"], ["Name"] = t["Name"], ["Scope"] = t["Scope"], ["Created"] = t["Created"] }).ToList());
            r.Delete("tokens/{uid}", c =>
            {
                if (!c.State.Store("tokens").Remove(c.Need("uid"))) throw new ApiError("Unknown token", 404);
                return null;
            });
            r.Api("OAuth.GetCuriosityAuthUrl", "GET", "oauth/auth-url/{type}", c => "#/admin/workspace-integrations?connected=" + Uri.EscapeDataString(c.Need("type", "scheduledTaskTypeName")));

            // settings pages kept as SettingsHolders -------------------------------------------------------------------
            SecretHolder(r, "ai/settings", () => new JArray
            {
                Holder.Setting("Provider", "enum", "None", "None", "Which AI provider answers the assistant", new[] { "None", "OpenAI", "AzureOpenAI", "Ollama" }),
                Holder.Setting("Endpoint", "string", ""),
                Holder.Setting("Model", "string", ""),
                Holder.Setting("Password", "string", "", "", "The API key of the provider"),
                Holder.Setting("SystemPromptTemplate", "string", "You are a helpful assistant for {AppName}."),
            });
            SecretHolder(r, "user/preferences", () => new JArray
            {
                Holder.Setting("DisplayName", "string", "Admin Local"),
                Holder.Setting("Language", "enum", "English", "English", null, new[] { "English", "German", "French", "Spanish", "Portuguese", "Italian", "Dutch" }),
                Holder.Setting("EmailNotifications", "bool", "True"),
                Holder.Setting("ResultsPerPage", "int", "20"),
            });
            SecretHolder(r, "files/processing-settings", () => Holder.New(
                ("ProcessFiles", "bool", "True"), ("Schedule", "string", "0 * * * *"), ("MaximumFileSizeInMB", "int", "100"), ("ExtractText", "bool", "True")));
            SecretHolder(r, "files/ai-settings", () => Holder.New(
                ("DescribeImages", "bool", "False"), ("SummarizeDocuments", "bool", "False"), ("OCRScannedDocuments", "bool", "False"),
                ("PromptTemplate", "string", "Summarize the document {FileName} in three sentences.")));

            // files ----------------------------------------------------------------------------------------------------
            r.Get("files/types", c => c.State.Store("file-types").All.ToList());
            r.Post("files/types/{extension}", c =>
            {
                var ext = c.Need("extension");
                if (!ext.StartsWith(".")) ext = "." + ext;
                var t = c.State.Store("file-types").Get(ext.ToLowerInvariant()) ?? throw new ApiError("Unknown file type " + ext, 404);
                t["Enabled"] = c.Flag("enabled");
                return null;
            });
            r.Get("files/queue", c => c.State.Store("file-queue").All.ToList());
            r.Post("files/upload", c =>
            {
                var (name, bytes) = c.File();
                if (string.IsNullOrEmpty(name)) throw new ApiError("No file was sent");
                var ext = Path.GetExtension(name).ToLowerInvariant();
                var text = ext == ".txt" || ext == ".html" || ext == ".csv" || ext == ".md" || ext == ".json" ? Encoding.UTF8.GetString(bytes) : "";
                var node = Graph.NewNode(c.State, "_FileEntry", new Dictionary<string, JToken>
                {
                    ["FileName"] = name, ["Size"] = bytes.Length, ["Extension"] = ext, ["Content"] = text,
                });
                var uid = (string)node["UID"];
                c.State.Store("files").Put(uid, new JObject { ["Name"] = uid, ["FileName"] = name, ["Size"] = bytes.Length, ["Bytes"] = Convert.ToBase64String(bytes) });
                var settings = c.State.Doc("files/processing-settings", () => new JArray());
                var process = !string.Equals(Holder.Get(settings, "ProcessFiles"), "False", StringComparison.OrdinalIgnoreCase);
                var type = c.State.Store("file-types").Get(ext);
                if (process && type != null && type.Bool("Enabled"))
                {
                    c.State.Store("file-queue").Put(uid, new JObject { ["FileName"] = name, ["Status"] = "Queued", ["Queued"] = Graph.Now() });
                }
                c.State.AddLog(2, "Uploaded " + name + " (" + bytes.Length + " bytes)");
                return uid;
            });

            // connected apps -------------------------------------------------------------------------------------------
            r.Get("apps", c =>
            {
                bool? Opt(string n) => bool.TryParse(c.Arg(n), out var b) ? b : (bool?)null;
                var generic = Opt("generic");
                var export = Opt("export");
                var allowed = Opt("allowed");
                return c.State.Store("apps").All
                    .Where(a => allowed != true || a.Bool("Allowed"))
                    .Where(a => generic != false || !a.Bool("Generic"))
                    .Where(a => export != false || !a.Bool("Export"))
                    .ToList();
            });
            r.Post("apps", c =>
            {
                var b = c.Body as JObject ?? throw new ApiError("Expected an app");
                if (string.IsNullOrWhiteSpace(b.Str("Name"))) throw new ApiError("An app needs a Name");
                var uid = c.State.NewUID128();
                var app = new JObject { ["UID"] = uid, ["Name"] = b.Str("Name"), ["Url"] = b.Str("Url"), ["Allowed"] = b.Bool("Allowed", true), ["Generic"] = b.Bool("Generic"), ["Export"] = b.Bool("Export") };
                c.State.Store("apps").Put(uid, app);
                return uid;
            });
            r.Delete("apps/{uid}", c =>
            {
                if (!c.State.Store("apps").Remove(c.Need("uid"))) throw new ApiError("Unknown app", 404);
                return null;
            });

            // custom website -------------------------------------------------------------------------------------------
            r.Post("website/reset", c =>
            {
                NeedFeature(c.State, "CustomFrontEnd");
                c.State.Store("website").Clear();
                return "Reset to the default front end";
            });
            r.Get("website/template", c =>
            {
                var files = new Dictionary<string, string>
                {
                    ["index.html"] = "<!DOCTYPE html>\n<html><head><title>" + (string)c.State.Doc("app-name", () => "Workspace") + "</title><link rel=\"stylesheet\" href=\"app.css\"></head><body><div id=\"app\"></div><script src=\"app.js\"></script></body></html>\n",
                    ["app.css"] = (string)c.State.Doc("graph/extra-css", () => "") ?? "",
                    ["app.js"] = "// front-end code\n",
                    ["README.md"] = "Front-end template for " + c.State.User.Email + "\n",
                };
                foreach (var f in c.State.Store("website").All) files[(string)f["Name"]] = Encoding.UTF8.GetString(Convert.FromBase64String((string)f["Bytes"]));
                return new FileAnswer("front-end-template.zip", "application/zip", Zip(files));
            });
            r.Post("website/upload", c => Website(c, true));
            r.Post("website/patch", c => Website(c, false));
            r.Get("website/files", c => c.State.Store("website").All.Select(f => new JObject { ["Name"] = f["Name"], ["Size"] = f["Size"] }).ToList());

            // templates for the client libraries -------------------------------------------------------------------------
            r.Get("lib/v2/template/{language}", c =>
            {
                var lang = c.Need("language").ToLowerInvariant();
                var address = c.Arg("frontEndAddress") ?? "http://localhost";
                switch (lang)
                {
                    case "csharp":
                        return new FileAnswer("csharp-template.zip", "application/zip", Zip(new Dictionary<string, string>
                        {
                            ["Program.cs"] = "// connects to " + address + "\nvar server = \"" + address + "\";\nConsole.WriteLine(server);\n",
                            ["Library.csproj"] = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType></PropertyGroup></Project>\n",
                        }));
                    case "python":
                        return new FileAnswer("python-template.zip", "application/zip", Zip(new Dictionary<string, string>
                        {
                            ["main.py"] = "# connects to " + address + "\nSERVER = \"" + address + "\"\nprint(SERVER)\n",
                            ["requirements.txt"] = "requests\n",
                        }));
                    default:
                        throw new ApiError("No template for " + lang, 404);
                }
            });

            // download tokens and graph dumps ----------------------------------------------------------------------------
            r.Get("endpoints/json/download/token", NewDownloadToken);
            r.Get("cce/json/download/token", NewDownloadToken);
            r.Get("dump/token", NewDownloadToken);
            r.Get("dump/json/filescount", c => DumpFiles(c.State) + "");
            r.Get("dump/json/download/{fileCount}/{fileID}/{token}", c =>
            {
                CheckToken(c);
                var count = Math.Max(1, c.Int("fileCount", 1));
                var id = c.Int("fileID", 0);
                var nodes = Graph.Nodes(c.State).All.ToList();
                var per = (nodes.Count + count - 1) / count;
                var part = nodes.Skip(id * per).Take(per);
                var edges = id == 0 ? Graph.Edges(c.State).All : Enumerable.Empty<JObject>();
                var json = new JObject { ["Nodes"] = new JArray(part), ["Edges"] = new JArray(edges) };
                return new FileAnswer("graph-" + (id + 1) + "-of-" + count + ".json", "application/json", json.ToString(Formatting.Indented));
            });
        }

        /// <summary>A stored upload served back (images, logo).</summary>
        internal static FileAnswer StoredFile(ServerState s, string key)
        {
            var f = s.Store("files").Get(key) ?? throw new ApiError("No such file", 404);
            var name = f.Str("FileName") ?? "file";
            var ext = Path.GetExtension(name).ToLowerInvariant();
            var type = ext == ".svg" ? "image/svg+xml" : ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".gif" ? "image/gif" : "application/octet-stream";
            return new FileAnswer(name, type, Convert.FromBase64String(f.Str("Bytes")));
        }

        private static int DumpFiles(ServerState s) => Math.Max(1, (Graph.Nodes(s).Count + 999) / 1000);

        private static Exception RefuseLicense(Call c)
        {
            var token = c.Body.Str("LicenseToken");
            if (string.IsNullOrWhiteSpace(token)) return new ApiError("Invalid license: no licence token was given");
            return new ApiError("Invalid license: this server accepts no licence (the licence token for '" + (c.Body.Str("LicensedTo") ?? "") + "' was refused)");
        }

        private static void OpenId(Routes r, string area, string provider, string[] fields, params string[] required)
        {
            r.Api(area + ".GetConfiguration", "GET", "sso/" + provider, c =>
            {
                var cfg = c.State.Store("sso").Get(provider);
                var o = new JObject();
                foreach (var f in fields) o[f] = cfg?.Str(f) ?? "";
                o["ServerHasClientSecret"] = !string.IsNullOrEmpty(cfg?.Str("ClientSecret"));
                return o;
            });
            r.Api(area + ".Configure", "POST", "sso/" + provider, c =>
            {
                NeedFeature(c.State, "SSO");
                var b = c.Body ?? new JObject();
                if (required.Any(f => string.IsNullOrWhiteSpace(b.Str(f))))
                {
                    c.State.Store("sso").Remove(provider);
                    return null;
                }
                var old = c.State.Store("sso").Get(provider);
                var cfg = new JObject();
                foreach (var f in fields) cfg[f] = b.Str(f) ?? "";
                var secret = b.Str("ClientSecret");
                cfg["ClientSecret"] = string.IsNullOrEmpty(secret) ? old?.Str("ClientSecret") ?? "" : secret;
                c.State.Store("sso").Put(provider, cfg);
                return null;
            });
        }

        /// <summary>A SettingsHolder page: GET returns it (a Password is never returned), POST stores it (an empty Password keeps the old one).</summary>
        private static void SecretHolder(Routes r, string path, Func<JArray> seed)
        {
            r.Get(path, c =>
            {
                var h = Holder.Copy(c.State.Doc(path, () => seed()));
                foreach (var item in Holder.Items(h).Where(i => string.Equals(i.Str("Name"), "Password", StringComparison.OrdinalIgnoreCase)))
                {
                    item["HelpMessage"] = string.IsNullOrEmpty(item.Str("Value")) ? item.Str("HelpMessage") : "A key is stored; leave empty to keep it";
                    item["Value"] = "";
                }
                return h;
            });
            r.Post(path, c =>
            {
                var h = c.Dto("settings") ?? throw new ApiError("Expected a SettingsHolder");
                var old = c.State.Doc(path, () => seed());
                var copy = h.DeepClone();
                foreach (var item in Holder.Items(copy))
                {
                    if (string.Equals(item.Str("Name"), "Password", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(item.Str("Value")))
                    {
                        item["Value"] = Holder.Get(old, "Password") ?? "";
                    }
                }
                c.State.SetDoc(path, copy);
                return null;
            });
        }

        private static object Website(Call c, bool replace)
        {
            NeedFeature(c.State, "CustomFrontEnd");
            var (name, bytes) = c.File();
            if (bytes.Length == 0) throw new ApiError("No file was sent");
            var site = c.State.Store("website");
            if (replace) site.Clear();
            int n = 0;
            try
            {
                using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
                foreach (var e in zip.Entries.Where(e => e.Length > 0 || !e.FullName.EndsWith("/")))
                {
                    using var ms = new MemoryStream();
                    using (var es = e.Open()) es.CopyTo(ms);
                    site.Put(e.FullName, new JObject { ["Name"] = e.FullName, ["Size"] = ms.Length, ["Bytes"] = Convert.ToBase64String(ms.ToArray()) });
                    n++;
                }
            }
            catch (InvalidDataException)
            {
                throw new ApiError("The file " + name + " is not a zip archive");
            }
            return (replace ? "Uploaded " : "Patched ") + n + " files";
        }

        internal static byte[] Zip(Dictionary<string, string> files)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var kv in files)
                {
                    var e = zip.CreateEntry(kv.Key);
                    using var w = new StreamWriter(e.Open(), new UTF8Encoding(false));
                    w.Write(kv.Value);
                }
            }
            return ms.ToArray();
        }
    }
}
