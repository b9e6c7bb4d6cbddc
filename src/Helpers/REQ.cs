using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using H5;
using H5.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.Helpers
{
    /// <summary>
    /// A request to the back-end, built fluently: <c>REQ.New("graph", "logs").WithParameter(...).GetAsync&lt;T&gt;()</c>.
    /// Paths are relative to <c>window.location.origin + "/api/"</c>; bodies and answers are JSON.
    /// </summary>
    public sealed class REQ
    {
        private static readonly JsonSerializerSettings _jsonSettings = CreateJsonSettings();

        private readonly string _url;
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        private string _body;
        private string _contentType;
        private Blob _blob;
        private string _blobFieldName;
        private CancellationToken _cancellationToken = CancellationToken.None;
        private Action<string> _onStatus;
        private bool _showProgressBar = true;
        private bool _objectLiteralResponse;

        private REQ(string url)
        {
            _url = url;
        }

        /// <summary>A request to api/{part0}/{part1}/... (each part is URL-encoded).</summary>
        public static REQ New(params string[] pathParts)
        {
            var parts = (pathParts ?? new string[0]).Where(p => p != null)
                                                   .SelectMany(p => p.Split('/'))
                                                   .Where(p => p.Length > 0)
                                                   .Select(p => Uri.EscapeDataString(p));
            return new REQ("api/" + string.Join("/", parts));
        }

        /// <summary>A request to a URL given whole: an absolute URL, a path under the origin, or a path starting with "api/".</summary>
        public static REQ FromURL(string url)
        {
            return new REQ(url ?? "");
        }

        public REQ WithParameter(string name, string value)
        {
            _parameters.Add(new KeyValuePair<string, string>(name, value ?? ""));
            return this;
        }

        public REQ Skip(int skip) => WithParameter("skip", skip.ToString());

        public REQ Limit(int limit) => WithParameter("limit", limit.ToString());

        /// <summary>Sends the object as a JSON body.</summary>
        public REQ WithBody(object body)
        {
            _body = body is null ? "null" : JsonConvert.SerializeObject(body, _jsonSettings);
            _contentType = "application/json";
            _blob = null;
            return this;
        }

        /// <summary>Sends the text as it is (for example code).</summary>
        public REQ WithStringBody(string body)
        {
            _body = body ?? "";
            _contentType = "text/plain";
            _blob = null;
            return this;
        }

        /// <summary>Uploads the file as a form field (named "file" unless given).</summary>
        public REQ WithBlob(File file, string formFieldName = "file")
        {
            _blob = file;
            _blobFieldName = string.IsNullOrEmpty(formFieldName) ? "file" : formFieldName;
            _body = null;
            _contentType = null;
            return this;
        }

        public REQ WithCancellationToken(CancellationToken token)
        {
            _cancellationToken = token;
            return this;
        }

        /// <summary>The answer is read as a plain object literal (no type information is needed): same JSON here.</summary>
        public REQ WithObjectLiteralResponse()
        {
            _objectLiteralResponse = true;
            return this;
        }

        public REQ WithoutProgressBar()
        {
            _showProgressBar = false;
            return this;
        }

        /// <summary>Status lines of a long running request are handed to onStatus while it runs (from the X-Status answer header, lines separated by '|').</summary>
        public REQ LongRunningStatus(Action<string> onStatus)
        {
            _onStatus = onStatus;
            return this;
        }

        /// <summary>The absolute URL of this request, with its parameters.</summary>
        public string GetURL()
        {
            var url = _url;
            if (!IsAbsolute(url))
            {
                var origin = window.location.origin ?? "";
                url = origin.TrimEnd('/') + "/" + url.TrimStart('/');
            }

            if (_parameters.Count > 0)
            {
                var query = string.Join("&", _parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                url += (url.Contains("?") ? "&" : "?") + query;
            }
            return url;
        }

        public Task<string> GetAsync() => SendAsync("GET");

        public async Task<T> GetAsync<T>() => Parse<T>(await SendAsync("GET"));

        public Task<string> PostAsync() => SendAsync("POST");

        public async Task<T> PostAsync<T>() => Parse<T>(await SendAsync("POST"));

        public Task<string> PutAsync() => SendAsync("PUT");

        public async Task<T> PutAsync<T>() => Parse<T>(await SendAsync("PUT"));

        public Task<string> DeleteAsync() => SendAsync("DELETE");

        public async Task<T> DeleteAsync<T>() => Parse<T>(await SendAsync("DELETE"));

        /// <summary>POSTs and returns the raw bytes of the answer (for example MessagePack).</summary>
        public async Task<byte[]> PostReceiveBinaryAsync()
        {
            var xhr = await SendRawAsync("POST", "arraybuffer");
            return ReadBytes(xhr.response) ?? System.Text.Encoding.UTF8.GetBytes(xhr.responseText ?? "");
        }

        /// <summary>GETs the file and hands it to the browser as a download. False if it failed.</summary>
        public Task<bool> TryToDownloadFileViaGetAsync() => TryToDownloadAsync("GET", null);

        /// <summary>POSTs the request and hands the answer to the browser as a download named fileName (unless the server names it). False if it failed.</summary>
        public Task<bool> TryToDownloadViaPostAsync(string fileName) => TryToDownloadAsync("POST", fileName);

        private async Task<bool> TryToDownloadAsync(string method, string fileName)
        {
            try
            {
                var xhr = await SendRawAsync(method, "blob");
                var name = FileNameFromHeader(xhr.getResponseHeader("Content-Disposition")) ?? fileName ?? FileNameFromUrl(_url);
                var blob = xhr.response as Blob;
                if (blob is null) return false;
                var a = (HTMLAnchorElement)document.createElement("a");
                a.setAttribute("download", name);
                a.setAttribute("href", URL.createObjectURL(blob));
                a.click();
                return true;
            }
            catch (TaskCanceledException)
            {
                throw;
            }
            catch (Exception E)
            {
                console.error("Download failed: " + E.Message);
                return false;
            }
        }

        private async Task<string> SendAsync(string method)
        {
            var xhr = await SendRawAsync(method, null);
            return xhr.responseText ?? "";
        }

        private Task<XMLHttpRequest> SendRawAsync(string method, string responseType)
        {
            var tcs = new TaskCompletionSource<XMLHttpRequest>();

            if (_cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(_cancellationToken);
                return tcs.Task;
            }

            var xhr = new XMLHttpRequest();
            xhr.open(method, GetURL());

            if (responseType != null)
            {
                xhr.responseType = responseType;
            }

            if (_objectLiteralResponse || responseType == null)
            {
                xhr.setRequestHeader("Accept", "application/json");
            }

            xhr.onload = e =>
            {
                ReportStatus(xhr);
                var status = (int)xhr.status;
                if (status >= 200 && status < 300)
                {
                    tcs.TrySetResult(xhr);
                }
                else
                {
                    tcs.TrySetException(ErrorFor(method, status, xhr));
                }
            };

            xhr.onerror = e =>
            {
                tcs.TrySetException(new Exception($"{method} to {_url} failed: the server could not be reached"));
            };

            if (_cancellationToken.CanBeCanceled)
            {
                var registration = _cancellationToken.Register(() =>
                {
                    xhr.abort();
                    tcs.TrySetCanceled(_cancellationToken);
                });
                tcs.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            }

            if (_blob is object)
            {
                var form = new FormData();
                if (_blob is File file)
                {
                    form.append(_blobFieldName, file, file.name);
                }
                else
                {
                    form.append(_blobFieldName, _blob);
                }
                xhr.send(form);
            }
            else if (_body is object)
            {
                xhr.setRequestHeader("Content-Type", _contentType + "; charset=utf-8");
                xhr.send(_body);
            }
            else
            {
                xhr.send();
            }

            return tcs.Task;
        }

        private void ReportStatus(XMLHttpRequest xhr)
        {
            if (_onStatus is null) return;
            var header = xhr.getResponseHeader("X-Status");
            if (string.IsNullOrEmpty(header)) return;
            foreach (var line in header.Split('|'))
            {
                if (!string.IsNullOrWhiteSpace(line)) _onStatus(Uri.UnescapeDataString(line));
            }
        }

        private Exception ErrorFor(string method, int status, XMLHttpRequest xhr)
        {
            string text = null;
            try
            {
                text = xhr.responseText;
            }
            catch
            {
                // A blob or binary answer has no text.
            }

            if (string.IsNullOrEmpty(text) && xhr.response is Blob blob)
            {
                text = BlobText(blob);
            }

            var message = MessageFrom(text);
            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"{method} to {_url} failed with {status} {xhr.statusText}";
            }

            if (status == 401 || status == 403)
            {
                return new UnauthorizedAccessException(message);
            }
            return new Exception(message);
        }

        private static string MessageFrom(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var trimmed = text.Trim();
            try
            {
                if (trimmed.StartsWith("{"))
                {
                    var obj = Newtonsoft.Json.Linq.JObject.Parse(trimmed);
                    foreach (var key in new[] { "message", "Message", "error", "Error", "detail", "title" })
                    {
                        var v = obj[key];
                        if (v != null && v.Type == Newtonsoft.Json.Linq.JTokenType.String) return (string)v;
                    }
                }
                else if (trimmed.StartsWith("\""))
                {
                    return JsonConvert.DeserializeObject<string>(trimmed);
                }
            }
            catch (JsonException)
            {
                // Not JSON: the text is the message.
            }
            return trimmed;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T) == typeof(string))
            {
                // A JSON string answer is unquoted; any other answer is handed over as it came.
                var trimmed = (text ?? "").Trim();
                if (trimmed.StartsWith("\"") && trimmed.EndsWith("\"") && trimmed.Length >= 2)
                {
                    try
                    {
                        return (T)(object)JsonConvert.DeserializeObject<string>(trimmed, _jsonSettings);
                    }
                    catch (JsonException)
                    {
                    }
                }
                return (T)(object)text;
            }

            if (string.IsNullOrWhiteSpace(text)) return default(T);
            return JsonConvert.DeserializeObject<T>(text, _jsonSettings);
        }

        private static bool IsAbsolute(string url) => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase);

        private static string FileNameFromHeader(string contentDisposition)
        {
            if (string.IsNullOrEmpty(contentDisposition)) return null;
            foreach (var part in contentDisposition.Split(';').Select(p => p.Trim()))
            {
                if (part.StartsWith("filename*=", StringComparison.OrdinalIgnoreCase))
                {
                    var v = part.Substring("filename*=".Length).Trim('"');
                    var idx = v.IndexOf("''", StringComparison.Ordinal);
                    return Uri.UnescapeDataString(idx >= 0 ? v.Substring(idx + 2) : v);
                }
            }
            foreach (var part in contentDisposition.Split(';').Select(p => p.Trim()))
            {
                if (part.StartsWith("filename=", StringComparison.OrdinalIgnoreCase))
                {
                    return part.Substring("filename=".Length).Trim('"');
                }
            }
            return null;
        }

        private static string FileNameFromUrl(string url)
        {
            var path = url.Split('?')[0].TrimEnd('/');
            var last = path.Substring(path.LastIndexOf('/') + 1);
            return string.IsNullOrEmpty(last) ? "download" : Uri.UnescapeDataString(last);
        }

        private static byte[] ReadBytes(object response)
        {
            switch (response)
            {
                case byte[] bytes: return bytes;
                case Blob blob: return BlobBytes(blob);
                default: return null;
            }
        }

        private static byte[] BlobBytes(Blob blob) => blob.Bytes;

        private static string BlobText(Blob blob)
        {
            var bytes = BlobBytes(blob);
            return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        }

        private static JsonSerializerSettings CreateJsonSettings()
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
            settings.Converters.Add(new StringEnumConverter());
            settings.Converters.Add(new ReadOnlyArrayJsonConverter());
            return settings;
        }

        /// <summary>Reads a JSON array into a ReadOnlyArray&lt;T&gt; (through its T[] constructor) and writes it back as an array.</summary>
        private sealed class ReadOnlyArrayJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(ReadOnlyArray<>);

            public override bool CanWrite => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var elementType = objectType.GetGenericArguments()[0];
                var array = serializer.Deserialize(reader, elementType.MakeArrayType());
                return Activator.CreateInstance(objectType, array);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        }
    }
}
