/*
 * Keeps one wrapper per device address-and-port string in a dictionary, locking on that dictionary
 * for every access, so a device proxy can be found again by address or by proxy object. Each
 * cached entry records when it stopped being needed, and DateTime.MinValue means it is still
 * needed. RemoveDeviceProxiesWhenNotConnectedAndToOld is the periodic sweep. It marks entries
 * needed or not against a list of connected encoder addresses, returns the listed addresses that
 * have no connected proxy, and passes entries that have been unneeded too long to
 * RemoveDeviceProxy after the lock is released. Connection-state callbacks are turned into
 * wrappers and forwarded to ConnectionStateChangedEncoder subscribers.
 */
using System;
using System.Collections.Generic;
using Ixdalin.VideoSDK.Device;
using Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper;
using Ixdalin.Vms.Client.MonitorWallControl.ViewModel;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    internal sealed partial class DeviceProxyCache : IDisposable
    {
        /// <summary>
        /// Adds an "unneeded since" timestamp to the device proxy wrapper, so the sweep can tell
        /// how long an entry has gone without being needed.
        /// </summary>
        private sealed class CachedDeviceProxyWrapper : VsdkDeviceProxyWrapper
        {
            /// <summary>
            /// UTC time at which the entry stopped being needed; DateTime.MinValue is the marker
            /// for "still needed".
            /// </summary>
            private DateTime timeStampWhenNotNeeded;
            private bool Needed
            {
                get { return this.timeStampWhenNotNeeded == DateTime.MinValue; }
            }
            /// <summary>
            /// The timestamp changes only when the state flips, so repeated false calls keep the
            /// first stamp and the age keeps growing across sweeps. For example, a false call at
            /// 10:00:00 and another at 10:00:30 leave the stamp at 10:00:00.
            /// </summary>
            public void SetNeeded(bool needed)
            {
                if (this.Needed != needed)
                {
                    if (needed)
                    {
                        this.timeStampWhenNotNeeded = DateTime.MinValue;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.InfoFormat("SetNeeded (true): '{0}'", this.IpAddressString);
                        }   
                    }
                    else
                    {
                        this.timeStampWhenNotNeeded = DateTime.UtcNow;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.InfoFormat("SetNeeded (false): '{0}'", this.IpAddressString);
                        }
                    }
                }
            }

            /// <summary>
            /// The stamp is first set to MinValue so that Needed reads true. A null proxy then
            /// flips the entry to not needed and stamps the current time, so such a placeholder
            /// begins ageing at once; a real proxy leaves it needed.
            /// </summary>
            internal CachedDeviceProxyWrapper(string ipAddressAndPortNo, DeviceProxy deviceProxy)
                : base(ipAddressAndPortNo)
            {
                this.DeviceProxy = deviceProxy;
                this.timeStampWhenNotNeeded = DateTime.MinValue;
                this.SetNeeded(deviceProxy != null);
            }

            /// <summary>
            /// A needed entry is never too old. Otherwise the result is true only once the stamp
            /// plus the period is strictly before now. With 60 seconds and a stamp of 10:00:00,
            /// this is false at 10:01:00 and true just after.
            /// </summary>
            internal bool IsToOld(int timePeriodInSeconds)
            {
                if (this.Needed)
                {
                    return false;
                }

                var timePeriod = new TimeSpan(0, 0, timePeriodInSeconds);
                return (this.timeStampWhenNotNeeded + timePeriod) < DateTime.UtcNow;
            }

            /// <summary>
            /// False when there is no proxy; otherwise DeviceProxyManager judges the proxy's
            /// ConnectionState.
            /// </summary>
            internal bool IsDeviceConnected()
            {
                return (this.DeviceProxy != null) && DeviceProxyManager.IsDeviceConnected(this.DeviceProxy.ConnectionState);
            }
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeviceProxyCache));

        internal delegate void DelegateConnectionStateChangedEncoder(VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper);
        /// <summary>
        /// Raised with the matching wrapper when a device's connection state changes, and only if
        /// the source can be mapped to a wrapper.
        /// </summary>
        internal event DelegateConnectionStateChangedEncoder ConnectionStateChangedEncoder;

        /// <summary>
        /// Keyed by address-and-port string. The dictionary instance is also the lock object for
        /// every read and write of the cache.
        /// </summary>
        private readonly Dictionary<string, CachedDeviceProxyWrapper> deviceProxyCache = new Dictionary<string, CachedDeviceProxyWrapper>();

        /// <summary>
        /// The event source is either a raw DeviceProxy, which is resolved through the linear
        /// search, or a wrapper that is passed on as it is. Any other source, or a proxy that is
        /// not cached, raises nothing, and nothing is done when there are no subscribers.
        /// </summary>
        private void ConnectionStateChangedEventHandler(object eventSource, ConnectResultEnum state)
        {
            try
            {
                if ((this.ConnectionStateChangedEncoder != null) && (eventSource != null))
                {
                    VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper = null;

                    if (eventSource is DeviceProxy)
                    {
                        DeviceProxy deviceProxy = (DeviceProxy)eventSource;
                        // This lookup takes and releases the cache lock, so subscribers are
                        // invoked without holding it.
                        this.TryFindDeviceProxyWrapper(deviceProxy, out vsdkDeviceProxyWrapper);
                    }
                    else if (eventSource is VsdkDeviceProxyWrapper)
                    {
                        vsdkDeviceProxyWrapper = (VsdkDeviceProxyWrapper)eventSource;
                    }

                    if (vsdkDeviceProxyWrapper != null)
                    {
                            this.ConnectionStateChangedEncoder(vsdkDeviceProxyWrapper);
                    }
                }
            }
            catch (Exception error)
            {
                // Prevent a crash of the complete client if a third-party code runs into an exception
                // and we are called back; and also avoid that log.error is executed again
                Logger.InfoFormat("Failed to ConnectionStateChangedEventHandler; {0}", error);
            }
        }

        /// <summary>
        /// Once set, lookups return false, EncoderIsNeeded does nothing and the sweep returns null.
        /// </summary>
        private bool Disposed
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true whenever the key exists, even if the stored value is null; in that case the
        /// out value is null, so callers must check both. It returns false when disposed, when the
        /// key is missing or when the lookup throws, for instance on a null key, which is logged.
        /// </summary>
        public bool TryFindDeviceProxyWrapper(string ipAddressAndPortNo, out VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper)
        {
            vsdkDeviceProxyWrapper = null;

            CachedDeviceProxyWrapper cachedDeviceProxyWrapper;
            if (!this.Disposed)
            {
                lock (this.deviceProxyCache)
                {
                    try
                    {
                        // Fast search in dictionary
                        if (this.deviceProxyCache.TryGetValue(ipAddressAndPortNo, out cachedDeviceProxyWrapper))
                        {
                            if (cachedDeviceProxyWrapper != null)
                            {
                                vsdkDeviceProxyWrapper = cachedDeviceProxyWrapper;
                            }

                            return true;
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.InfoFormat("Error in TryFindDeviceProxyWrapper; IP address {0} {1}", ipAddressAndPortNo, error);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan that compares each entry's proxy with == and returns the first match. The
        /// cost grows with the cache size, so the string overload is preferred when the address is
        /// known.
        /// </summary>
        public bool TryFindDeviceProxyWrapper(DeviceProxy deviceProxy, out VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper)
        {
            vsdkDeviceProxyWrapper = null;

            if (!this.Disposed)
            {
                lock (this.deviceProxyCache)
                {
                    try
                    {
                        // Time consuming search in dictionary
                        foreach (KeyValuePair<string, CachedDeviceProxyWrapper> kvp in this.deviceProxyCache)
                        {
                            if (kvp.Value.DeviceProxy == deviceProxy)
                            {
                                vsdkDeviceProxyWrapper = kvp.Value;
                                return true;
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.InfoFormat("Error in TryFindDeviceProxyWrapper; {0}", error);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Resets an existing entry that has a proxy to needed, which stops its ageing. Null or
        /// empty addresses, unknown addresses and placeholder entries without a proxy are ignored.
        /// </summary>
        internal void EncoderIsNeeded(string ipAddressAndPortNo)
        {
            CachedDeviceProxyWrapper cachedDeviceProxyWrapper;
            if (!this.Disposed && !string.IsNullOrEmpty(ipAddressAndPortNo))
            {
                lock (this.deviceProxyCache)
                {
                    try
                    {
                        if (this.deviceProxyCache.TryGetValue(ipAddressAndPortNo, out cachedDeviceProxyWrapper))
                        {
                            if (cachedDeviceProxyWrapper.DeviceProxy != null)
                            {
                                cachedDeviceProxyWrapper.SetNeeded(true);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.InfoFormat("Error in EncoderIsNeeded; {0}", error);
                    }
                }
            }
        }

        /// <summary>
        /// Example: with input ["A","B"], where the cache holds A connected, B without a proxy and
        /// C connected but not listed, A is marked needed, B is marked not needed and returned, and
        /// C is marked not needed. C is removed once it has been unneeded longer than
        /// UnneededDevicesKeepInCache seconds. Listed addresses with no cache entry, and
        /// duplicates, also appear in the result.
        /// </summary>
        internal List<string> RemoveDeviceProxiesWhenNotConnectedAndToOld(List<string> connectedEncodersIpAddressesAndPortNo)
        {
            List<string> missingConnectedEncodersIpAddressesAndPortNo = null;

            if (!this.Disposed)
            {
                missingConnectedEncodersIpAddressesAndPortNo = new List<string>();

                var ipAddressesAndPortNoOfRemovableDevices = new List<string>();

                lock (this.deviceProxyCache)
                {
                    try
                    {
                        foreach (string ipAddressAndPortNo in connectedEncodersIpAddressesAndPortNo)
                        {
                            var needed = false;

                            CachedDeviceProxyWrapper cachedDeviceProxyWrapper;
                            if (this.deviceProxyCache.TryGetValue(ipAddressAndPortNo, out cachedDeviceProxyWrapper))
                            {
                               // A placeholder without a proxy cannot be needed; stamping it lets
                               // it age out.
                               if (cachedDeviceProxyWrapper.DeviceProxy == null)
                               {
                                   cachedDeviceProxyWrapper.SetNeeded(false);
                               }
                               else
                               {
                                   // A proxy that exists but is not connected is not marked here;
                                   // the second loop below marks it not needed.
                                   if (cachedDeviceProxyWrapper.IsDeviceConnected())
                                   {
                                       cachedDeviceProxyWrapper.SetNeeded(true);
                                       needed = true;
                                   }
                               }
                            }

                            if (!needed)
                            {
                                missingConnectedEncodersIpAddressesAndPortNo.Add(ipAddressAndPortNo);
                            }
                        }

                        // Covers every cached entry, including those not in the input list.
                        // Contains is a linear search of the list for each entry.
                        foreach (KeyValuePair<string, CachedDeviceProxyWrapper> kvp in this.deviceProxyCache)
                        {
                            // Store in temp lists but do not call code with locks inside
                            CachedDeviceProxyWrapper cachedDeviceProxyWrapper = kvp.Value;
                            string ipAddressAndPortNo = kvp.Key;

                            if (!connectedEncodersIpAddressesAndPortNo.Contains(ipAddressAndPortNo) ||
                                !cachedDeviceProxyWrapper.IsDeviceConnected())
                            {
                                cachedDeviceProxyWrapper.SetNeeded(false);
                            }

                            // Only the keys are collected, because removing from the dictionary
                            // while enumerating it would throw InvalidOperationException.
                            if (cachedDeviceProxyWrapper.IsToOld(MonitorWallConstants.UnneededDevicesKeepInCache)) // clean up later because of performance
                            {
                                ipAddressesAndPortNoOfRemovableDevices.Add(ipAddressAndPortNo);
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        // After an exception, the entries processed so far keep their new state,
                        // and the partly filled result list is still returned.
                        Logger.InfoFormat("Error in RemoveDeviceProxiesWhenNotConnectedAndToOld; {0}", error);
                    }
                }
                // 60 Seconds later disconnect the encoder's i.e. their deviceProxy
                foreach (var ipAddressAndPortNo in ipAddressesAndPortNoOfRemovableDevices)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.InfoFormat("RemoveDeviceProxiesWhenNotConnectedAndToOld (RemoveDeviceProxy): '{0}'", ipAddressAndPortNo);
                    }
                    // Called outside the lock, following the rule above of not calling other code
                    // while holding the lock.
                    this.RemoveDeviceProxy(ipAddressAndPortNo);
                }
            }

            // List of connected but not used device-ip addresses
            return missingConnectedEncodersIpAddressesAndPortNo;
        }
    }
}
