// Part of the server stand-in: start/stop of the in-memory back end (Kestrel on 127.0.0.1) and the routing helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ServerStub
{
    /// <summary>The running back-end stand-in. Start() binds a free port on 127.0.0.1; State holds everything in memory.</summary>
    public sealed class Server : IDisposable
    {
        private readonly WebApplication _app;

        public string Url { get; }
        public ServerState State { get; }

        /// <summary>Every request answered, as "VERB /api/path STATUS" (newest last), for tests and debugging.</summary>
        public IReadOnlyList<string> RequestLog
        {
            get { lock (_requestLog) return _requestLog.ToList(); }
        }

        private readonly List<string> _requestLog;

        private Server(WebApplication app, string url, ServerState state, List<string> requestLog)
        {
            _app        = app;
            Url         = url;
            State       = state;
            _requestLog = requestLog;
        }

        public static Server Start() => Start(new ServerState());

        public static Server Start(ServerState state)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, 0);
                k.Limits.MaxRequestBodySize = null;
            });
            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);

            var app = builder.Build();
            var requestLog = new List<string>();
            var routes = new Routes(state) { Log = requestLog };
            Areas.MapAll(routes);
            routes.Bind(app);

            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            var port = new Uri(address).Port;
            return new Server(app, "http://127.0.0.1:" + port, state, requestLog);
        }

        public void Stop()
        {
            try
            {
                _app.StopAsync().GetAwaiter().GetResult();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Stop();
            ((IDisposable)_app).Dispose();
        }
    }

    /// <summary>An error answered to the client with the given status and the message as plain text.</summary>
    public sealed class ApiError : Exception
    {
        public int Status { get; }

        public ApiError(string message, int status = 400) : base(message)
        {
            Status = status;
        }
    }

    /// <summary>A file answer (downloads).</summary>
    public sealed class FileAnswer
    {
        public string FileName;
        public string ContentType;
        public byte[] Bytes;

        public FileAnswer(string fileName, string contentType, byte[] bytes)
        {
            FileName = fileName; ContentType = contentType; Bytes = bytes;
        }

        public FileAnswer(string fileName, string contentType, string text) : this(fileName, contentType, Encoding.UTF8.GetBytes(text)) { }
    }

    /// <summary>A plain-text answer (not JSON-quoted).</summary>
    public sealed class TextAnswer
    {
        public string Text;
        public string ContentType;

        public TextAnswer(string text, string contentType = "text/plain")
        {
            Text = text; ContentType = contentType;
        }
    }

    /// <summary>Serialisation shared by the stand-in: Newtonsoft with enums as strings, names as given.</summary>
    public static class Json
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            DateParseHandling = DateParseHandling.None,
        };

        public static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        public static string Write(object o) => JsonConvert.SerializeObject(o, Settings);

        public static JToken From(object o) => o == null ? JValue.CreateNull() : o as JToken ?? JToken.FromObject(o, Serializer);

        public static JToken Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            try
            {
                return JToken.ReadFrom(reader);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>Property of an object, matched without regard to case.</summary>
        public static JToken Prop(this JToken t, string name)
        {
            if (t is JObject o)
            {
                return o.GetValue(name, StringComparison.OrdinalIgnoreCase);
            }
            return null;
        }

        public static string Str(this JToken t, string name)
        {
            var v = t.Prop(name);
            if (v == null || v.Type == JTokenType.Null) return null;
            return v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
        }

        public static bool Bool(this JToken t, string name, bool def = false)
        {
            var v = t.Prop(name);
            if (v == null || v.Type == JTokenType.Null) return def;
            return bool.TryParse(v.ToString(), out var b) ? b : def;
        }

        public static string[] Strs(this JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return Array.Empty<string>();
            if (t is JArray a) return a.Select(x => x.Type == JTokenType.String ? (string)x : x.ToString(Formatting.None)).ToArray();
            var s = t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
            return s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        public static JArray Arr(IEnumerable<object> items) => new JArray(items.Select(From));
    }

    /// <summary>One request as the handlers see it: arguments are looked up by name in the route, query, JSON body and form.</summary>
    public sealed class Call
    {
        public HttpContext Http { get; }
        public ServerState State { get; }
        public string Verb => Http.Request.Method;
        public string Path => Http.Request.Path.Value;
        public string Text { get; }
        public byte[] Bytes { get; }
        public JToken Body { get; }
        public IFormCollection Form { get; }

        /// <summary>True when the body was sent as text (WithStringBody), not as JSON.</summary>
        public bool IsText { get; }

        internal Call(HttpContext http, ServerState state, byte[] bytes, IFormCollection form)
        {
            Http  = http;
            State = state;
            Bytes = bytes ?? Array.Empty<byte>();
            Form  = form;
            if (form == null)
            {
                Text = Encoding.UTF8.GetString(Bytes);
                var type = http.Request.ContentType ?? "";
                IsText = type.StartsWith("text/", StringComparison.OrdinalIgnoreCase);
                // a text/plain body (code, HTML) is taken as it is; anything else is read as JSON when it parses
                Body = IsText ? null : Json.Parse(Text);
            }
        }

        /// <summary>The value named (route, then query, then a property of the JSON body, then a form field); null if absent.</summary>
        public string Arg(string name)
        {
            var tok = ArgToken(name);
            if (tok == null || tok.Type == JTokenType.Null) return null;
            return tok.Type == JTokenType.String ? (string)tok : tok.ToString(Formatting.None);
        }

        public JToken ArgToken(string name)
        {
            foreach (var kv in Http.Request.RouteValues)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                {
                    return new JValue(kv.Value.ToString());
                }
            }
            foreach (var kv in Http.Request.Query)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value.Count > 1 ? new JArray(kv.Value.ToArray()) : new JValue(kv.Value.ToString());
                }
            }
            var p = Body.Prop(name);
            if (p != null) return p;
            if (Form != null)
            {
                foreach (var kv in Form)
                {
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return new JValue(kv.Value.ToString());
                }
            }
            return null;
        }

        /// <summary>First of the names given that has a value.</summary>
        public string Arg(params string[] names)
        {
            foreach (var n in names)
            {
                var v = Arg(n);
                if (v != null) return v;
            }
            return null;
        }

        public bool Flag(string name, bool def = false)
        {
            var v = Arg(name);
            return v != null && bool.TryParse(v, out var b) ? b : def;
        }

        public int Int(string name, int def)
        {
            var v = Arg(name);
            return v != null && int.TryParse(v, out var i) ? i : def;
        }

        public string Need(params string[] names)
        {
            var v = Arg(names);
            if (string.IsNullOrEmpty(v)) throw new ApiError("Missing argument: " + names[0]);
            return v;
        }

        /// <summary>The DTO the call carries: the JSON body (or, without one, a query value named as given that holds JSON).</summary>
        public JToken Dto(params string[] names)
        {
            if (Body != null) return Body;
            foreach (var n in names)
            {
                var parsed = Json.Parse(Arg(n));
                if (parsed != null) return parsed;
            }
            return null;
        }

        /// <summary>The uploaded file (form file, or the raw body).</summary>
        public (string Name, byte[] Bytes) File()
        {
            if (Form != null && Form.Files.Count > 0)
            {
                var f = Form.Files[0];
                using var ms = new MemoryStream();
                f.CopyTo(ms);
                return (f.FileName, ms.ToArray());
            }
            return (Http.Request.Headers["X-File-Name"].ToString(), Bytes);
        }
    }

    /// <summary>The route table: handlers by verb and path template (under /api/), bound to the WebApplication.</summary>
    public sealed class Routes
    {
        private readonly ServerState _state;
        private readonly List<(string Verb, string Template, Func<Call, object> Handler)> _routes = new List<(string, string, Func<Call, object>)>();
        internal List<string> Log;

        internal Routes(ServerState state)
        {
            _state = state;
        }

        public void Get(string template, Func<Call, object> handler) => Add("GET", template, handler);
        public void Post(string template, Func<Call, object> handler) => Add("POST", template, handler);
        public void Put(string template, Func<Call, object> handler) => Add("PUT", template, handler);
        public void Delete(string template, Func<Call, object> handler) => Add("DELETE", template, handler);

        public void Add(string verb, string template, Func<Call, object> handler)
        {
            _routes.Add((verb.ToUpperInvariant(), Normalize(template), handler));
        }

        /// <summary>The handler of a client API member (named for reference, e.g. "Indexes.OfType"), bound to the verb and template given.</summary>
        public void Api(string member, string verb, string template, Func<Call, object> handler) => Add(verb, template, handler);

        /// <summary>The routes to bind: the first of each verb and template shape wins.</summary>
        private List<(string Verb, string Template, Func<Call, object> Handler)> Final()
        {
            var result = new List<(string Verb, string Template, Func<Call, object> Handler)>();
            foreach (var r in _routes)
            {
                if (result.Any(x => x.Verb == r.Verb && string.Equals(Shape(x.Template), Shape(r.Template), StringComparison.OrdinalIgnoreCase))) continue;
                result.Add(r);
            }
            return result;
        }

        private static string Normalize(string template)
        {
            template = template.Trim().Trim('/');
            return template.StartsWith("api/", StringComparison.OrdinalIgnoreCase) ? template.Substring(4) : template;
        }

        private static string Shape(string template) => System.Text.RegularExpressions.Regex.Replace(template, "\\{[^}]*\\}", "{}");

        internal void Bind(WebApplication app)
        {
            foreach (var (verb, template, handler) in Final())
            {
                app.MapMethods("/api/" + template, new[] { verb }, (RequestDelegate)(ctx => Run(ctx, handler)));
            }
            app.MapFallback((RequestDelegate)(async ctx =>
            {
                var line = ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString + " 404";
                Record(line);
                Console.Error.WriteLine("[server stand-in] no route: " + line);
                ctx.Response.StatusCode = 404;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.WriteAsync("The server stand-in has no route for " + ctx.Request.Method + " " + ctx.Request.Path);
            }));
        }

        private void Record(string line)
        {
            var log = Log;
            if (log == null) return;
            lock (log)
            {
                log.Add(line);
                if (log.Count > 5000) log.RemoveRange(0, 1000);
            }
        }

        private async Task Run(HttpContext ctx, Func<Call, object> handler)
        {
            byte[] bytes = null;
            IFormCollection form = null;
            if (ctx.Request.HasFormContentType)
            {
                form = await ctx.Request.ReadFormAsync();
            }
            else
            {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                bytes = ms.ToArray();
            }

            object result;
            int status = 200;
            try
            {
                var call = new Call(ctx, _state, bytes, form);
                lock (_state.Sync)
                {
                    result = handler(call);
                }
            }
            catch (ApiError e)
            {
                status = e.Status;
                result = new TextAnswer(e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                result = new TextAnswer(e.GetType().Name + ": " + e.Message);
            }

            Record(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString + " " + status);
            ctx.Response.StatusCode = status;
            switch (result)
            {
                case TextAnswer t:
                    ctx.Response.ContentType = t.ContentType + "; charset=utf-8";
                    await ctx.Response.WriteAsync(t.Text ?? "");
                    break;
                case FileAnswer f:
                    ctx.Response.ContentType = f.ContentType;
                    ctx.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + f.FileName + "\"";
                    await ctx.Response.Body.WriteAsync(f.Bytes, 0, f.Bytes.Length);
                    break;
                case byte[] b:
                    ctx.Response.ContentType = "application/octet-stream";
                    await ctx.Response.Body.WriteAsync(b, 0, b.Length);
                    break;
                default:
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsync(result == null ? "null" : Json.Write(FlatNodes(result)));
                    break;
            }
        }

        /// <summary>Nodes go out as the client reads them, fields flat beside UID, Type and Timestamp (the store keeps them under "Fields").</summary>
        private static object FlatNodes(object result)
        {
            var token = result as JToken ?? (result is IEnumerable<JToken> list ? new JArray(list.Select(x => x.DeepClone())) : null);
            if (token == null) return result;
            token = token.DeepClone();
            foreach (var node in ((token as JContainer)?.DescendantsAndSelf() ?? Enumerable.Empty<JToken>()).OfType<JObject>().Where(o => o["UID"] != null && o["Type"] != null && o["Fields"] is JObject).ToList())
            {
                var fields = (JObject)node["Fields"];
                node.Remove("Fields");
                foreach (var p in fields.Properties()) if (node[p.Name] == null) node[p.Name] = p.Value;
            }
            return token;
        }
    }
}
