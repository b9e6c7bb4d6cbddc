// Stand-in for the UID package: UID128, a 128-bit identifier written as 22 characters of base 62.
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace UID
{
    /// <summary>
    /// A 128-bit identifier (nodes, tasks, models, pipelines, endpoints). Its text form is 22 characters
    /// of [0-9A-Za-z]. It is a class because callers pass and compare it as null
    /// (<c>new SettableObservable&lt;UID128&gt;(null)</c>, <c>uid is not null</c>, <c>cond ? new UID128(s) : null</c>);
    /// otherwise it behaves as a value: equality, hashing and ordering follow the text.
    /// In JSON it is a plain string; as a dictionary key it is its text.
    /// </summary>
    [JsonConverter(typeof(UIDJsonConverter))]
    [TypeConverter(typeof(UIDTypeConverter<UID128>))]
    public sealed class UID128 : IEquatable<UID128>, IComparable<UID128>, IComparable
    {
        internal const int TextLength = 22;

        /// <summary>The all-zero identifier, which counts as null.</summary>
        public static readonly UID128 Empty = new UID128(new string('0', TextLength));

        /// <summary>Same as <see cref="Empty"/>.</summary>
        public static readonly UID128 Null = Empty;

        private readonly string _value;

        /// <summary>Takes the text form as given (trimmed); use <see cref="TryParse"/> to check it first.</summary>
        public UID128(string value)
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            _value = value.Trim();
        }

        /// <summary>A new random identifier.</summary>
        public static UID128 New() => new UID128(Base62.Random(16, TextLength));

        public override string ToString() => _value;

        /// <summary>True for null, the empty text and <see cref="Empty"/>.</summary>
        public static bool IsNull(UID128 uid) => uid is null || uid._value.Length == 0 || uid._value.Trim('0').Length == 0;

        /// <summary>True when the text has the shape of a UID128 (22 base-62 characters).</summary>
        public static bool LooksValid(string value) => value is not null && Base62.IsBase62(value.Trim(), TextLength);

        /// <summary>Same check as <see cref="LooksValid"/>, also accepting a UID128 itself.</summary>
        public static bool IsValid(string value) => LooksValid(value);

        public static bool IsValid(UID128 uid) => uid is not null && LooksValid(uid._value);

        public static bool TryParse(string value, out UID128 uid)
        {
            if (LooksValid(value))
            {
                uid = new UID128(value);
                return true;
            }
            uid = null;
            return false;
        }

        public static UID128 Parse(string value) => TryParse(value, out var uid) ? uid : throw new FormatException($"'{value}' is not a valid UID128");

        public bool Equals(UID128 other) => other is not null && string.Equals(_value, other._value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is UID128 other && Equals(other);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_value);

        public int CompareTo(UID128 other) => other is null ? 1 : string.CompareOrdinal(_value, other._value);

        int IComparable.CompareTo(object obj) => CompareTo(obj as UID128);

        public static bool operator ==(UID128 a, UID128 b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(UID128 a, UID128 b) => !(a == b);

        /// <summary>UID128 goes wherever a string is expected (REQ paths, TextBlock texts); null stays null.</summary>
        public static implicit operator string(UID128 uid) => uid?._value;

        /// <summary><c>(UID128)"…"</c>; null (or empty) text gives null.</summary>
        public static explicit operator UID128(string value) => string.IsNullOrWhiteSpace(value) ? null : new UID128(value);
    }

    /// <summary>
    /// A 64-bit identifier (indexes), written as 11 characters of base 62. A class for the same reasons as <see cref="UID128"/>.
    /// </summary>
    [JsonConverter(typeof(UIDJsonConverter))]
    [TypeConverter(typeof(UIDTypeConverter<UID64>))]
    public sealed class UID64 : IEquatable<UID64>, IComparable<UID64>, IComparable
    {
        internal const int TextLength = 11;

        public static readonly UID64 Empty = new UID64(new string('0', TextLength));

        public static readonly UID64 Null = Empty;

        private readonly string _value;

        public UID64(string value)
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            _value = value.Trim();
        }

        public static UID64 New() => new UID64(Base62.Random(8, TextLength));

        public override string ToString() => _value;

        public static bool IsNull(UID64 uid) => uid is null || uid._value.Length == 0 || uid._value.Trim('0').Length == 0;

        public static bool LooksValid(string value) => value is not null && Base62.IsBase62(value.Trim(), TextLength);

        public static bool IsValid(string value) => LooksValid(value);

        public static bool TryParse(string value, out UID64 uid)
        {
            if (LooksValid(value))
            {
                uid = new UID64(value);
                return true;
            }
            uid = null;
            return false;
        }

        public static UID64 Parse(string value) => TryParse(value, out var uid) ? uid : throw new FormatException($"'{value}' is not a valid UID64");

        public bool Equals(UID64 other) => other is not null && string.Equals(_value, other._value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is UID64 other && Equals(other);

        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(_value);

        public int CompareTo(UID64 other) => other is null ? 1 : string.CompareOrdinal(_value, other._value);

        int IComparable.CompareTo(object obj) => CompareTo(obj as UID64);

        public static bool operator ==(UID64 a, UID64 b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(UID64 a, UID64 b) => !(a == b);

        public static implicit operator string(UID64 uid) => uid?._value;

        public static explicit operator UID64(string value) => string.IsNullOrWhiteSpace(value) ? null : new UID64(value);
    }

    internal static class Base62
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>Random bytes written in base 62, left-padded with '0' to the given length.</summary>
        public static string Random(int bytes, int length)
        {
            var buffer = new byte[bytes + 1]; // the extra zero byte keeps the number positive
            System.Security.Cryptography.RandomNumberGenerator.Fill(buffer.AsSpan(0, bytes));
            var n = new System.Numerics.BigInteger(buffer);
            var chars = new char[length];
            for (int i = length - 1; i >= 0; i--)
            {
                chars[i] = Alphabet[(int)(n % 62)];
                n /= 62;
            }
            return new string(chars);
        }

        public static bool IsBase62(string value, int length)
        {
            if (value.Length != length) return false;
            foreach (var c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) return false;
            }
            return true;
        }
    }

    /// <summary>Writes a UID as its text and reads it back from a JSON string.</summary>
    public sealed class UIDJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(UID128) || objectType == typeof(UID64);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is null) writer.WriteNull();
            else writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var text = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text)) return null;
            return objectType == typeof(UID64) ? new UID64(text) : new UID128(text);
        }
    }

    /// <summary>Lets dictionaries keyed by a UID (Dictionary&lt;UID64, IndexInfo&gt;) round-trip through JSON.</summary>
    public sealed class UIDTypeConverter<TUID> : TypeConverter where TUID : class
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return null;
                return typeof(TUID) == typeof(UID64) ? new UID64(s) : new UID128(s);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string)) return value?.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
