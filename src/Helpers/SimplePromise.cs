/*
 * A promise that C# code resolves, shaped as the JavaScript promise the rest of the code expects.
 * Then runs a fulfilled handler at once if Resolve has already happened; otherwise it queues the
 * handler until Resolve runs every queued one with the value. Error and progress handlers are
 * accepted but never called.
 */
using System;
using System.Collections.Generic;

namespace Mosaik.Helpers
{
    /// <summary>A JavaScript promise as C# sees it (what monaco's completion provider returns).</summary>
    public interface IPromise
    {
        void Then(Delegate fulfilledHandler, Delegate errorHandler = null, Delegate progressHandler = null);
    }

    /// <summary>A promise resolved from C# code (handed to monaco's completion provider).</summary>
    public sealed class SimplePromise : IPromise
    {
        private readonly List<Delegate> _onResolved = new List<Delegate>();
        private bool _isResolved;
        private object _value;

        public object Value => _value;

        public void Resolve(object value)
        {
            _value = value;
            _isResolved = true;

            // Looping over a copy keeps the loop valid even if a handler changes the list while it
            // runs.
            foreach (var callback in _onResolved.ToArray())
            {
                Invoke(callback, value);
            }

            // Each queued handler runs once. A second Resolve replaces the value, but the queue is
            // already empty, so no handler runs again.
            _onResolved.Clear();
        }

        public void Then(Delegate fulfilledHandler, Delegate errorHandler = null, Delegate progressHandler = null)
        {
            if (fulfilledHandler is null)
            {
                return;
            }

            if (_isResolved)
            {
                Invoke(fulfilledHandler, _value);
            }
            else
            {
                _onResolved.Add(fulfilledHandler);
            }
        }

        private static void Invoke(Delegate callback, object value)
        {
            // A handler with no parameters is called without the value; any other handler gets the
            // value as its single argument.
            if (callback.Method.GetParameters().Length == 0)
            {
                callback.DynamicInvoke();
            }
            else
            {
                callback.DynamicInvoke(value);
            }
        }
    }
}
