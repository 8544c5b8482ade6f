using System;
using System.Diagnostics;
using System.Threading;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
	/// <summary>
	/// Base class for all wrapper classes to be instantiated for the VSDK.
	/// </summary>
	internal class VsdkWrapperBase : IDisposable
	{
		#region Private fields

		/// <summary>
		/// The logger object for 'this' type.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(VsdkWrapperBase));

		/// <summary>
		/// A counter for the number of 'live' VsdkWrapperBase instances
		/// The wrapper classes are "create and forget" patterns. Since 
		/// there is no automatic garbage collection for VSDK, we fall back to this one.
		/// This counter shall be increased, when creating a new instance, and decreased when
		/// it is Disposed again.
		/// </summary>
		private static volatile int instanceCounterBase;

		/// <summary>
		/// A counter for the number of created instances of ('my') VsdkWrapperBase objects.
		/// This counter will never be decreased. For debugging purposes, this can be used, 
		/// to find memory issues (too many objects in memory).
		/// </summary>
		private static volatile int instanceCounterBaseLifeTime;

		#endregion

		#region Private Property

		/// <summary>
		/// ManagedThreadId of the thread where the object is expected to be accessed.
		/// </summary>
		private int ManagedThreadId { get; set; }

		#endregion

		#region Internal methods

		/// <summary>
		/// This method must be called from NUnit-Tests to make sure, that tests leave completely 
		/// disposed objects behind.
		/// </summary>
		/// <returns>Number of live instances of mine (should be zero when calling after last test)</returns>
		internal static int GetInstanceCounterBase()
		{
			return instanceCounterBase;
		}

		/// <summary>
		/// Counter for debugging purposes. Is accessed with the same method as GetInstanceCounterBase.
		/// However, since that one is called from various tests, it is not "thread-safe". That is exactly
		/// the thing we need to detect in these tests, so we need the second Counter for memory leak debugging.
		/// </summary>
		/// <returns></returns>
		internal static int GetInstanceCounterBaseLifeTime()
		{
			return instanceCounterBaseLifeTime;
		}

		#endregion

		internal VsdkWrapperBase()
		{
			instanceCounterBase++;
			instanceCounterBaseLifeTime++;
		}

		/// <summary>
		/// Validates, if the context is the same as the ManagedThreadId
		/// </summary>
		/// <param name="value">Value given from caller</param>
		protected void ValidateThreadContext(object value)
		{
			// A null value is never checked. ManagedThreadId stays 0 until SetThreadContext
			// receives a non-null value, so any non-null value checked before that is reported
			// from every thread.
			if (value == null || Thread.CurrentThread.ManagedThreadId == ManagedThreadId)
			{
				return;
			}

			var stackTrace = new StackTrace();
			const string ErrorMessage = "Invalid thread context in {0}";
			// Frame 1 is the caller of this method, so the log names the wrapper member that was
			// used from the wrong thread.
			Logger.ErrorFormat(ErrorMessage, stackTrace.GetFrame(1).GetMethod().Name);
			Debugger.Break();
		}

		/// <summary>
		/// Sets the ManagedThreadId of the thread where the context is given
		/// </summary>
		protected void SetThreadContext(object oldValue, object newValue)
		{
			// Replacing one non-null value with another is reported, because the old value is
			// expected to be disposed and set to null first.
			if (newValue != null && oldValue != null)
			{
				var stackTrace = new StackTrace();
				const string ErrorMessage = "Old value not null; Not disposed? Thread context {0}";
				Logger.ErrorFormat(ErrorMessage, stackTrace.GetFrame(1).GetMethod().Name);
				Debugger.Break();
			}

			// A null value resets the owner to 0. No managed thread has id 0, so any later
			// non-null value checked without a new SetThreadContext is reported as a wrong thread.
			ManagedThreadId = newValue == null ? 0 : Thread.CurrentThread.ManagedThreadId;
		}

		///<summary>
		/// Property to avoid unintended multiple Dispose calls
		/// They are only meaningful once.
		/// </summary>
		private bool Disposed
		{
			set;
			get;
		}

		/// <summary>
		/// Dispose of unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (Disposed)
				{
					return;
				}

				// If DisposeInternal throws, the live counter is not decremented, but the finally
				// still marks the object disposed. A second Dispose then does nothing, and the
				// instance stays counted as live.
				this.DisposeInternal();

				// This is reached only on the first successful Dispose, so each instance lowers
				// the live counter at most once.
				instanceCounterBase--;
			}
			finally
			{
				Disposed = true;
			}
		}

		internal virtual void DisposeInternal()
		{
		}
	}
}
