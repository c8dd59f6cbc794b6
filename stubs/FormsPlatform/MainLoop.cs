// Stand-in for the phone's main (UI) thread: one thread running posted work in order, with its own
// SynchronizationContext so that awaits come back to it, as on a phone.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FormsPlatform
{
    public sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Work, object State)> m_Queue = new BlockingCollection<(SendOrPostCallback, object)>();

        public Thread Thread { get; private set; }
        /// <summary>When the last piece of work ended.</summary>
        public DateTime LastWork { get; private set; } = DateTime.Now;
        /// <summary>Runs after each piece of work, on the loop.</summary>
        public Action AfterEach { get; set; }

        public bool IsIdle(TimeSpan quiet) => m_Queue.Count == 0 && DateTime.Now - LastWork >= quiet;

        public override void Post(SendOrPostCallback d, object state) => TryPost(d, state);

        /// <summary>False once the loop has ended: nothing runs after the app has closed.</summary>
        bool TryPost(SendOrPostCallback d, object state)
        {
            try { m_Queue.Add((d, state)); return true; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>Marks work that only looks at the screen, so it leaves the loop idle.</summary>
        public static readonly object Look = new object();

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                if (TryPost(_ => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, state == Look ? Look : null))
                    done.Wait();
            }
            if (error != null)
                throw error;
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Start()
        {
            Thread = new Thread(Run) { Name = "main", IsBackground = true };
            Thread.Start();
        }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (work, state) in m_Queue.GetConsumingEnumerable())
            {
                try
                {
                    work(state);
                    if (state != Look)
                        AfterEach?.Invoke();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Unhandled on the main thread: " + ex);
                }
                if (state != Look)
                    LastWork = DateTime.Now;
            }
        }

        public void Stop() => m_Queue.CompleteAdding();
    }
}
