namespace Ixdalin.Vms.Client.MonitorWallControl.Model
{
    using System;
    using System.Threading;
    using log4net;

    /// <summary>
    ///   this implements a worker thread,
    ///   Supposed to be the base for those worker threads in the Client, to have a common thread worker framework. To make
    ///   sure every worker thread behaves the same way at thread termination and exception handling.
    ///   Derive a worker class from this base.Implement the member function OnWork to execute one loop of your work.
    ///   use  ThreadWaitTime to specify how long one loop should last. VideoStreamWorker.ThreadWaitTime()
    /// </summary>
    internal abstract class WorkerThreadBase : IDisposable
    {
        private readonly ManualResetEvent threadShutdownEvent = new ManualResetEvent(false);
        private readonly ILog logger;
        private readonly string threadName;
        private Thread thread;
        private volatile bool threadMustStop;

        protected WorkerThreadBase(ILog logger, string threadName)
        {
            this.logger = logger;
            this.threadName = threadName;
            // An empty or null name falls back to a fixed placeholder so log lines and the thread
            // name are never blank.
            if (string.IsNullOrEmpty(this.threadName))
            {
                this.threadName = "ThreadName";
            }

            this.thread = new Thread(this.DoWork);
            this.thread.Name = this.threadName;
        }

        /// <summary>
        /// Called last by the derived constructor, so OnWork and ThreadWaitTime only run once the
        /// subclass is initialised.
        /// </summary>
        protected void StartWorkerThread()
        {
            this.thread.Start();
        }

        protected virtual void OnWork()
        {
        }

        protected virtual void Cleanup()
        {
        }

        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            try
            {
                if (!this.Disposed)
                {
                    this.StopWorkerThread();
                }

                // Cleanup runs on every Dispose call, not only the first, so overrides must
                // tolerate being called more than once.
                this.Cleanup();
                this.threadShutdownEvent.Close();
            }
            finally
            {
                // Set in finally so a throwing Cleanup still leaves the object marked disposed and
                // later calls skip StopWorkerThread.
                this.Disposed = true;
            }
        }

        internal void RequestStop()
        {
            if (this.Disposed)
            {
                return;
            }

            // Only the first request is logged; repeated calls still set the flag and the event
            // harmlessly.
            if (!this.threadMustStop)
            {
                this.logger.InfoFormat("{0} worker thread: send 'RequestStop'", this.threadName);
            }

            this.threadMustStop = true;
            // Setting the event wakes DoWork out of its wait at once instead of letting it sleep
            // out ThreadWaitTime.
            this.threadShutdownEvent.Set();
        }

        protected abstract int ThreadWaitTime();

        private void StopWorkerThread()
        {
            if (this.Disposed)
            {
                return;
            }

            this.RequestStop();
            // Waits at most 1000 ms for the loop to exit; after that the thread is aborted, which
            // can interrupt OnWork mid-step.
            if (this.thread != null && !this.thread.Join(1000))
            {
                this.thread.Abort();
                this.logger.WarnFormat("{0} worker thread didn't finish on time. Thread aborted.", this.threadName);
                this.thread = null;
            }

            this.logger.InfoFormat("{0} worker thread has terminated.", this.threadName);
        }

        private void DoWork()
        {
            DateTime start = DateTime.UtcNow;

            while (true)
            {
                if (this.Disposed)
                {
                    break;
                }

                if (this.threadMustStop)
                {
                    break;
                }

                // The wait comes before the work, so the first OnWork runs only after one full
                // ThreadWaitTime, and a stop request during the wait skips the pending loop.
                if (this.WaitForShutdown(this.ThreadWaitTime()))
                {
                    break;
                }

                try
                {
                    start = DateTime.UtcNow;
                    this.OnWork();
                }
                catch (Exception e)
                {
                    this.logger.ErrorFormat("{0} worker thread: Failed DoWork; last loop started: {1};  {2}", this.threadName, start.ToString("o"), e);
                }
            }

            this.logger.InfoFormat("{0} worker thread: terminating gracefully.", this.threadName);
        }

        /// <summary>
        /// Returns true when a stop was requested within the timeout; derived classes can use it to
        /// sleep interruptibly inside OnWork.
        /// </summary>
        protected bool WaitForShutdown(int timeoutTime)
        {
            return this.threadShutdownEvent.WaitOne(timeoutTime, false);
        }
    }
}
