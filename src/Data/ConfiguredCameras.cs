/*
 * Loads a tab-separated camera list from a file into a dictionary keyed by each camera's hash key,
 * and keeps a second map from encoder name or address to connection string. A FileSystemWatcher on
 * that one file restarts a timer on each change or create event, so a burst of events leads to a
 * single reload by InitFromFile once the timer elapses. InitFromFile clears both maps, parses each
 * line with CreateCameraFromLine, stores it through AddIfNew and then switches on watcher events;
 * the watcher stays silent until InitFromFile has run once. WriteToFile saves the current entries
 * to a separate file, and Dispose stops watching and clears both maps. The camera dictionary and
 * the address map each use their own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Timers;

using log4net;

using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    /// <summary>
    /// Provides function to read the camera configuration from file
    /// or get the configuration of a specific camera.
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1124:DoNotUseRegions", Justification =
        "Reviewed. Suppression is OK here.")]
    internal sealed class ConfiguredCameras : IDisposable
    {
        #region Members

        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConfiguredCameras));
        /// <summary>
        /// Full path of the watched configuration file; it stays null if the constructor throws
        /// before Path.Combine.
        /// </summary>
        private readonly string fileNameAndPath;
        /// <summary>
        /// Container to store all configured cameras.
        /// </summary>
        private readonly Dictionary<string, CameoInfo> configuredCameras = new Dictionary<string, CameoInfo>();
        /// <summary>
        /// To get the connection string (which is used in the Media SDK to connect or disconnect a device).
        /// </summary>
        private readonly Dictionary<string, string> ipAddress2ConnectionString = new Dictionary<string, string>();
        /// <summary>
        /// Created in the constructor but raises events only after InitFromFile sets
        /// EnableRaisingEvents.
        /// </summary>
        private FileSystemWatcher watcher;
        /// <summary>
        /// Debounce timer: each file event restarts it, and its Elapsed handler stops it and
        /// reloads, so several events within the delay cause one reload.
        /// </summary>
        private Timer timerFileWatcher = new Timer();

        #endregion

        #region Properties

        /// <summary>
        /// Counted under the lock that InitFromFile holds for the whole reload, so it never sees a
        /// half-built list; it is zero after Cleanup or when the file could not be read.
        /// </summary>
        public int NumberOfCameras
        {
            get
            {
                lock (configuredCameras)
                {
                    return configuredCameras.Count;
                }
            }
        }

        #region IDisposable members
        /// <summary>
        /// Set in Dispose's finally block so that later calls skip the teardown.
        /// </summary>
        private bool Disposed { get; set; }
        #endregion
        #endregion

        #region Methods

        /// <summary>
        /// Creates the directory, builds the path and wires the timer and the watcher, but does not
        /// read the file, so InitFromFile must be called to load the data and start watching. Any
        /// exception is only logged, which can leave the watcher or the path unset.
        /// </summary>
        public ConfiguredCameras(string configPath, string configFileName)
        {
            try
            {
                CreateDirectory(configPath);

                fileNameAndPath = Path.Combine(configPath, configFileName);

                this.timerFileWatcher.Interval = MonitorWallConstants.TimerFileWatcherDelay; // 2 sec
                this.timerFileWatcher.Elapsed += OnTimerFileWatcher;

                // The Filter restricts events to the single configuration file name inside
                // configPath.
                this.watcher = new System.IO.FileSystemWatcher
                {
                    Path = configPath,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite |
                                   NotifyFilters.LastAccess,
                    Filter = configFileName
                };

                // Only Changed and Created are handled; deletions and renames of the file are not
                // subscribed to.
                this.watcher.Changed += OnChanged;
                this.watcher.Created += OnChanged;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed ctor ConfiguredCameras!\nException:\n{0}", ex);
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.InfoFormat(System.String,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            Logger.InfoFormat("Configuration file {0} changed ({1})", e.FullPath, e.ChangeType);

            // Stop followed by Start resets the countdown, so the reload waits until a full delay
            // passes with no further event.
            this.timerFileWatcher.Stop();
            this.timerFileWatcher.Start();
        }

        private void OnTimerFileWatcher(object sender, EventArgs e)
        {
            // Stopped first because a System.Timers.Timer repeats by default; the reload then runs
            // on the timer's thread.
            this.timerFileWatcher.Stop();
            InitFromFile();
        }

        /// <summary>
        /// Disposes the watcher first so that no new event can restart the timer, then unhooks and
        /// disposes the timer, then empties both maps.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    if (this.watcher != null)
                    {
                        this.watcher.Dispose();
                        this.watcher = null;
                    }

                    if (this.timerFileWatcher != null)
                    {
                        this.timerFileWatcher.Elapsed -= OnTimerFileWatcher;
                        this.timerFileWatcher.Dispose();
                        this.timerFileWatcher = null;
                    }

                    Cleanup();
                }
            }
            finally
            {
                Disposed = true;
            }
        }

        /// <summary>
        /// Rebuilds both maps while holding the camera lock, so readers wait and then see only the
        /// new data. A read error is logged and keeps the entries parsed up to that point. Watcher
        /// events are switched on afterwards in every case.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.ErrorFormat(System.String,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.InfoFormat(System.String,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        [SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "Reviewed. Suppression is OK here.")]
        public void InitFromFile()
        {
            lock (configuredCameras)
            {
                // Clearing first means cameras removed from the file disappear, and a missing or
                // unreadable file leaves the list empty.
                Cleanup();

                try
                {
                    Logger.InfoFormat("Read configuration file from {0}", fileNameAndPath);

                    // Counts only lines that AddIfNew accepted.
                    var counter = 0u;
                    using (var sr = new StreamReader(fileNameAndPath))
                    {
                        String line = sr.ReadLine();
                        // Reading stops at the end of the file or at the first empty line, so any
                        // lines after a blank line are ignored.
                        while (!string.IsNullOrEmpty(line))
                        {
                            CameoInfo camera = CreateCameraFromLine(line);
                            // False for an unparsable line (null camera), a line with neither
                            // number nor name, or a line whose key and data match an earlier line.
                            // A later line with the same key but different data replaces the
                            // earlier one and counts as added.
                            if (AddIfNew(camera))
                            {
                                counter++;
                            }
                            else
                            {
                                Logger.WarnFormat("Failed to add the device '{0}'", line);
                            }

                            line = sr.ReadLine();
                        }
                    }

                    Logger.InfoFormat("Imported {0} configured camera data", counter);
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed to read config data!\nException:\n{0}", ex);
                }

                // Enabled only here, so changes are watched only after the first load. It is set
                // even when reading failed, so a corrected file still triggers a reload.
                if (this.watcher != null)
                {
                    this.watcher.EnableRaisingEvents = true;
                }
            }
        }

        /// <summary>
        /// Writes to a separate file named after the configuration file plus "_saved" and the
        /// optional suffix. For example, cams.txt with suffix "1" gives cams.txt_saved1, so the
        /// watched file is never overwritten and no reload is triggered.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.InfoFormat(System.String,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.ErrorFormat(System.String,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        [SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "Reviewed. Suppression is OK here.")]
        public void WriteToFile(string fileNameAttachment)
        {
            lock (configuredCameras)
            {
                try
                {
                    string fileName = fileNameAndPath + "_saved";
                    if (!string.IsNullOrEmpty(fileNameAttachment))
                    {
                        fileName = fileName + fileNameAttachment;
                    }

                    Logger.InfoFormat("Write configuration file to {0}", fileName);

                    var counter = 0u;
                    // write all cammeo configurations to a dedicated file
                    using (StreamWriter sw = new StreamWriter(fileName))
                    {
                        // Lines come out in dictionary enumeration order, which need not match the
                        // order of the original file.
                        foreach (var cameo in configuredCameras)
                        {
                            string line = CreateLineFromCamera(cameo.Value);
                            // Only null entries yield no line; they are skipped and not counted.
                            if (!String.IsNullOrEmpty(line))
                            {
                                sw.WriteLine(line);
                                counter++;
                            }
                        }
                    }

                    Logger.InfoFormat("{0} configured camera data written", counter);
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed to write config data!\nException:\n{0}", ex);
                }
            }
        }

        /// <summary>
        /// Takes each lock on its own. It is also called from InitFromFile while the camera lock is
        /// already held, which works because Monitor locks are reentrant.
        /// </summary>
        private void Cleanup()
        {
            lock (configuredCameras)
            {
                configuredCameras.Clear();
            }

            lock (ipAddress2ConnectionString)
            {
                ipAddress2ConnectionString.Clear();
            }
        }

        /// <summary>
        /// Adds new camera to the camera list if not already existing.
        /// </summary>
        /// <param name="camera">Camera configuration to add</param>
        public bool AddIfNew(CameoInfo camera)
        {
            // Accepts only a non-null camera with a logical number or a name; anything else
            // returns false and stores nothing.
            if ((camera != null) && (!string.IsNullOrEmpty(camera.LogicalNumber) || !string.IsNullOrEmpty(camera.CameraName)))
            {
                var key = camera.HashKey;

                lock (configuredCameras)
                {
                    bool updateData = false;
                    CameoInfo storedCamera;
                    // Three cases: the key is new, so store it; the key exists with different
                    // data, so replace it; the key exists with equal data, so store nothing and
                    // return false.
                    if (!configuredCameras.TryGetValue(key, out storedCamera))
                    {
                        updateData = true;
                    }
                    else if (!storedCamera.IsEqual(camera))
                    {
                        // There is already a stored camera with the same Id, 
                        // but its configuration data are different. 
                        // Therefore remove it in order to update it with the new data.
                        configuredCameras.Remove(key);

                        updateData = true;
                    }

                    if (updateData)
                    {
                        // A new CameoInfo filled by CopyFrom is stored, not the caller's instance.
                        var newCameo = new CameoInfo();
                        newCameo.CopyFrom(camera);

                        configuredCameras.Add(key, newCameo);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Added new configured camera:{0}", newCameo.GetInfoString());
                        }

                        // remember conn string ids...
                        RememberConnectionString(newCameo.EncoderNameOrIpAddress, newCameo.EncoderConnectionString);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the specific camera configuration.
        /// </summary>
        /// <returns>If not found NULL is returned.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.DebugFormat(System.String,System.Object,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        public CameoInfo Get(string key)
        {
            // A null or empty key returns null without taking the lock. A found entry is the
            // stored instance itself, shared with every other caller.
            if (!string.IsNullOrEmpty(key))
            {
                lock (configuredCameras)
                {
                    CameoInfo stored;
                    if (configuredCameras.TryGetValue(key, out stored))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Get: key:{0} camera:{1}", key, stored.GetInfoString());
                        }
                        return stored;
                    }
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Get failed: key:{0} camera:null", key);
            }
            return null;
        }

        /// <summary>
        /// Creates a camera configuration object from a given configuration line
        /// </summary>
        /// <param name="line">Line containing valid config</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.ErrorFormat(System.String,System.Object,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        [SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "Reviewed. Suppression is OK here.")]
        private static CameoInfo CreateCameraFromLine(string line)
        {
            // Columns are logical number, name, connection string, input number, then an optional
            // IV and encrypted connection string. Fewer than four columns gives null. For example,
            // "12\tLobby\tenc1\t" has four columns with an empty fourth, so InputNumber becomes 1.
            try
            {
                if (!string.IsNullOrEmpty(line))
                {
                    string[] split = line.Split('\t');
                    if (split.Length >= 4)
                    {
                        var camera = new CameoInfo
                                         {
                                             LogicalNumber = split[0],
                                             CameraName = split[1]
                                         };

                        camera.SetConnectionString(split[2]);

                        if (!string.IsNullOrEmpty(split[3]))
                        {
                            // A non-numeric, negative or too large value throws, which is caught
                            // below, so the whole line is rejected with null.
                            camera.InputNumber = Convert.ToUInt32(split[3]);
                        }
                        else
                        {
                            camera.InputNumber = 1; // not configured --> default
                        }

                        // With six or more columns, a non-empty decrypted value replaces column 2,
                        // and the raw IV and ciphertext are kept, joined by a tab, for writing
                        // back. Otherwise column 2 stays in use.
                        if (split.Length >= 6)
                        {
                            var iv = split[4];
                            var encrypt = split[5];

                            string encoderConnStr = Application.Helper.Decrypt(iv, encrypt);
                            if (!string.IsNullOrEmpty(encoderConnStr))
                            {
                                camera.SetConnectionString(encoderConnStr);
                                camera.EncryptedConnectionString = iv + "\t" + encrypt;
                            }
                        }

                        return camera;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed CreateCameraFromLine for line '{0}'\nException:\n{1}\n", line, ex);
            }

            return null;
        }

        private static string CreateLineFromCamera(CameoInfo cameo)
        {
            // A connection string that was decrypted is written back encrypted, as read, with only
            // the address in the plain column, so saved copies never hold it in plain text.
            if (cameo != null && !string.IsNullOrEmpty(cameo.EncryptedConnectionString))
            {
                // The stored pair already contains a tab, so these five fields produce the
                // six-column form that CreateCameraFromLine reads.
                return String.Format("{0}\t{1}\t{2}\t{3}\t{4}", cameo.LogicalNumber, cameo.CameraName, cameo.EncoderNameOrIpAddress, cameo.InputNumber, cameo.EncryptedConnectionString);
            }

            // Otherwise the four-column form with the full connection string; null only for a null
            // camera.
            return cameo != null ? String.Format("{0}\t{1}\t{2}\t{3}", cameo.LogicalNumber, cameo.CameraName, cameo.EncoderConnectionString, cameo.InputNumber) : null;
        }

        /// <summary>
        /// Creates the target directory if not existing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:Do not catch general exception types", Justification = "Reviewed. Suppression is OK here.")]
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "log4net.ILog.ErrorFormat(System.String,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        private static void CreateDirectory(string targetDirectory)
        {
            // Failures are only logged. If the directory still does not exist, setting the
            // watcher's Path in the constructor then throws, and the constructor logs that too.
            try
            {
                var info = new System.IO.DirectoryInfo(targetDirectory);
                if (!info.Exists)
                {
                    info.Create();
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to create directory!\nException:\n{0}\n", ex);
            }
        }

        /// <summary>
        /// Ignores empty values and keeps the first connection string seen for an address; later
        /// cameras with the same address do not change it.
        /// </summary>
        private void RememberConnectionString(string ipAddress, string connectionString)
        {
            if (!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(connectionString))
            {
                lock (ipAddress2ConnectionString)
                {
                    string connStr;
                    if (!this.ipAddress2ConnectionString.TryGetValue(ipAddress, out connStr))
                    {
                        // store IP to conn string mapping in order to get it from IP address only...
                        this.ipAddress2ConnectionString.Add(ipAddress, connectionString);
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to the address itself when it is not mapped, so an unknown "enc7" returns
        /// "enc7"; null or empty input returns string.Empty.
        /// </summary>
        internal string GetConnectionString(string ipAddress)
        {
            var connectionString = string.Empty;
            if (!string.IsNullOrEmpty(ipAddress))
            {
                lock (ipAddress2ConnectionString)
                {
                    if (!this.ipAddress2ConnectionString.TryGetValue(ipAddress, out connectionString))
                    {
                        // if we can not map, we assume that ip equals the conn stinrg...
                        connectionString = ipAddress;
                    }
                }
            }

            return connectionString;
        }


        #endregion

    }
}
