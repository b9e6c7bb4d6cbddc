// Stands in for Tesserae's small value types and helpers: ReadOnlyArray, TaskExtensions, UnitSize, Theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Tesserae
{
    [JsonConverter(typeof(ReadOnlyArrayJsonConverter))]
    public class ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private readonly T[] _items;

        public ReadOnlyArray(T[] items) { _items = items ?? Array.Empty<T>(); }

        public static implicit operator ReadOnlyArray<T>(T[] items) => new ReadOnlyArray<T>(items);

        public int Length => _items.Length;
        int IReadOnlyCollection<T>.Count => _items.Length;
        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Reads and writes a ReadOnlyArray as a JSON array.</summary>
    internal sealed class ReadOnlyArrayJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(ReadOnlyArray<>);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var itemType = objectType.GetGenericArguments()[0];
            var array = serializer.Deserialize(reader, itemType.MakeArrayType());
            return Activator.CreateInstance(objectType, array);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartArray();
            foreach (var item in (IEnumerable)value) serializer.Serialize(writer, item);
            writer.WriteEndArray();
        }
    }

    public static class ReadOnlyArrayExtensions
    {
        public static ReadOnlyArray<T> AsReadOnlyArray<T>(this IEnumerable<T> items) => new ReadOnlyArray<T>(items.ToArray());
    }

    public static class TaskExtensions
    {
        public static Task Completed => Task.CompletedTask;

        /// <summary>Runs the task without awaiting it; a failure is written to the console as the browser would.</summary>
        public static void FireAndForget(this Task task)
        {
            task?.ContinueWith(t =>
            {
                var e = t.Exception?.GetBaseException();
                lock (H5.Core.EventLoop.Errors) H5.Core.EventLoop.Errors.Add(e);
                Console.Error.WriteLine("Unhandled error in a fire-and-forget task: " + e);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static async Task<(T1, T2)> WhenAll<T1, T2>(Task<T1> t1, Task<T2> t2)
        {
            await Task.WhenAll(t1, t2);
            return (t1.Result, t2.Result);
        }

        public static async Task<(T1, T2, T3)> WhenAll<T1, T2, T3>(Task<T1> t1, Task<T2> t2, Task<T3> t3)
        {
            await Task.WhenAll(t1, t2, t3);
            return (t1.Result, t2.Result, t3.Result);
        }

        public static async Task<(T1, T2, T3, T4, T5, T6)> WhenAll<T1, T2, T3, T4, T5, T6>(Task<T1> t1, Task<T2> t2, Task<T3> t3, Task<T4> t4, Task<T5> t5, Task<T6> t6)
        {
            await Task.WhenAll(t1, t2, t3, t4, t5, t6);
            return (t1.Result, t2.Result, t3.Result, t4.Result, t5.Result, t6.Result);
        }
    }

    /// <summary>A CSS length.</summary>
    public readonly struct UnitSize
    {
        private readonly string _css;

        private UnitSize(string css) { _css = css; }

        public static UnitSize px(int value) => new UnitSize(value + "px");
        public static UnitSize percent(int value) => new UnitSize(value + "%");
        public static UnitSize vw(int value) => new UnitSize(value + "vw");
        public static UnitSize vh(int value) => new UnitSize(value + "vh");
        public static UnitSize fr(int value) => new UnitSize(value + "fr");
        public static UnitSize Auto() => new UnitSize("auto");

        public static UnitSize operator -(UnitSize size) => new UnitSize(size._css != null && size._css.StartsWith("-") ? size._css.Substring(1) : "-" + size._css);

        public override string ToString() => _css ?? "auto";
    }

    public static class UnitSizeExtensions
    {
        public static UnitSize px(this int value) => UnitSize.px(value);
        public static UnitSize percent(this int value) => UnitSize.percent(value);
        public static UnitSize vw(this int value) => UnitSize.vw(value);
        public static UnitSize vh(this int value) => UnitSize.vh(value);
        public static UnitSize fr(this int value) => UnitSize.fr(value);
    }

    public class Theme
    {
        public bool IsDark { get; set; }
    }

    public enum ValidationState
    {
        Invalid,
        Valid
    }

    /// <summary>Something that shows a text and can be validated (text boxes, text areas, file selectors).</summary>
    public interface IHasText
    {
        string Text { get; }
    }

    public static class Validation
    {
        public static string NotEmpty(IHasText c) => string.IsNullOrWhiteSpace(c.Text) ? "Field cannot be empty" : null;

        public static string NotNegativeInteger(IHasText c) => int.TryParse(c.Text, out var v) && v >= 0 ? null : "Must be an integer, zero or bigger";

        public static string NonZeroPositiveInteger(IHasText c) => int.TryParse(c.Text, out var v) && v > 0 ? null : "Must be an integer bigger than zero";
    }

    /// <summary>Groups the validations of several fields: IsValid and Revalidate run them all; OnValidation hears every change of the overall state.</summary>
    public class Validator
    {
        private readonly List<(object field, Func<bool> validate)> _fields = new List<(object, Func<bool>)>();
        private readonly Dictionary<object, bool> _lastResults = new Dictionary<object, bool>();
        private readonly List<Action<ValidationState>> _onValidation = new List<Action<ValidationState>>();

        internal void Register(object field, Func<bool> validateAndShow) => _fields.Add((field, validateAndShow));

        /// <summary>Called by a field after it validated itself (on input or change).</summary>
        internal void Report(object field, bool valid)
        {
            _lastResults[field] = valid;
            Notify(_lastResults.Values.All(v => v));
        }

        public bool IsValid => RunAll();

        public void Revalidate() => Notify(RunAll());

        public void OnValidation(Action<ValidationState> onValidation) => _onValidation.Add(onValidation);

        private void Notify(bool valid)
        {
            foreach (var a in _onValidation.ToArray()) a(valid ? ValidationState.Valid : ValidationState.Invalid);
        }

        private bool RunAll()
        {
            var valid = true;
            foreach (var (field, validate) in _fields.ToArray())
            {
                var ok = validate();
                _lastResults[field] = ok;
                valid &= ok;
            }
            return valid;
        }
    }
}

namespace Tesserae.HTML
{
    /// <summary>Keeps the namespace Tesserae.HTML, which the program imports, in existence.</summary>
    internal static class NamespaceMarker { }
}
