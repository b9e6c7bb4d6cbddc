// Stand-in for the browser's event loop: one thread runs every callback, timer and await continuation of the page.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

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

        /// <summary>The loop's task scheduler: callbacks run as its tasks, so ContinueWith and StartNew from them stay on the loop.</summary>
        private sealed class LoopScheduler : TaskScheduler
        {
            protected override void QueueTask(Task task) => Post(() => TryExecuteTask(task));

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => _onLoop && TryExecuteTask(task);

            protected override IEnumerable<Task> GetScheduledTasks() => Array.Empty<Task>();
        }

        private static readonly object _lock = new object();
        private static readonly Queue<Action> _queue = new Queue<Action>();
        private static readonly List<Timer> _timers = new List<Timer>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private static readonly LoopContext _context = new LoopContext();
        private static readonly LoopScheduler _scheduler = new LoopScheduler();

        static EventLoop()
        {
            // Settle blocks its thread while work handed to Task.Run runs on the pool: keep threads ready for that work,
            // so it does not wait for the pool to grow.
            ThreadPool.GetMinThreads(out var workers, out var io);
            ThreadPool.SetMinThreads(Math.Max(workers, 16), Math.Max(io, 16));
        }
        private static int _nextTimerId = 1;
        private static int _inFlight;
        [ThreadStatic] private static bool _onLoop;
        private static int _offLoop;
        // Marks the loop's execution context; counts the pool threads running work that flowed from it (e.g. Task.Run).
        private static readonly AsyncLocal<object> _fromLoop = new AsyncLocal<object>(e =>
        {
            if (!e.ThreadContextChanged || _onLoop) return;
            if (e.PreviousValue == null && e.CurrentValue != null) Interlocked.Increment(ref _offLoop);
            else if (e.PreviousValue != null && e.CurrentValue == null) Interlocked.Decrement(ref _offLoop);
        });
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
        public static void EndRequest(Action completion) => Post(new Ending(completion).Run);

        /// <summary>The end of a request; dropped by Reset, it still stops counting as in flight.</summary>
        private sealed class Ending
        {
            private readonly Action _completion;

            public Ending(Action completion) => _completion = completion;

            public void Run()
            {
                Interlocked.Decrement(ref _inFlight);
                // Awaits begun off the loop (Task.Run) captured no context; under the loop's context .NET would send
                // their continuations to the pool. Without it they run here, on the page's one thread, as in a browser.
                var context = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                try
                {
                    _completion?.Invoke();
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(context);
                }
            }

            public void Drop() => Interlocked.Decrement(ref _inFlight);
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
            var mark = _fromLoop.Value;
            _fromLoop.Value = _context;
            SynchronizationContext.SetSynchronizationContext(_context);
            var started = Now;
            var graced = false;
            var poolWaits = 0;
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
                    // Work a callback handed to Task.Run (the page's own thread in a browser) may not have sent its request yet.
                    if ((Volatile.Read(ref _offLoop) > 0 || ThreadPool.PendingWorkItemCount > 0) && Now - started < SettleLimit.TotalMilliseconds && (poolWaits += 2) <= TimerWait.TotalMilliseconds)
                    {
                        _signal.WaitOne(2);
                        graced = false;
                        continue;
                    }
                    // A work item handed to Task.Run may sit unseen between the pool's queue and its thread: look once more.
                    if (!graced)
                    {
                        graced = true;
                        Thread.Sleep(25);
                        continue;
                    }
                    break;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                _fromLoop.Value = mark;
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
            Exception error = null;
            if (action.Target is Ending)
            {
                // A request's end runs outside any task, so awaits begun off the loop continue here inline.
                try { action(); } catch (Exception e) { error = e; }
            }
            else
            {
                var task = new Task(action);
                task.RunSynchronously(_scheduler);
                error = task.Exception?.InnerException;
            }
            if (error != null)
            {
                lock (Errors) Errors.Add(error);
                Console.Error.WriteLine("[loop] uncaught: " + error);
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
                foreach (var action in _queue) (action.Target as Ending)?.Drop();
                _queue.Clear();
                _timers.Clear();
            }
            lock (Errors) Errors.Clear();
        }
    }
}
