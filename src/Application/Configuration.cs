using System;

namespace Ixdalin.Vms.Client.MonitorWallControl.Application
{
    /// <summary>
    /// Configuration class, which is initialized with the parameters from command line.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    internal sealed class Configuration : IDisposable
    {
        /// <summary>
        /// Combined with the address part of the connection string and a running number to form one
        /// mutex name per instance slot.
        /// </summary>
        private const string MONITOR_WALL_INSTANCE_MUTEX_NAME_BASE = "MonitorWallApp_Instance_Mutex";

        /// <summary>
        /// Held for the life of this object so the slot number stays claimed; released in Dispose.
        /// </summary>
        private System.Threading.Mutex instanceMutex = null;
        /// <summary>
        /// Zero means no slot has been claimed yet; GetInstanceNumber reuses any value above zero.
        /// </summary>
        private Int32 instanceNo = 0;

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        internal String ConnectionString { get; private set; }

        /// <summary>
        /// Gets the maximum number of cameras/channels for the monitor wall.
        /// </summary>
        internal Int32 MaxChannelCount { get; private set; }
        /// <summary>
        /// Gets the video monitor number.
        /// </summary>
        internal Int32 VideoMonitorNumber { get; private set; }
        /// <summary>
        /// Gets a value indicating whether to show or hide the thumbnails for exported panes
        /// </summary>
        internal Boolean ShowThumbnails { get; private set; }
        /// <summary>
        /// Gets the language.
        /// </summary>
        internal string Language { get; private set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal Configuration()
        {
            // Initialize with default values.
            ClearValues();
        }

        /// <summary>
        /// Clears the values.
        /// </summary>
        private void ClearValues()
        {
            this.ConnectionString = String.Empty;
            // -1 means no channel count was given on the command line.
            this.MaxChannelCount = -1;
            // Monitor numbers start at 1, so 1 is both the default and the lower bound.
            this.VideoMonitorNumber = 1;
            this.ShowThumbnails = false;
            this.Language = String.Empty;
        }

        /// <summary>
        /// Initializes data members with the values from the command line parameters.
        /// </summary>
        /// <param name="args">Command line parameters.</param>
        /// <param name="errorMsg">Error message.</param>
        internal void ReadFromCommandLine(String[] args, out String errorMsg)
        {
            errorMsg = String.Empty;
            try
            {
                Ixdalin.Utilities.CommandLine commandLine = new Ixdalin.Utilities.CommandLine(args);

                // connectionString
                Ixdalin.Utilities.CommandLineArgument<String> strArg = commandLine.ArgumentAsString("c", String.Empty);
                // The short switch wins; the long name is read only when the short one is missing
                // or empty.
                if (String.IsNullOrEmpty(strArg.Value))
                {
                    strArg = commandLine.ArgumentAsString("connectionString", String.Empty);
                }
                // Named switches are honoured only when a connection string was given by name;
                // otherwise the arguments are read by position.
                if (!String.IsNullOrEmpty(strArg.Value))
                {
                    this.ConnectionString = strArg.Value;

                    // maxChannelCount
                    Ixdalin.Utilities.CommandLineArgument<Int32> intArg = commandLine.ArgumentAsInt("m", -1);
                    // -1 is both the default and the "not given" marker, so an explicit -1 also
                    // falls through to the long name.
                    if (intArg.Value == -1)
                    {
                        intArg = commandLine.ArgumentAsInt("maxMonitorNumber", -1);
                    }
                    this.MaxChannelCount = intArg.Value;

                    // videoMonitorNumber
                    intArg = commandLine.ArgumentAsInt("v", -1);
                    if (intArg.Value == -1)
                    {
                        intArg = commandLine.ArgumentAsInt("videoMonitorNumber", -1);
                    }
                    this.VideoMonitorNumber = intArg.Value;
                    // Zero, negative or missing values all become monitor 1.
                    if (this.VideoMonitorNumber < MonitorWallConstants.VideoMonitorNumberMinValue)
                    {
                        this.VideoMonitorNumber = MonitorWallConstants.VideoMonitorNumberMinValue;
                    }

                    // showThumbnails: off unless either name is given (alone, or as true).
                    Ixdalin.Utilities.CommandLineArgument<Boolean> boolArg = commandLine.ArgumentAsBool("t", false);
                    Ixdalin.Utilities.CommandLineArgument<Boolean> boolArgLong = commandLine.ArgumentAsBool("showThumbnails", false);
                    this.ShowThumbnails = boolArg.Value || boolArgLong.Value;

                    // language
                    strArg = commandLine.ArgumentAsString("l", String.Empty);
                    if (String.IsNullOrEmpty(strArg.Value))
                    {
                        strArg = commandLine.ArgumentAsString("language", String.Empty);
                    }
                    if (!String.IsNullOrEmpty(strArg.Value))
                    {
                        this.Language = strArg.Value;
                    }
                }
                else
                {
                    // Compatibility with VSDK 5.4 and earlier, which only evaluated the first 2 parameters.
                    if (args.Length > 0)
                    {
                        // Positional form: first argument is the connection string, second the
                        // channel count.
                        this.ConnectionString = args[0];
                        if (args.Length > 1)
                        {
                            try
                            {
                                // A non-numeric second argument leaves the connection string set
                                // and only resets the count, reporting the error in errorMsg.
                                this.MaxChannelCount = Convert.ToInt32(args[1]);
                            }
                            catch (Exception ex)
                            {
                                errorMsg = String.Format("Failed ReadFromCommandLine;\n{0}", ex);
                                this.MaxChannelCount = -1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure resets every value to its default so no half-read state
                // remains.
                this.ClearValues();
                errorMsg = String.Format("Failed ReadFromCommandLine;\n{0}", ex);
            }
        }
        /// <summary>
        /// Gets the IP address of the video network manager.
        /// </summary>
        internal String GetIpAddress()
        {
            return Helper.GetDeviceNameOrIpAddressFromConnectionString(this.ConnectionString);
        }

        /// <summary>
        /// Returns a unique number for the application instance. Make sure "IsMutexCreated" == true, otherwise there has been no unique number assigned.
        /// </summary>
        internal Int32 GetInstanceNumber()
        {
            // Already initialized?
            if (this.instanceNo > 0)
            {
                return this.instanceNo;
            }

            // Check for running instances of this application with the same configuration.
            this.instanceNo = 0;
            // The address, not the whole connection string, goes into the name, so instances for
            // the same server share the number sequence even with different credentials.
            String namePart = this.GetIpAddress();
            Boolean createdNew = false;
            // Tries names ending 1, 2, 3 ... until one is newly created; the first free number
            // becomes this instance's number.
            while (!createdNew)
            {
                // Mutexes are case-insensitive.
                String mutexName = String.Format("{0}_{1}_{2}", MONITOR_WALL_INSTANCE_MUTEX_NAME_BASE, namePart, ++this.instanceNo);
                try
                {
                    // createdNew: true if the calling thread was granted initial ownership of the named system mutex.
                    this.instanceMutex = new System.Threading.Mutex(true, mutexName, out createdNew);
                }
                catch (Exception)
                {
                }
                // Release the mutex?
                if (this.instanceMutex != null && !createdNew)
                {
                    // An existing mutex belongs to another instance; only the handle is closed,
                    // and the field keeps the closed object.
                    this.instanceMutex.Close();
                }

                // Do not search endless.
                if (this.instanceNo > 100)
                {
                    break;
                }
            }

            return this.instanceNo;
        }

        #region IDisposable Members

        /// <summary>
        /// Gets or sets if the object is already disposed.
        /// </summary>
        private Boolean Disposed { get; set; }

        /// <summary>
        /// Release the unused resources.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Repeated calls do nothing; Disposed is set even if closing throws.
                if (!this.Disposed)
                {
                    // Release the instance mutex.
                    if (this.instanceMutex != null)
                    {
                        this.instanceMutex.Close();
                        this.instanceMutex = null;
                        // Resetting the number lets a later GetInstanceNumber call claim a slot
                        // again.
                        this.instanceNo = 0;
                    }
                }
            }
            finally
            {
                this.Disposed = true;
            }
        }
        #endregion
    }
}
