using System.Collections.Generic;

namespace Mosaik
{
    /// <summary>A value that may be missing.</summary>
    public readonly struct Optional<T>
    {
        private readonly T _value;

        private Optional(T value)
        {
            _value = value;
            HasValue = true;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new System.InvalidOperationException("The optional value is missing.");

        public T GetValueOrDefault() => HasValue ? _value : default;

        public T GetValueOrDefault(T defaultValue) => HasValue ? _value : defaultValue;

        public static Optional<T> None() => default;

        public static Optional<T> Some(T value) => new Optional<T>(value);

        /// <summary>A value converts to Some, except the type's default (e.g. an empty selection), which is None.</summary>
        public static implicit operator Optional<T>(T value) => EqualityComparer<T>.Default.Equals(value, default) ? None() : Some(value);

        public override string ToString() => HasValue ? _value?.ToString() ?? "" : "";
    }
}
