/*
 * Runs a periodic loop on its own thread. DoWork waits ThreadWaitTime milliseconds on a shutdown
 * event between OnWork calls, and leaves when the event is set, the stop flag is set or the object
 * is disposed. RequestStop sets both flag and event, so a waiting loop wakes at once. Dispose
 * stops the thread, waits up to one second before aborting it, then runs Cleanup and closes the
 * event.
 */
using System;
using System.Threading;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer
{
    /// <summary>
    /// The worker thread is created in the constructor, started by the derived constructor and
    /// calls OnWork once per wait period until a stop is requested or the object is disposed.
    /// </summary>
    internal abstract class WorkerThreadBase : IDisposable
    {
        #region Data Members

        private readonly ILog logger;
        private Thread thread;
        private readonly String threadName;

        /// <summary>
        /// Lets RequestStop wake the waiting thread immediately instead of after the full wait
        /// period.
        /// </summary>
        private readonly ManualResetEvent threadShutdownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Volatile so the worker thread sees a flag written by another thread.
        /// </summary>
        private volatile bool threadMustStop;

        #endregion

        #region Constructor / Dispose

        protected WorkerThreadBase(ILog logger, String threadName)
        {
            this.logger = logger;

            this.threadName = threadName;

            // A null or empty name is replaced, so log lines always carry a name.
            if (String.IsNullOrEmpty(this.threadName))
            {
                this.threadName = "ThreadName";
            }

            // Created but not started; StartWorkerThread starts it.
            thread = new Thread(DoWork);
        }

        /// <summary>
        /// Called last by the derived constructor, so OnWork and ThreadWaitTime only run once the
        /// subclass is initialised.
        /// </summary>
        protected void StartWorkerThread()
        {
            thread.Start();
        }

        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    StopWorkerThread();
                }

                // Runs on every Dispose call, not only the first, so Cleanup overrides must
                // tolerate repeats.
                Cleanup();

                threadShutdownEvent.Close();
            }
            finally
            {
                Disposed = true;
            }
        }

        protected virtual void OnWork()
        {
        }

        protected virtual void Cleanup()
        {
        }

        protected bool Disposed { get; private set; }

        #endregion

        #region Work Thread

        internal void RequestStop()
        {
            if (Disposed)
            {
                return;
            }

            // Only the first request is logged.
            if (!threadMustStop)
            {
                logger.InfoFormat("{0} worker thread: send 'RequestStop'", threadName);
            }
            threadMustStop = true;
            threadShutdownEvent.Set();
        }

        private void StopWorkerThread()
        {
            if (Disposed)
            {
                return;
            }

            RequestStop();
            // Waits one second for the loop to finish. On timeout the thread is aborted and the
            // reference cleared.
            if (thread != null && !thread.Join(1000))
            {
                thread.Abort();
                logger.WarnFormat("{0} worker thread didn't finish on time. Thread aborted.", threadName);
                thread = null;
            }

            logger.InfoFormat("{0} worker thread has terminated.", threadName);
        }

        private void DoWork()
        {
            DateTime lastLoopStarted = DateTime.UtcNow;
            // Disposed and the flag are checked before waiting. WaitForShutdown returns true when
            // signalled, which ends the loop, and false on timeout, which runs OnWork. The first
            // OnWork call therefore comes after one full wait.
            while (!(Disposed || threadMustStop || WaitForShutdown(ThreadWaitTime())))
            {
                try
                {
                    lastLoopStarted = DateTime.UtcNow;
                    OnWork();
                }
                catch (Exception ex)
                {
                    // Exceptions from OnWork are logged with the loop start time in round-trip
                    // format, and the loop continues.
                    logger.ErrorFormat("{0} worker thread: Failed DoWork; last loop started: {1};  {2}", threadName, lastLoopStarted.ToString("o"), ex);
                }
            }

            logger.InfoFormat("{0} worker thread: terminating gracefully.", threadName);
        }

        protected abstract int ThreadWaitTime();

        protected bool WaitForShutdown(int timeoutTime)
        {
            // True if the event was signalled within the timeout, so OnWork can pause in a way
            // that a stop request interrupts.
            return threadShutdownEvent.WaitOne(timeoutTime, false);
        }

        #endregion
    }
}
