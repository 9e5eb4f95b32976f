namespace DaltaRen.Client.Common
{
    using global::System;
    using global::System.Timers;

    using DaltaRen.Shared.Infrastructure.Utilities.Event;

    /// <summary>
    /// TimerWrapper, wrapper around system timer, wrapper is needed for mocking
    /// </summary>
    internal class TimerWrapper : ITimer
    {
        private EventHandler elapsed;
        private readonly Timer timer;
        private bool disposed;

        /// <summary>
        /// Interval is in milliseconds. System.Timers.Timer throws an ArgumentException for values
        /// of zero or less, or above Int32.MaxValue.
        /// </summary>
        public TimerWrapper(double interval)
        {
            this.timer = new Timer(interval);
            this.timer.Elapsed += this.OnElapsedTimerInternal;
        }

        public event EventHandler Elapsed
        {
            // Lock-free subscribe. If another thread changed the field between the read and the
            // swap, the combine is retried, so concurrent subscriptions are not lost.
            add
            {
                EventHandler originalHandler;
                EventHandler currentHandler = this.elapsed;

                do
                {
                    originalHandler = currentHandler;
                    EventHandler updatedHandler = (EventHandler)Delegate.Combine(originalHandler, value);
                    currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.elapsed, updatedHandler, originalHandler);
                }
                while (currentHandler != originalHandler);
            }

            // Same retry for unsubscribe. Removing a handler that was never added leaves the list
            // unchanged.
            remove
            {
                EventHandler originalHandler;
                EventHandler currentHandler = this.elapsed;

                do
                {
                    originalHandler = currentHandler;
                    EventHandler updatedHandler = (EventHandler)Delegate.Remove(originalHandler, value);
                    currentHandler = global::System.Threading.Interlocked.CompareExchange(ref this.elapsed, updatedHandler, originalHandler);
                }
                while (currentHandler != originalHandler);
            }
        }

        public bool AutoReset
        {
            get => this.timer.AutoReset;
            set => this.timer.AutoReset = value;
        }

        public double Interval
        {
            get => this.timer.Interval;
            set => this.timer.Interval = value;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        public void Stop()
        {
            this.timer.Stop();
        }

        public void Start()
        {
            this.timer.Start();
        }

        /// <summary>
        /// A repeated call returns early, so the inner timer is disposed at most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                this.timer?.Dispose();
            }

            this.disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread. Handlers receive the inner
        /// Timer as sender, not this wrapper.
        /// </summary>
        private void OnElapsedTimerInternal(object sender, ElapsedEventArgs e)
        {
            EventHelper.RaiseEvent(sender, this.elapsed, e);
        }
    }
}
