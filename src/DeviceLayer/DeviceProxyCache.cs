/*
 * Keeps one device proxy per encoder IP address, each paired with the moment it stopped being
 * needed, and passes proxy connection changes on as an encoder event. A caller periodically hands
 * in the addresses that should be connected; the cache answers with those lacking a connected
 * proxy, marks unwanted or disconnected entries as not needed, and removes entries left unneeded
 * longer than UnneededDevicesKeepInCache seconds. All dictionary access runs under a lock on the
 * dictionary itself, and the lookup, update and cleanup methods return early once Disposed is
 * true.
 */
using System;
using System.Collections.Generic;
using Ixdalin.VideoSDK.Device;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    internal sealed partial class DeviceProxyCache : IDisposable
    {
        /// <summary>
        /// Subscribers get the proxy whose state changed; the new state value itself is not passed
        /// on.
        /// </summary>
        internal delegate void DelegateConnectionStateChangedEncoder(DeviceProxy deviceProxy);
        internal event DelegateConnectionStateChangedEncoder ConnectionStateChangedEncoder;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeviceProxyCache));

        /// <summary>
        /// Keyed by IP address; an entry may hold a null proxy, which is treated as not needed from
        /// creation so that it ages out.
        /// </summary>
        private readonly Dictionary<string, DeviceProxyWithDateTime> deviceProxyCache 
            = new Dictionary<string, DeviceProxyWithDateTime>();

        /// <summary>
        /// The sender is cast to DeviceProxy and forwarded; a null sender or no subscriber drops
        /// the call, and any exception, including a failed cast or one thrown by a subscriber, is
        /// logged rather than returned to the raising proxy.
        /// </summary>
        private void ConnectionStateChangedEventHandler(object eventSource,
                    ConnectResultEnum state)
        {
            try
            {
                if ((ConnectionStateChangedEncoder != null) && (eventSource != null))
                {
                    ConnectionStateChangedEncoder((DeviceProxy)eventSource);
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed to ConnectionStateChangedEventHandler; {0}", ex);
            }
        }

        /// <summary>
        /// Pairs a proxy with a not-needed time stamp: DateTime.MinValue means needed, any other
        /// value is the UTC moment it stopped being needed.
        /// </summary>
        private sealed class DeviceProxyWithDateTime
        {
            internal DeviceProxy DeviceProxy;

            private DateTime timeStampWhenNotNeeded;
            private bool Needed
            {
                get
                {
                    return (this.timeStampWhenNotNeeded == DateTime.MinValue);
                }
            }

            public void SetNeeded(bool needed)
            {
                // Only a change of state touches the stamp, so repeated SetNeeded(false) calls
                // keep the first time and the entry can age; a later SetNeeded(true) resets it.
                if (Needed != needed)
                {
                    if (needed)
                    {
                        this.timeStampWhenNotNeeded = DateTime.MinValue;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.InfoFormat("SetNeeded (true): '{0}'", 
                                (DeviceProxy == null ? "NULL" : DeviceProxy.Info.IPAddress));
                        }
                    }
                    else
                    {
                        this.timeStampWhenNotNeeded = DateTime.UtcNow;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.InfoFormat("SetNeeded (false): '{0}'", 
                                (DeviceProxy == null ? "NULL" : DeviceProxy.Info.IPAddress));
                        }
                    }
                }
            }

            internal DeviceProxyWithDateTime(DeviceProxy deviceProxy)
            {
                DeviceProxy = deviceProxy;
                // Starting from MinValue makes Needed true, so the following SetNeeded(false) for
                // a null proxy is a real change and stamps the current time; a non-null proxy
                // stays needed.
                this.timeStampWhenNotNeeded = DateTime.MinValue;
                SetNeeded(deviceProxy != null);
            }

            /// <summary>
            /// Example: stamped at 10:00:00 with a period of 60 seconds, this returns false until
            /// just after 10:01:00, then true; a needed entry is never too old.
            /// </summary>
            internal bool IsToOld(int timePeriodInSeconds)
            {
                // IP address in use?
                if (Needed) return false;

                // IP address used in the past... check if it has been skipped for a certain time period
                TimeSpan timeSpanToForceReconnection = new TimeSpan(0, 0, timePeriodInSeconds);
                return ((this.timeStampWhenNotNeeded + timeSpanToForceReconnection) < DateTime.UtcNow);
            }

            internal bool IsDeviceConnected()
            {
                // A null proxy counts as not connected, whatever its state.
                return (DeviceProxy != null) &&
                    DeviceProxyManager.IsDeviceConnected(DeviceProxy.ConnectionState);
            }
        }

        /// <summary>
        /// Returns true whenever the address is a key, even if the stored proxy is null; a null
        /// address makes TryGetValue throw, which is logged and yields false.
        /// </summary>
        public bool TryGetDeviceProxy(string ipAddress, out DeviceProxy deviceProxy)
        {
            deviceProxy = null;

            if (!Disposed)
            {
                {
                    lock (deviceProxyCache)
                    {
                        try
                        {
                            DeviceProxyWithDateTime deviceProxyWithDateTime;
                            if (deviceProxyCache.TryGetValue(ipAddress, out deviceProxyWithDateTime))
                            {
                                deviceProxy = deviceProxyWithDateTime.DeviceProxy;
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.InfoFormat("Error in TryGetDeviceProxy; IP address {0} {1}", ipAddress, ex);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only marks an existing entry that holds a proxy as needed again; unknown addresses are
        /// not added here.
        /// </summary>
        internal void EncoderIsNeeded(string ipAddress)
        {
            if (!Disposed && !string.IsNullOrEmpty(ipAddress))
            {
                lock (deviceProxyCache)
                {
                    try
                    {
                        DeviceProxyWithDateTime deviceProxyWithDateTime;
                        if (deviceProxyCache.TryGetValue(ipAddress, out deviceProxyWithDateTime))
                        {
                            if (deviceProxyWithDateTime.DeviceProxy != null)
                            {
                                deviceProxyWithDateTime.SetNeeded(true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.InfoFormat("Error in EncoderIsNeeded; {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the wanted addresses without a connected proxy, or null when disposed. Example:
        /// wanted A and B, cache holds A connected, B disconnected and C; the result is B, A is
        /// marked needed, B and C not needed, and each of B and C is removed once unneeded for
        /// longer than UnneededDevicesKeepInCache seconds.
        /// </summary>
        internal List<string> RemoveDeviceProxiesWhenNotConnectedAndToOld(
            List<string> connectedEncodersIpAddresses)
        {
            List<string> ipAddressesToConnect = null;

            if (!Disposed)
            {
                ipAddressesToConnect = new List<string>();
                List<string> ipAddressesToRemove = new List<string>();

                lock (deviceProxyCache)
                {
                    try
                    {
                        foreach (string ipAddress in connectedEncodersIpAddresses)
                        {
                            bool isConnected = false;
                            DeviceProxyWithDateTime deviceProxyWithDateTime;
                            if (deviceProxyCache.TryGetValue(ipAddress, out deviceProxyWithDateTime))
                            {
                                // Such an address also lands in the to-connect list below, because
                                // isConnected stays false.
                                if (deviceProxyWithDateTime.DeviceProxy == null)
                                {
                                    deviceProxyWithDateTime.SetNeeded(false); // to be removed soon..
                                }
                                else if (deviceProxyWithDateTime.IsDeviceConnected())
                                {
                                    deviceProxyWithDateTime.SetNeeded(true); // do not remove!!!!
                                    isConnected = true;
                                }
                            }

                            // Reached for addresses missing from the cache, holding a null proxy,
                            // or holding a proxy that is not connected.
                            if (!isConnected)
                            {
                                ipAddressesToConnect.Add(ipAddress);
                            }
                        }

                        foreach (KeyValuePair<string, DeviceProxyWithDateTime> keyValuePair in deviceProxyCache)
                        {
                            DeviceProxyWithDateTime deviceProxyWithDateTime = keyValuePair.Value;
                            string ipAddress = keyValuePair.Key;

                            // Unwanted entries and wanted but disconnected ones start or keep
                            // their not-needed clock; connected wanted entries were marked needed
                            // in the first loop.
                            if (!connectedEncodersIpAddresses.Contains(ipAddress) ||
                                !deviceProxyWithDateTime.IsDeviceConnected())
                            {
                                deviceProxyWithDateTime.SetNeeded(false);
                            }

                            if (deviceProxyWithDateTime.IsToOld(MonitorWallConstants.UnneededDevicesKeepInCache))
                            {
                                ipAddressesToRemove.Add(ipAddress);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.InfoFormat("Error in RemoveDeviceProxiesWhenNotConnectedAndToOld; {0}", ex);
                    }
                }

                // Removal runs after the enumeration has ended and the lock is released, because
                // changing a Dictionary during foreach throws; if an exception stopped the loops,
                // the addresses gathered so far are still removed and returned.
                foreach (string ipAddress in ipAddressesToRemove)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.InfoFormat("RemoveDeviceProxiesWhenNotConnectedAndToOld (RemoveDeviceProxy): '{0}'", 
                            ipAddress);
                    }

                    RemoveDeviceProxy(ipAddress);
                }
            }

            return ipAddressesToConnect;
        }

        /// <summary>
        /// When true, TryGetDeviceProxy returns false, EncoderIsNeeded does nothing and the cleanup
        /// method returns null.
        /// </summary>
        private bool Disposed { get; set; }
    }
}
