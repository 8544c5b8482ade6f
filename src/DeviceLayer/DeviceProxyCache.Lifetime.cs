/*
 * Caches device proxies by address string, each wrapped in a DeviceProxyWithDateTime, and ties
 * this cache's ConnectionStateChanged handler to each cached proxy that is not null. Every read or
 * write of the dictionary takes a lock on the dictionary itself. Adding swaps the handler from the
 * old proxy to the new one; removing takes the entry out under the lock, then unsubscribes and
 * disconnects outside it. Dispose removes every cached address this way and then marks the cache
 * disposed.
 */
using System;
using System.Collections.Generic;
using Ixdalin.VideoSDK.Device;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    /// <summary>
    /// Adding, removing and releasing the cached device proxies.
    /// </summary>
    internal sealed partial class DeviceProxyCache
    {
        /// <summary>
        /// Keeps the proxy (null for a failed connect) under the address with the current time,
        /// and forwards its connection state changes.
        /// </summary>
        internal void AddOrUpdateDeviceProxy(string ipAddress, DeviceProxy deviceProxy)
        {
            // After Dispose, or for a null or empty address, the proxy is neither stored nor
            // subscribed.
            if (Disposed || string.IsNullOrEmpty(ipAddress))
            {
                return;
            }

            lock (deviceProxyCache)
            {
                DeviceProxyWithDateTime cached;
                // The replaced proxy is unsubscribed so the handler listens to only one proxy per
                // address.
                if (deviceProxyCache.TryGetValue(ipAddress, out cached) && cached.DeviceProxy != null)
                {
                    cached.DeviceProxy.ConnectionStateChanged -= ConnectionStateChangedEventHandler;
                }

                // A null proxy is still stored, so the address stays in the cache with no handler
                // attached.
                deviceProxyCache[ipAddress] = new DeviceProxyWithDateTime(deviceProxy);
                if (deviceProxy != null)
                {
                    deviceProxy.ConnectionStateChanged += ConnectionStateChangedEventHandler;
                }
            }
        }

        /// <summary>
        /// Detaches, disconnects and removes the proxy cached under the address.
        /// </summary>
        internal void RemoveDeviceProxy(string ipAddress)
        {
            DeviceProxyWithDateTime cached;
            lock (deviceProxyCache)
            {
                if (!deviceProxyCache.TryGetValue(ipAddress, out cached))
                {
                    return;
                }

                // Disconnect runs after the lock is released, so the dictionary lock is not held
                // while the proxy disconnects.
                deviceProxyCache.Remove(ipAddress);
            }

            if (cached.DeviceProxy != null)
            {
                cached.DeviceProxy.ConnectionStateChanged -= ConnectionStateChangedEventHandler;
                try
                {
                    cached.DeviceProxy.Disconnect();
                }
                catch (Exception ex)
                {
                    // A failed disconnect is only logged, and the entry stays removed.
                    Logger.InfoFormat("Failed to disconnect device proxy {0}; {1}", ipAddress, ex);
                }
            }
        }

        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    List<string> ipAddresses;
                    lock (deviceProxyCache)
                    {
                        // The keys are copied first because RemoveDeviceProxy removes entries, and
                        // removing while the live Keys collection is enumerated would throw.
                        ipAddresses = new List<string>(deviceProxyCache.Keys);
                    }

                    foreach (string ipAddress in ipAddresses)
                    {
                        RemoveDeviceProxy(ipAddress);
                    }
                }
            }
            finally
            {
                // Disposed is set even if a removal throws, so a later call skips the teardown.
                Disposed = true;
            }
        }
    }
}
