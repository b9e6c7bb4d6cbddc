// Stand-in for the browser's MutationObserver: child-list changes reported later on the event loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace H5.Core
{
    public static partial class dom
    {
        public class MutationObserverInit
        {
            public bool childList;
            public bool subtree;
            public bool attributes;
            public bool characterData;
        }

        public class MutationRecord
        {
            public string type { get; internal set; } = "childList";
            public Node target { get; internal set; }
            public Node[] addedNodes { get; internal set; } = new Node[0];
            public Node[] removedNodes { get; internal set; } = new Node[0];
        }

        /// <summary>Reports child-list changes (with subtree when asked), after the current turn of the loop.</summary>
        public class MutationObserver
        {
            private static readonly List<MutationObserver> Active = new List<MutationObserver>();
            private readonly Action<MutationRecord[], MutationObserver> _callback;
            private readonly List<(Node Target, MutationObserverInit Options)> _targets = new List<(Node, MutationObserverInit)>();
            private readonly List<MutationRecord> _pending = new List<MutationRecord>();
            private bool _scheduled;

            public MutationObserver(Action<MutationRecord[], MutationObserver> callback) { _callback = callback; }
            public MutationObserver(Action<MutationRecord[]> callback) { _callback = (r, o) => callback(r); }

            public void observe(Node target, MutationObserverInit options = null)
            {
                _targets.RemoveAll(t => t.Target == target);
                _targets.Add((target, options ?? new MutationObserverInit { childList = true }));
                lock (Active) if (!Active.Contains(this)) Active.Add(this);
            }

            public void disconnect()
            {
                _targets.Clear();
                _pending.Clear();
                lock (Active) Active.Remove(this);
            }

            public MutationRecord[] takeRecords()
            {
                var r = _pending.ToArray();
                _pending.Clear();
                return r;
            }

            internal static void Notify(Node parent, Node added, Node removed)
            {
                MutationObserver[] observers;
                lock (Active)
                {
                    if (Active.Count == 0) return;
                    observers = Active.ToArray();
                }
                foreach (var o in observers)
                {
                    var watches = o._targets.Any(t => t.Options.childList && (t.Target == parent || (t.Options.subtree && t.Target.contains(parent))));
                    if (!watches) continue;
                    o._pending.Add(new MutationRecord
                    {
                        target = parent,
                        addedNodes = added == null ? new Node[0] : new[] { added },
                        removedNodes = removed == null ? new Node[0] : new[] { removed }
                    });
                    if (!o._scheduled)
                    {
                        o._scheduled = true;
                        EventLoop.Post(o.Deliver);
                    }
                }
            }

            private void Deliver()
            {
                _scheduled = false;
                var records = takeRecords();
                if (records.Length > 0) _callback?.Invoke(records, this);
            }
        }
    }
}
