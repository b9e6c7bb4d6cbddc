using System;
using System.Threading.Tasks;
using H5;

namespace Mosaik.Helpers
{
    /// <summary>
    /// Helpers that reach browser-side JavaScript libraries. The ForceGraph wrappers are a nested part of this partial class.
    /// </summary>
    public static partial class JS
    {
        /// <summary>
        /// The browser's encodeURIComponent. (The second parameter only keeps a bare EncodeURIComponent(x) unambiguous in
        /// files that import both this class and H5.Script: there H5.Script's own overload is the better match.)
        /// </summary>
        public static string EncodeURIComponent(string value, bool component = true) => Script.EncodeURIComponent(value);

        /// <summary>Font Awesome icon classes.</summary>
        public static class FontAwesome
        {
            private static readonly string[] StylePrefixes = { "fa ", "fas ", "far ", "fal ", "fad ", "fab ", "fat ", "fa-solid ", "fa-regular ", "fa-light ", "fa-brands " };

            /// <summary>Adds the default (light) style to an icon class that names none: "fa-user" → "fal fa-user".</summary>
            public static string AppendStyle(string iconClass)
            {
                if (string.IsNullOrWhiteSpace(iconClass))
                {
                    return "fal fa-circle";
                }

                var trimmed = iconClass.Trim();

                foreach (var prefix in StylePrefixes)
                {
                    if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return trimmed;
                    }
                }

                return trimmed.StartsWith("fa-", StringComparison.Ordinal) ? "fal " + trimmed : "fal fa-" + trimmed;
            }
        }

        /// <summary>MessagePack decoding of binary responses.</summary>
        public static class MsgPack
        {
            /// <summary>Decodes a MessagePack response (a Blob or bytes) into <typeparamref name="T"/>.</summary>
            public static async Task<T> DecodeAsync<T>(object response)
            {
                var bytes = await ReadBytesAsync(response);
                var value = MessagePackReader.Read(bytes);
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(value);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
            }

            private static Task<byte[]> ReadBytesAsync(object response)
            {
                switch (response)
                {
                    case null: return Task.FromResult(Array.Empty<byte>());
                    case byte[] bytes: return Task.FromResult(bytes);
                    case ArraySegment<byte> segment: return Task.FromResult(segment.ToArray());
                    default:
                        var property = response.GetType().GetProperty("Bytes") ?? response.GetType().GetProperty("bytes") ?? response.GetType().GetProperty("Data");
                        if (property?.GetValue(response) is byte[] inner)
                        {
                            return Task.FromResult(inner);
                        }
                        throw new ArgumentException("Cannot read a MessagePack payload from " + response.GetType().Name);
                }
            }
        }
    }
}
