using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using static H5.Core.dom;

namespace Mosaik.API
{
    /// <summary>Messages the server pushes to the page. Read here by asking the server for the messages newer than the last one seen.</summary>
    public static class Websocket
    {
        /// <summary>One message from the server.</summary>
        public sealed class SocketMessage
        {
            public long ID { get; set; }
            public SocketMsgType Type { get; set; }
            public object Data { get; set; }
        }

        private sealed class Subscription
        {
            public IComponent Owner;
            public SocketMsgType Type;
            public Action<object> Handler;
            public bool WasMounted;
        }

        private const int PollIntervalMs = 5000;

        private static readonly List<Subscription> _subscriptions = new List<Subscription>();
        private static double _interval = -1;
        private static long _lastSeen = -1;
        private static bool _polling;
        private static object _page;

        /// <summary>Calls handler with each message of the given type while lifetimeOwner is on the page.</summary>
        public static void Subscribe(IComponent lifetimeOwner, SocketMsgType type, Action<object> handler)
        {
            // A page load starts with none of this (as a browser's reload would), so a new page polls from its own start.
            if (!ReferenceEquals(_page, window))
            {
                _page = window;
                _subscriptions.Clear();
                _interval = -1;
                _lastSeen = -1;
                _polling = false;
            }

            _subscriptions.Add(new Subscription { Owner = lifetimeOwner, Type = type, Handler = handler });

            if (_interval < 0)
            {
                _interval = window.setInterval(_ => PollAsync().FireAndForget(), PollIntervalMs);
            }
        }

        private static async Task PollAsync()
        {
            if (_polling) return;
            _polling = true;
            try
            {
                DropUnmounted();

                if (_subscriptions.Count == 0)
                {
                    window.clearInterval(_interval);
                    _interval = -1;
                    return;
                }

                var messages = await REQ.New("websocket", "messages").WithParameter("since", _lastSeen.ToString()).WithoutProgressBar().GetAsync<SocketMessage[]>();

                // The first answer only tells where the stream stands: older messages are not handed on.
                var firstRead = _lastSeen < 0;
                _lastSeen = Math.Max(_lastSeen, 0);

                foreach (var message in messages ?? new SocketMessage[0])
                {
                    _lastSeen = Math.Max(_lastSeen, message.ID);
                    if (firstRead) continue;

                    foreach (var s in _subscriptions.Where(s => s.Type == message.Type).ToArray())
                    {
                        s.Handler?.Invoke(message.Data);
                    }
                }
            }
            catch (Exception E)
            {
                console.warn("Could not read messages from the server: " + E.Message);
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>Forgets the subscriptions whose owner was on the page and has been removed since.</summary>
        private static void DropUnmounted()
        {
            foreach (var s in _subscriptions.ToArray())
            {
                var mounted = s.Owner is null || s.Owner.Render().isConnected;
                if (mounted)
                {
                    s.WasMounted = true;
                }
                else if (s.WasMounted)
                {
                    _subscriptions.Remove(s);
                }
            }
        }
    }
}
