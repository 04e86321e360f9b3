// Stand-in for Android's main looper (the Android host is not available here): one thread, the
// host's, runs queued work in order; await continuations and Device.BeginInvokeOnMainThread come
// back to it through its SynchronizationContext.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace StandIns
{
    public static class MainLooper
    {
        static readonly Queue<(SendOrPostCallback, object)> s_queue = new Queue<(SendOrPostCallback, object)>();
        static Thread s_thread;

        public static SynchronizationContext Context { get; } = new LooperContext();

        /// <summary>Makes the calling thread the main thread and installs the looper's context on it.</summary>
        public static void Prepare()
        {
            s_thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        public static bool IsMainThread => Thread.CurrentThread == s_thread;

        public static void Post(Action action) => Context.Post(_ => action(), null);

        /// <summary>Runs queued work on the main thread and waits for more until none has come for
        /// settleMs milliseconds (or maxMs has passed in all).</summary>
        public static void RunUntilIdle(int settleMs = 200, int maxMs = 30000)
        {
            var total = Stopwatch.StartNew();
            while (total.ElapsedMilliseconds < maxMs && RunOne(settleMs)) { }
        }

        /// <summary>Runs one queued item, waiting up to waitMs for one; false if none came.</summary>
        public static bool RunOne(int waitMs)
        {
            (SendOrPostCallback cb, object state) item;
            lock (s_queue)
            {
                if (s_queue.Count == 0 && !Monitor.Wait(s_queue, waitMs))
                    return false;
                if (s_queue.Count == 0)
                    return false;
                item = s_queue.Dequeue();
            }
            item.cb(item.state);
            return true;
        }

        class LooperContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (s_queue)
                {
                    s_queue.Enqueue((d, state));
                    Monitor.PulseAll(s_queue);
                }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
                    done.Wait();
                    if (error != null)
                        throw error;
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
