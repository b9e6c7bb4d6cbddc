// Stand-in for the browser's network and file objects: XMLHttpRequest (real HTTP), Blob, File, FormData, URL, ResizeObserver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace H5.Core
{
    public static partial class dom
    {
        public class BlobPropertyBag
        {
            public string type;
        }

        public class FilePropertyBag : BlobPropertyBag
        {
            public double lastModified;
        }

        public class Blob
        {
            public Blob() : this(new byte[0], "") { }

            public Blob(byte[] bytes, string type = "")
            {
                Bytes = bytes ?? new byte[0];
                this.type = type ?? "";
            }

            /// <summary>Parts may be strings, byte arrays or blobs (as the browser's Blob constructor).</summary>
            public Blob(object[] blobParts, BlobPropertyBag options = null) : this(Join(blobParts), options?.type) { }

            internal static byte[] Join(object[] parts)
            {
                var ms = new MemoryStream();
                foreach (var p in parts ?? new object[0])
                {
                    byte[] b = p switch
                    {
                        null => new byte[0],
                        byte[] bytes => bytes,
                        Blob blob => blob.Bytes,
                        _ => Encoding.UTF8.GetBytes(p.ToString())
                    };
                    ms.Write(b, 0, b.Length);
                }
                return ms.ToArray();
            }

            /// <summary>The content.</summary>
            public byte[] Bytes { get; }
            public double size => Bytes.Length;
            public string type { get; }

            /// <summary>
            /// Unlike the browser's slice, a negative start or end here does not count back from
            /// the end: a negative start becomes 0 and a negative end gives an empty blob.
            /// </summary>
            public Blob slice(int start = 0, int? end = null, string contentType = null)
            {
                var e = Math.Min(end ?? Bytes.Length, Bytes.Length);
                start = Math.Max(0, Math.Min(start, e));
                return new Blob(Bytes.Skip(start).Take(e - start).ToArray(), contentType ?? "");
            }

            public Task<string> text() => Task.FromResult(Encoding.UTF8.GetString(Bytes));
        }

        public class File : Blob
        {
            public File(byte[] bytes, string name, string type = "") : base(bytes, type)
            {
                this.name = name ?? "";
                lastModified = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            /// <summary>
            /// The lastModified given in options is ignored here, and the file always takes the
            /// current time; the browser uses options.lastModified when it is given.
            /// </summary>
            public File(object[] fileBits, string fileName, FilePropertyBag options = null) : this(Join(fileBits), fileName, options?.type) { }

            /// <summary>Reads a file from disk, as a person picks it in a file dialog.</summary>
            public static File FromPath(string path) => new File(System.IO.File.ReadAllBytes(path), Path.GetFileName(path), MimeOf(path));

            public string name { get; }
            public double lastModified { get; }
        }

        internal static string MimeOf(string path)
        {
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".json": return "application/json";
                case ".csv": return "text/csv";
                case ".txt": return "text/plain";
                case ".xml": return "application/xml";
                case ".zip": return "application/zip";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".svg": return "image/svg+xml";
                case ".pdf": return "application/pdf";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".html": case ".htm": return "text/html";
                default: return "application/octet-stream";
            }
        }

        public class FileList : IEnumerable<File>
        {
            private readonly List<File> _files;
            public FileList(params File[] files) { _files = (files ?? new File[0]).ToList(); }
            public int length => _files.Count;
            public File this[int index] => item(index);
            public File item(int index) => index >= 0 && index < _files.Count ? _files[index] : null;
            public IEnumerator<File> GetEnumerator() => _files.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class FormData
        {
            internal readonly List<(string Name, object Value, string FileName)> Entries = new List<(string, object, string)>();

            public FormData() { }

            public void append(string name, string value) => Entries.Add((name, value ?? "null", null));
            public void append(string name, Blob value, string filename = null) => Entries.Add((name, value, filename ?? (value as File)?.name ?? "blob"));
            public void set(string name, string value) { delete(name); append(name, value); }
            public void set(string name, Blob value, string filename = null) { delete(name); append(name, value, filename); }
            public void delete(string name) => Entries.RemoveAll(e => e.Name == name);
            public bool has(string name) => Entries.Any(e => e.Name == name);
            public object get(string name) => Entries.FirstOrDefault(e => e.Name == name).Value;
        }

        public static class URL
        {
            private static readonly Dictionary<string, Blob> _blobs = new Dictionary<string, Blob>();
            private static int _next;

            public static string createObjectURL(Blob blob)
            {
                lock (_blobs)
                {
                    // The browser gives "blob:" plus the origin and a UUID; this stub also appends
                    // "-" and a running counter.
                    var url = "blob:" + window.location.origin + "/" + Guid.NewGuid().ToString("D") + "-" + (++_next);
                    _blobs[url] = blob;
                    return url;
                }
            }

            public static void revokeObjectURL(string url)
            {
                lock (_blobs) _blobs.Remove(url ?? "");
            }

            internal static Blob Find(string url)
            {
                lock (_blobs) return _blobs.TryGetValue(url ?? "", out var b) ? b : null;
            }
        }

        /// <summary>Sizes never change here, so the observer never reports.</summary>
        public class ResizeObserver
        {
            public ResizeObserver() { }
            public ResizeObserver(Action callback) { OnResize = callback; }
            public Action OnResize { get; set; }
            public void Observe(Element element) { }
        }

        /// <summary>
        /// Nothing in this stub ever dispatches events on the upload object, while the browser
        /// fires upload progress events while a body is sent.
        /// </summary>
        public class XMLHttpRequestUpload : EventTarget { }

        /// <summary>Real HTTP through a shared HttpClient, off the loop; the completion runs on the loop.</summary>
        public class XMLHttpRequest : EventTarget
        {
            private string _method = "GET";
            private Uri _url;
            private readonly List<KeyValuePair<string, string>> _requestHeaders = new List<KeyValuePair<string, string>>();
            private HttpResponseMessage _response;
            private byte[] _body = new byte[0];
            private bool _aborted;


            public int readyState { get; private set; }
            public int status { get; private set; }
            public string statusText { get; private set; } = "";
            public string responseType { get; set; } = "";
            public int timeout { get; set; }
            public XMLHttpRequestUpload upload { get; } = new XMLHttpRequestUpload();

            public const int UNSENT = 0, OPENED = 1, HEADERS_RECEIVED = 2, LOADING = 3, DONE = 4;
            public string responseText => readyState == DONE ? Encoding.UTF8.GetString(_body) : "";

            /// <summary>Text, or a Blob when responseType is "blob", bytes for "arraybuffer", parsed JSON for "json".</summary>
            public object response
            {
                get
                {
                    if (readyState != DONE) return null;
                    switch (responseType)
                    {
                        case "blob": return new Blob(_body, _response?.Content?.Headers?.ContentType?.ToString() ?? "");
                        case "arraybuffer": return _body;
                        case "json":
                            try { return es5.JSON.parse(responseText); } catch { return null; }
                        default: return responseText;
                    }
                }
            }

            public void open(string method, string url) => open(method, url, true);

            /// <summary>
            /// Unlike the browser, the async flag, user and password are ignored, so requests are
            /// always asynchronous, and no readystatechange event is fired on open.
            /// </summary>
            public void open(string method, string url, bool async, string user = null, string password = null)
            {
                _method = (method ?? "GET").ToUpperInvariant();
                _url = window.location.Resolve(url);
                _requestHeaders.Clear();
                readyState = OPENED;
                status = 0;
                statusText = "";
                _body = new byte[0];
            }

            public void setRequestHeader(string name, string value) => _requestHeaders.Add(new KeyValuePair<string, string>(name, value));

            public string getResponseHeader(string name)
            {
                if (_response == null) return null;
                if (_response.Headers.TryGetValues(name, out var v)) return string.Join(", ", v);
                if (_response.Content != null && _response.Content.Headers.TryGetValues(name, out var cv)) return string.Join(", ", cv);
                return null;
            }

            public string getAllResponseHeaders()
            {
                if (_response == null) return "";
                var all = _response.Headers.Concat(_response.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>());
                return string.Concat(all.Select(h => h.Key.ToLowerInvariant() + ": " + string.Join(", ", h.Value) + "\r\n"));
            }

            /// <summary>
            /// Unlike the browser, abort only sets a flag: the HTTP call still runs to its end, and
            /// the abort and loadend events come only then, with readyState DONE. The browser
            /// cancels at once and fires those events immediately. The flag is also never cleared
            /// by a later open.
            /// </summary>
            public void abort()
            {
                _aborted = true;
            }

            public void send() => Send(null);
            public void send(string body) => Send(body == null ? null : new StringContent(body, Encoding.UTF8));
            public void send(Blob body) => Send(body == null ? null : BlobContent(body));
            public void send(FormData body) => Send(body == null ? null : FormContent(body));
            public void send(byte[] body) => Send(body == null ? null : new ByteArrayContent(body));

            private static HttpContent BlobContent(Blob b)
            {
                var c = new ByteArrayContent(b.Bytes);
                if (!string.IsNullOrEmpty(b.type)) c.Headers.TryAddWithoutValidation("Content-Type", b.type);
                return c;
            }

            private static HttpContent FormContent(FormData form)
            {
                var multi = new MultipartFormDataContent();
                foreach (var (name, value, fileName) in form.Entries)
                {
                    if (value is Blob blob)
                    {
                        multi.Add(BlobContent(blob), name, fileName);
                    }
                    else
                    {
                        multi.Add(new StringContent(value?.ToString() ?? ""), name);
                    }
                }
                return multi;
            }

            private void Send(HttpContent content)
            {
                if (readyState != OPENED) throw new InvalidOperationException("InvalidStateError: open() was not called");
                var request = new HttpRequestMessage(new HttpMethod(_method), _url);
                foreach (var h in _requestHeaders)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (content != null)
                        {
                            content.Headers.Remove("Content-Type");
                            content.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                        }
                    }
                    else if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                if (content != null && content.Headers.ContentType == null)
                {
                    content.Headers.TryAddWithoutValidation("Content-Type", "text/plain;charset=UTF-8");
                }
                request.Content = content;
                var cookie = document.cookie;
                if (!string.IsNullOrEmpty(cookie)) request.Headers.TryAddWithoutValidation("Cookie", cookie);

                EventLoop.BeginRequest();
                Task.Run(async () =>
                {
                    HttpResponseMessage resp = null;
                    byte[] bytes = null;
                    Exception error = null;
                    try
                    {
                        // A timeout of 0 means no limit in the browser, but here it falls back to
                        // five minutes. An expired timeout ends as an error event here, not the
                        // browser's timeout event.
                        using (var cts = timeout > 0 ? new System.Threading.CancellationTokenSource(timeout) : new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5)))
                        {
                            resp = await Net.Client.SendAsync(request, cts.Token).ConfigureAwait(false);
                            bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    EventLoop.EndRequest(() => Complete(resp, bytes, error));
                });
            }

            private void Complete(HttpResponseMessage resp, byte[] bytes, Exception error)
            {
                if (_aborted)
                {
                    readyState = DONE;
                    dispatchEvent(new Event("abort"));
                    dispatchEvent(new Event("loadend"));
                    return;
                }
                // readyState jumps from OPENED straight to DONE with a single readystatechange,
                // and no loadstart is fired. The browser also passes through HEADERS_RECEIVED and
                // LOADING, firing readystatechange at each.
                readyState = DONE;
                if (error != null)
                {
                    status = 0;
                    statusText = "";
                    System.Console.Error.WriteLine("[xhr] " + _method + " " + _url + " failed: " + error.Message);
                    dispatchEvent(new Event("readystatechange"));
                    dispatchEvent(new ProgressEvent("error"));
                    dispatchEvent(new ProgressEvent("loadend"));
                    return;
                }
                _response = resp;
                _body = bytes ?? new byte[0];
                Net.KeepCookies(resp);
                status = (int)resp.StatusCode;
                statusText = resp.ReasonPhrase ?? "";
                dispatchEvent(new Event("readystatechange"));
                dispatchEvent(new ProgressEvent("progress") { lengthComputable = true, loaded = _body.Length, total = _body.Length });
                dispatchEvent(new ProgressEvent("load") { lengthComputable = true, loaded = _body.Length, total = _body.Length });
                dispatchEvent(new ProgressEvent("loadend") { lengthComputable = true, loaded = _body.Length, total = _body.Length });
            }
        }

        /// <summary>Saves what the address answers into EventLoop.DownloadsFolder, as a click on &lt;a download&gt; does.</summary>
        public static void Download(string url, string fileName = null) => Net.Download(url, fileName);

        /// <summary>Fetching done by the page itself (downloads, frames), off the loop.</summary>
        internal static class Net
        {
            public static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

            private static void Fetch(string url, Action<HttpResponseMessage, byte[]> done)
            {
                EventLoop.BeginRequest();
                Task.Run(async () =>
                {
                    HttpResponseMessage resp = null;
                    byte[] bytes = null;
                    try
                    {
                        resp = await Client.GetAsync(url).ConfigureAwait(false);
                        bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        System.Console.Error.WriteLine("[fetch] " + url + " failed: " + e.Message);
                    }
                    EventLoop.EndRequest(() => done(resp, bytes));
                });
            }

            /// <summary>Cookies the server sets are kept in document.cookie and sent with later requests.</summary>
            public static void KeepCookies(HttpResponseMessage resp)
            {
                if (resp == null || !resp.Headers.TryGetValues("Set-Cookie", out var values)) return;
                var jar = (document.cookie ?? "").Split(';').Select(c => c.Trim()).Where(c => c.Contains('=')).ToList();
                foreach (var v in values)
                {
                    var pair = v.Split(';')[0].Trim();
                    var eq = pair.IndexOf('=');
                    if (eq <= 0) continue;
                    var name = pair.Substring(0, eq);
                    jar.RemoveAll(c => c.StartsWith(name + "="));
                    if (!v.Contains("Max-Age=0") && !v.Contains("max-age=0")) jar.Add(pair);
                }
                document.cookie = string.Join("; ", jar);
            }

            private static string FileNameOf(HttpResponseMessage resp, string url)
            {
                var cd = resp?.Content?.Headers?.ContentDisposition;
                var n = cd?.FileNameStar ?? cd?.FileName;
                if (!string.IsNullOrWhiteSpace(n)) return n.Trim('"');
                try { return Path.GetFileName(new Uri(url).AbsolutePath); } catch { return null; }
            }

            /// <summary>An &lt;a download&gt; click: saves the target (blob:, data: or http(s):) into EventLoop.DownloadsFolder.</summary>
            public static void Download(string href, string fileName)
            {
                var blob = URL.Find(href);
                if (blob != null)
                {
                    Report(EventLoop.SaveDownload(string.IsNullOrEmpty(fileName) ? (blob as File)?.name : fileName, blob.Bytes));
                    return;
                }
                if (href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    var comma = href.IndexOf(',');
                    var meta = comma > 0 ? href.Substring(5, comma - 5) : "";
                    var data = comma > 0 ? href.Substring(comma + 1) : "";
                    var bytes = meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase) ? Convert.FromBase64String(data) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
                    Report(EventLoop.SaveDownload(fileName, bytes));
                    return;
                }
                var url = window.location.Resolve(href).AbsoluteUri;
                Fetch(url, (resp, bytes) =>
                {
                    if (bytes == null) return;
                    if (resp != null && !resp.IsSuccessStatusCode)
                    {
                        System.Console.Error.WriteLine("[download] " + url + " answered " + (int)resp.StatusCode);
                        return;
                    }
                    Report(EventLoop.SaveDownload(string.IsNullOrEmpty(fileName) ? FileNameOf(resp, url) : fileName, bytes));
                });
            }

            /// <summary>window.open of a same-site address: an attachment answer is saved as a download.</summary>
            public static void FetchAttachment(string url)
            {
                Fetch(url, (resp, bytes) =>
                {
                    if (resp == null || bytes == null || !resp.IsSuccessStatusCode) return;
                    var cd = resp.Content?.Headers?.ContentDisposition;
                    var attachment = cd != null && string.Equals(cd.DispositionType, "attachment", StringComparison.OrdinalIgnoreCase);
                    if (attachment || new Uri(url).AbsolutePath.StartsWith("/api/"))
                    {
                        Report(EventLoop.SaveDownload(FileNameOf(resp, url), bytes));
                    }
                });
            }

            /// <summary>An iframe's src: attachments are saved as downloads, other answers become the frame's text.</summary>
            public static void LoadFrame(HTMLIFrameElement frame, string src)
            {
                if (string.IsNullOrEmpty(src) || src == "about:blank")
                {
                    EventLoop.Post(() => frame.dispatchEvent(new Event("load")));
                    return;
                }
                var url = window.location.Resolve(src).AbsoluteUri;
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                Fetch(url, (resp, bytes) =>
                {
                    if (resp != null && bytes != null)
                    {
                        var cd = resp.Content?.Headers?.ContentDisposition;
                        if (cd != null && string.Equals(cd.DispositionType, "attachment", StringComparison.OrdinalIgnoreCase))
                        {
                            Report(EventLoop.SaveDownload(FileNameOf(resp, url), bytes));
                        }
                        else
                        {
                            frame.contentDocument.open();
                            frame.contentDocument.write(Encoding.UTF8.GetString(bytes));
                        }
                    }
                    frame.dispatchEvent(new Event("load"));
                });
            }

            private static void Report(string path) => System.Console.Error.WriteLine("[download] saved " + path);
        }
    }
}
