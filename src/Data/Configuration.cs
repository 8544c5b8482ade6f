using System;
using System.Threading;
using Ixdalin.Utilities;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
	/// <summary>
	/// The configuration is received by the command line.
	/// </summary>
	internal sealed class Configuration : IDisposable
	{
		/// <summary>
		/// The Mutex which will be owned, if initialized already
		/// </summary>
		private Mutex instanceMutex;

		/// <summary>
		/// To increment the instance number for the MonitorWallApp for the same server (IP-Address)
		/// </summary>
		private int instanceNo;

		/// <summary>
		/// The given connection string from the command line
		/// </summary>
		internal string ConnectionString { get; private set; }

		/// <summary>
		/// The max channel count as given from the command line. If this value is -1,
		/// All logical channels will be used as defined on the VMS
		/// </summary>
		internal int MaxChannelCount { get; private set; }

		/// <summary>
		/// The video monitor number on VMS - default 1
		/// </summary>
		internal int VideoMonitorNumber { get; private set; }

		/// <summary>
		/// If the thumbnails should be shown or not - default false 
		/// </summary>
		internal bool ShowThumbnails { get; private set; }

		/// <summary>
		/// The language as given by the command line, if present.
		/// </summary>
		internal string Language { get; private set; }

		/// <summary>
		/// Constructor without parameters
		/// </summary>
		internal Configuration()
		{
			ClearValues();
		}

		/// <summary>
		/// Cleans up all values to defaults
		/// </summary>
		private void ClearValues()
		{
			ConnectionString = string.Empty;
			MaxChannelCount = -1;
			VideoMonitorNumber = 1;
			ShowThumbnails = false;
			Language = string.Empty;
		}

		/// <summary>
		/// Reads out the parameters from the command lines, which were given, when starting the application.
		/// If values are not contained within the command line, the defaults will be set.
		/// </summary>
		/// <param name="args">The strings, which are given by the command line</param>
		/// <param name="errorMsg">An error message in case of an exception or addition information (not really an error...)</param>
		internal void ReadFromCommandLine(string[] args, out string errorMsg)
		{
			errorMsg = string.Empty;
			try
			{
				// Tests the command line for connectionString and maxMonitorNumber first
				var commandLine = new CommandLine(args);

				// The short name is tried first. The long name is used only when the short one
				// gives an empty value.
				var connectionStringArgument = commandLine.ArgumentAsString("c", string.Empty);
				if (string.IsNullOrEmpty(connectionStringArgument.Value))
				{
					connectionStringArgument = commandLine.ArgumentAsString("connectionString", string.Empty);
				}

				if (!string.IsNullOrEmpty(connectionStringArgument.Value))
				{
					ConnectionString = connectionStringArgument.Value;

					// -1 is both the default and the marker for "not given". An explicit -1 under
					// "m" therefore falls through to "maxMonitorNumber", and -1 means all
					// channels.
					var maxMonitorNumberArgument = commandLine.ArgumentAsInt("m", -1);
					if (maxMonitorNumberArgument.Value == -1)
					{
						maxMonitorNumberArgument = commandLine.ArgumentAsInt("maxMonitorNumber", -1);
					}

					MaxChannelCount = maxMonitorNumberArgument.Value;

					var videoMonitorNumberArgument = commandLine.ArgumentAsInt("v", -1);
					if (videoMonitorNumberArgument.Value == -1)
					{
						videoMonitorNumberArgument = commandLine.ArgumentAsInt("videoMonitorNumber", -1);
					}

					VideoMonitorNumber = videoMonitorNumberArgument.Value;
					// Monitor numbers start at 1. Zero, negative or missing values all become 1.
					if (VideoMonitorNumber < MonitorWallConstants.VideoMonitorNumberMinValue)
					{
						VideoMonitorNumber = MonitorWallConstants.VideoMonitorNumberMinValue;
					}

					// Both names default to true and the results are combined with AND. Thumbnails
					// are on unless either name is set to false, even though the constructor
					// default is false.
					var showThumbnailsArgumentShort = commandLine.ArgumentAsBool("t", true);
					var showThumbnailsArgument = commandLine.ArgumentAsBool("showThumbnails", true);
					ShowThumbnails = showThumbnailsArgumentShort.Value && showThumbnailsArgument.Value;

					var languageArgument = commandLine.ArgumentAsString("l", string.Empty);
					if (string.IsNullOrEmpty(languageArgument.Value))
					{
						languageArgument = commandLine.ArgumentAsString("language", string.Empty);
					}

					if (!string.IsNullOrEmpty(languageArgument.Value))
					{
						// One language should only be specified
						Language = languageArgument.Value;
					}
				}
				else if (args.Length > 0)
				{
					ConnectionString = args[0];
					if (args.Length > 1)
					{
						// Optional - If arg.Length == 1 this defaults to -1
						// -1 means all channesl shall be used
						// As the MaxMonitorNumber is described on VMS
						try
						{
							MaxChannelCount = Convert.ToInt32(args[1]);
						}
						catch (Exception ex)
						{
							// A bad channel limit keeps the connection string. Only
							// MaxChannelCount falls back to -1, and the message is returned in
							// errorMsg.
							errorMsg = string.Format("Failed ReadFromCommandLine;\n{0}", ex);
							MaxChannelCount = -1;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any other failure resets every value, so a partly read command line is never
				// left behind.
				ClearValues();
				errorMsg = string.Format("Failed ReadFromCommandLine;\n{0}", ex);
			}
		}

		/// <summary>
		/// Gets the Ip-Address of the server and port No
		/// </summary>
		/// <returns></returns>
		internal string GetIpAddressAndPortNo()
		{
			var connectionInfo = new ConnectionInfo(ConnectionString);
			return connectionInfo.IpAddressAndPortNo;
		}

		// To test a possible limitation of application instances, 
		// this number may be incremented every time, wnen GetInstanceNumber is called.
		internal int GetInstanceNumber()
		{
			// The number is worked out once and then cached until Dispose resets it.
			if (instanceNo > 0)
			{
				return instanceNo;
			}

			instanceNo = 0;
			var ipAddressAndPort = GetIpAddressAndPortNo();
			var mutexInitialized = false;
			while (!mutexInitialized)
			{
				var instanceMutexName = string.Format("{0}_{1}_{2}", "MonitorWallApp_Instance_Mutex", ipAddressAndPort, ++instanceNo);
				try
				{
					// The owned mutex is kept in a field, so this process holds the number until
					// Dispose closes it. A second instance for the same server then gets the next
					// free number.
					instanceMutex = new Mutex(true, instanceMutexName, out mutexInitialized);
				}
				catch (Exception)
				{
					// ignore exceptions - only try to create some kind of unique instance id (number)
				}

				// The mutex was not newly created here, so another process holds this number. The
				// handle is closed before the next number is tried.
				if (instanceMutex != null && !mutexInitialized)
				{
					instanceMutex.Close();
				}

				// After 101 tries the loop stops and returns 101, and no mutex is owned.
				if (instanceNo > 100)
				{
					break;
				}
			}

			return instanceNo;
		}

		#region IDisposable members

		/// <summary>
		/// Marks, if this object is disposed (as flagged conventional)
		/// </summary>
		private bool Disposed { get; set; }

		/// <summary>
		/// Do whatever necessary to close disposable things.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (Disposed)
				{
					return;
				}

				if (instanceMutex != null)
				{
					// Closing the mutex frees its name for another instance. instanceNo is reset
					// so that the number is not returned as still held.
					instanceMutex.Close();
					instanceMutex = null;
					instanceNo = 0;
				}
			}
			finally
			{
				Disposed = true;
			}
		}

		#endregion
	}
}
