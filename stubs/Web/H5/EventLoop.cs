// Stand-in for the browser's event loop: one thread runs every callback, timer and await continuation of the page.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace H5.Core
{
    /// <summary>
    /// The page's event loop. Callbacks run on the thread that calls <see cref="Settle"/> (or <see cref="Run"/>),
    /// with a SynchronizationContext installed so every await continues on the loop.
    /// </summary>
    public static class EventLoop
    {
        private sealed class Timer
        {
            public int Id;
            public long DueMs;
            public int IntervalMs;
            public bool Repeat;
            public Action Callback;
            public bool Waited;
        }

        private sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => EventLoop.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsOnLoop) d(state);
                else
                {
                    using (var done = new ManualResetEventSlim())
                    {
                        EventLoop.Post(() => { try { d(state); } finally { done.Set(); } });
                        done.Wait();
                    }
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private static readonly object _lock = new object();
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static readonly List<Timer> _timers = new List<Timer>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private static readonly LoopContext _context = new LoopContext();
        private static int _nextTimerId = 1;
        private static int _inFlight;
        [ThreadStatic] private static bool _onLoop;
        private static string _downloadsFolder;

        /// <summary>The SynchronizationContext of the loop.</summary>
        public static SynchronizationContext Context => _context;

        /// <summary>True while the current thread is running the loop.</summary>
        public static bool IsOnLoop => _onLoop;

        /// <summary>Longest time one Settle waits for requests in flight.</summary>
        public static TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>One-shot timers due within this span are waited for by Settle.</summary>
        public static TimeSpan TimerWait { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>Longest time one Settle keeps waiting for timers (stops chains of timers that re-arm themselves).</summary>
        public static TimeSpan SettleLimit { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>Exceptions thrown by callbacks on the loop (also written to stderr).</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>Folder where &lt;a download&gt; clicks save files.</summary>
        public static string DownloadsFolder
        {
            get
            {
                if (_downloadsFolder == null)
                {
                    _downloadsFolder = Path.Combine(Path.GetTempPath(), "browser-downloads-" + Environment.ProcessId);
                }
                Directory.CreateDirectory(_downloadsFolder);
                return _downloadsFolder;
            }
            set { _downloadsFolder = value; }
        }

        /// <summary>Paths of the files saved so far, oldest first.</summary>
        public static List<string> Downloads { get; } = new List<string>();

        /// <summary>Milliseconds since the loop started (the clock of timers).</summary>
        public static double Now => _clock.Elapsed.TotalMilliseconds;

        /// <summary>Number of requests in flight.</summary>
        public static int InFlight => Volatile.Read(ref _inFlight);

        public static void Post(Action action)
        {
            if (action == null) return;
            lock (_lock)
            {
                _queue.Enqueue(action);
            }
            _signal.Set();
        }

        public static void BeginRequest() => Interlocked.Increment(ref _inFlight);

        /// <summary>Ends a request: its completion runs on the loop.</summary>
        public static void EndRequest(Action completion)
        {
            Post(() =>
            {
                Interlocked.Decrement(ref _inFlight);
                completion?.Invoke();
            });
        }

        /// <summary>A one-shot timer; Settle waits for it when it is due within <see cref="TimerWait"/> (unless waited is false).</summary>
        public static int SetTimeout(Action callback, double ms, bool waited = true) => AddTimer(callback, ms, false, waited);

        public static int SetInterval(Action callback, double ms) => AddTimer(callback, ms, true, false);

        public static void ClearTimer(double id)
        {
            lock (_lock)
            {
                _timers.RemoveAll(t => t.Id == (int)id);
            }
        }

        private static int AddTimer(Action callback, double ms, bool repeat, bool waited)
        {
            var delay = Math.Max(0, (int)(double.IsNaN(ms) ? 0 : ms));
            lock (_lock)
            {
                var t = new Timer
                {
                    Id = _nextTimerId++,
                    DueMs = (long)Now + delay,
                    IntervalMs = Math.Max(delay, 1),
                    Repeat = repeat,
                    Waited = waited && !repeat,
                    Callback = callback
                };
                _timers.Add(t);
                _signal.Set();
                return t.Id;
            }
        }

        /// <summary>Runs the action on the loop, then settles.</summary>
        public static void Run(Action action)
        {
            Post(action);
            Settle();
        }

        /// <summary>
        /// Runs the loop until nothing is ready and no request is in flight. One-shot timers due within
        /// <see cref="TimerWait"/> are waited for; intervals run only when due.
        /// </summary>
        public static void Settle()
        {
            var wasOnLoop = _onLoop;
            var previous = SynchronizationContext.Current;
            _onLoop = true;
            SynchronizationContext.SetSynchronizationContext(_context);
            var started = Now;
            try
            {
                while (true)
                {
                    if (RunOneReady()) continue;

                    if (InFlight > 0)
                    {
                        if (Now - started > RequestTimeout.TotalMilliseconds)
                        {
                            Console.Error.WriteLine("[loop] gave up waiting for " + InFlight + " request(s) in flight");
                            break;
                        }
                        _signal.WaitOne(50);
                        continue;
                    }

                    long? nextDue = null;
                    lock (_lock)
                    {
                        foreach (var t in _timers)
                        {
                            if (t.Waited && (nextDue == null || t.DueMs < nextDue)) nextDue = t.DueMs;
                        }
                    }
                    if (nextDue != null && nextDue.Value - Now <= TimerWait.TotalMilliseconds && Now - started < SettleLimit.TotalMilliseconds)
                    {
                        var wait = (int)Math.Max(1, nextDue.Value - Now);
                        _signal.WaitOne(wait);
                        continue;
                    }
                    break;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                _onLoop = wasOnLoop;
            }
        }

        /// <summary>Runs one queued callback or one due timer; false when nothing is ready.</summary>
        private static bool RunOneReady()
        {
            Action action = null;
            lock (_lock)
            {
                if (_queue.Count > 0)
                {
                    action = _queue.Dequeue();
                }
                else
                {
                    var now = (long)Now;
                    Timer due = null;
                    foreach (var t in _timers)
                    {
                        if (t.DueMs <= now && (due == null || t.DueMs < due.DueMs)) due = t;
                    }
                    if (due != null)
                    {
                        if (due.Repeat) due.DueMs = now + due.IntervalMs;
                        else _timers.Remove(due);
                        action = due.Callback;
                    }
                }
            }
            if (action == null) return false;
            Invoke(action);
            return true;
        }

        private static void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                lock (Errors) Errors.Add(e);
                Console.Error.WriteLine("[loop] uncaught: " + e);
            }
        }

        /// <summary>Saves a download into <see cref="DownloadsFolder"/> and records its path.</summary>
        public static string SaveDownload(string fileName, byte[] bytes)
        {
            fileName = string.IsNullOrWhiteSpace(fileName) ? "download" : Path.GetFileName(fileName.Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "download";
            var path = Path.Combine(DownloadsFolder, fileName);
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(DownloadsFolder, stem + " (" + i + ")" + ext);
            }
            File.WriteAllBytes(path, bytes ?? new byte[0]);
            lock (Downloads) Downloads.Add(path);
            return path;
        }

        /// <summary>Drops every timer (a page that is left keeps none running).</summary>
        public static void ClearTimers()
        {
            lock (_lock) _timers.Clear();
        }

        /// <summary>Drops queued callbacks, timers and errors (used between pages in tests).</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _queue.Clear();
                _timers.Clear();
            }
            lock (Errors) Errors.Clear();
        }
    }
}
