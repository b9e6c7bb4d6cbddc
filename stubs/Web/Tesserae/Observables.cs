// Stands in for Tesserae's observables (IObservable, SettableObservable, ObservableList, combined and read-only views).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tesserae
{
    public interface IObservable<out T>
    {
        T Value { get; }
        void Observe(Action<T> valueGetter);
        void ObserveFutureChanges(Action<T> valueGetter);
    }

    /// <summary>Keeps the subscribers of one observable and calls them with its current value.</summary>
    internal sealed class Subscribers<T>
    {
        private readonly List<Action<T>> _list = new List<Action<T>>();
        public void Add(Action<T> a) => _list.Add(a);
        public void Remove(Action<T> a) => _list.Remove(a);
        public void Notify(T value)
        {
            foreach (var a in _list.ToArray()) a(value);
        }
    }

    public class SettableObservable<T> : IObservable<T>
    {
        private readonly Subscribers<T> _subscribers = new Subscribers<T>();
        private T _value;

        public SettableObservable() { }

        public SettableObservable(T value) { _value = value; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value) && (value == null || typeof(T).IsValueType || value is string)) return;
                _value = value;
                _subscribers.Notify(value);
            }
        }

        /// <summary>Lets the caller change the current value in place, then notifies.</summary>
        public void Update(Action<T> update)
        {
            update(_value);
            _subscribers.Notify(_value);
        }

        public void Observe(Action<T> valueGetter)
        {
            _subscribers.Add(valueGetter);
            valueGetter(_value);
        }

        public void ObserveFutureChanges(Action<T> valueGetter) => _subscribers.Add(valueGetter);


    }

    public static class SettableObservable
    {
        public static SettableObservable<T> For<T>(T value) => new SettableObservable<T>(value);
    }

    public class ReadOnlyObservable<T> : IObservable<T>
    {
        private readonly IObservable<T> _source;

        public ReadOnlyObservable(IObservable<T> source) { _source = source; }

        public static implicit operator ReadOnlyObservable<T>(SettableObservable<T> source) => new ReadOnlyObservable<T>(source);

        public T Value => _source.Value;
        public void Observe(Action<T> valueGetter) => _source.Observe(valueGetter);
        public void ObserveFutureChanges(Action<T> valueGetter) => _source.ObserveFutureChanges(valueGetter);
    }

    /// <summary>An observable computed from the values of other observables; re-fires when any of them changes.</summary>
    public abstract class CombinedObservableBase<TValue> : IObservable<TValue>
    {
        private readonly Subscribers<TValue> _subscribers = new Subscribers<TValue>();

        protected void Hook<TIn>(IObservable<TIn> source) => source.ObserveFutureChanges(_ => _subscribers.Notify(Value));

        public abstract TValue Value { get; }

        public void Observe(Action<TValue> valueGetter)
        {
            _subscribers.Add(valueGetter);
            valueGetter(Value);
        }

        public void ObserveFutureChanges(Action<TValue> valueGetter) => _subscribers.Add(valueGetter);

    }

    public class CombinedObservable<T1, T2> : CombinedObservableBase<(T1, T2)>
    {
        private readonly IObservable<T1> _o1;
        private readonly IObservable<T2> _o2;

        public CombinedObservable(IObservable<T1> o1, IObservable<T2> o2)
        {
            _o1 = o1; _o2 = o2;
            Hook(o1); Hook(o2);
        }

        public override (T1, T2) Value => (_o1.Value, _o2.Value);
    }

    public class CombinedObservable<T1, T2, T3, T4> : CombinedObservableBase<(T1, T2, T3, T4)>
    {
        private readonly IObservable<T1> _o1;
        private readonly IObservable<T2> _o2;
        private readonly IObservable<T3> _o3;
        private readonly IObservable<T4> _o4;

        public CombinedObservable(IObservable<T1> o1, IObservable<T2> o2, IObservable<T3> o3, IObservable<T4> o4)
        {
            _o1 = o1; _o2 = o2; _o3 = o3; _o4 = o4;
            Hook(o1); Hook(o2); Hook(o3); Hook(o4);
        }

        public override (T1, T2, T3, T4) Value => (_o1.Value, _o2.Value, _o3.Value, _o4.Value);
    }

    public class ObservableList<T> : IList<T>, IObservable<IReadOnlyList<T>>
    {
        private readonly List<T> _items;
        private readonly Subscribers<IReadOnlyList<T>> _subscribers = new Subscribers<IReadOnlyList<T>>();

        public ObservableList() { _items = new List<T>(); }

        public ObservableList(params T[] initialValues) { _items = new List<T>(initialValues ?? Array.Empty<T>()); }

        public ObservableList(bool shouldHook, params T[] initialValues) : this(initialValues) { }

        public ObservableList(IEnumerable<T> initialValues) { _items = new List<T>(initialValues ?? Array.Empty<T>()); }

        public IReadOnlyList<T> Value => _items.ToArray();

        private void Changed() => _subscribers.Notify(Value);

        public void Observe(Action<IReadOnlyList<T>> valueGetter)
        {
            _subscribers.Add(valueGetter);
            valueGetter(Value);
        }

        public void ObserveFutureChanges(Action<IReadOnlyList<T>> valueGetter) => _subscribers.Add(valueGetter);


        public T this[int index]
        {
            get => _items[index];
            set { _items[index] = value; Changed(); }
        }

        public int Count => _items.Count;
        public bool IsReadOnly => false;

        public void Add(T item) { _items.Add(item); Changed(); }

        public void AddRange(IEnumerable<T> items) { _items.AddRange(items); Changed(); }

        public void Clear() { _items.Clear(); Changed(); }

        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public int IndexOf(T item) => _items.IndexOf(item);

        public void Insert(int index, T item) { _items.Insert(index, item); Changed(); }

        public bool Remove(T item)
        {
            var removed = _items.Remove(item);
            if (removed) Changed();
            return removed;
        }

        public void RemoveAt(int index) { _items.RemoveAt(index); Changed(); }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ObservableExtensions
    {
        public static SettableObservable<T> AsSettable<T>(this T value) => new SettableObservable<T>(value);

        public static IDefer Defer<T>(this IObservable<T> observable, Func<T, System.Threading.Tasks.Task<IComponent>> generator) => UI.Defer(observable, generator);
    }
}
