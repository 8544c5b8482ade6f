/*
 * Tracks which decoders and cameras are waiting for a device connection and hands each one the
 * matching device proxy once it is known. A connect request first looks in the proxy cache: on a
 * hit the request is queued and reported at once; otherwise it is queued and an asynchronous
 * connect is started through the connector wrapper. When a connect result arrives, the cache entry
 * for the address is added or updated (with the proxy only if it connected), and
 * OnConnectionChanged drains every queued decoder and camera for that address, raising one event
 * per entry. The two pending lists are shared between callers and guarded by locking the lists
 * themselves. Stream lookup and cache cleanup are marshalled onto the control's thread. After
 * Dispose, results are no longer reported.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper;
using Ixdalin.VideoSDK.Device;
using log4net;
using System.Windows.Forms;
using Ixdalin.VideoSDK.GCALib;

#endregion

namespace Ixdalin.Vms.Client.MonitorWallControl.ViewModel
{
    /// <summary>
    /// Acquires and maintains device proxies.
    /// The proxies are cached with a timeout in order to keep 
    /// device connections even if all container panels are removed.
    /// This will happen e.g. when switching between split mode and full screen mode.
    /// </summary>
    internal sealed class DeviceProxyManager : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeviceProxyManager));

        /// <summary>
        /// The decoder handler may receive null, which means no connected proxy is available for
        /// the decoder's address.
        /// </summary>
        internal delegate void DelegateConnectionChangedDecoder(VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper);
        /// <summary>
        /// alreadyConnected is true only when a cached proxy was found connected at request time.
        /// After a fresh connect result, or when starting a connect throws, it is false.
        /// </summary>
        internal delegate void DelegateConnectionChangedCamera(VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper, CameraInfo.CameraToConnect cameo, bool alreadyConnected);
        internal event DelegateConnectionChangedDecoder ConnectionStateChangedDecoder;
        internal event DelegateConnectionChangedCamera ConnectionStateChangedCamera;

        /// <summary>
        /// Relayed from the proxy cache's own encoder event through
        /// ConnectionStateChangedEncoderEventHandler.
        /// </summary>
        internal delegate void DelegateOnConnectionStateChangedEncoder(VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper);
        internal event DelegateOnConnectionStateChangedEncoder ConnectionStateChangedEncoder;

        /// <summary>
        /// Not readonly because Dispose sets it to null. Every connect call checks for null, so
        /// after Dispose no new connection is started.
        /// </summary>
        private VsdkDeviceConnectorWrapper vsdkDeviceConnectorWrapper;
        /// <summary>
        /// Keyed by the IP address and port string that ConnectionInfo or the camera info supplies,
        /// not by the raw connection string.
        /// </summary>
        private readonly DeviceProxyCache deviceProxyCache;
        /// <summary>
        /// One entry per decoder request. Duplicates are allowed, and each entry produces exactly
        /// one decoder event when its address is reported.
        /// </summary>
        private readonly List<string> decodersToConnect;
        /// <summary>
        /// Cameras waiting for a result, matched to results by EncoderNameOrIpAddressAndPortNo.
        /// Several cameras on the same encoder may wait at once.
        /// </summary>
        private readonly List<CameraInfo.CameraToConnect> camerasToConnect;
        /// <summary>
        /// Thread-affinity target: it is passed to the connector and to GetConnectionState, and it
        /// is used to marshal calls with Invoke.
        /// </summary>
        private readonly Control control;

        internal static bool IsDeviceConnected(ConnectResultEnum state)
        {
            // For example, Connected and AlreadyConnected give true, while LicenseDenied or
            // MaxSessionsReached give false.
            return (state == ConnectResultEnum.Connected) || (state == ConnectResultEnum.AlreadyConnected);
        }

        private void ConnectionStateChangedEncoderEventHandler(VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper)
        {
            // Subscriber exceptions are logged here so they do not propagate back into the cache
            // that raised the event.
            try
            {
                if (this.ConnectionStateChangedEncoder != null)
                    this.ConnectionStateChangedEncoder(vsdkDeviceProxyWrapper);
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed to ConnectionStateChangedEncoderEventHandler; {0}", ex);
            }
        }

        /// <summary>
        /// Set in the finally block, so the manager counts as disposed even if releasing a resource
        /// throws, and a second Dispose does nothing.
        /// </summary>
        private bool Disposed { get; set; }

        public void Dispose()
        {
            try
            {
                // Releases the connector first, so no new connect can start while the queues are
                // being cleared.
                if (!this.Disposed)
                {                    
                    if (this.vsdkDeviceConnectorWrapper != null)
                    {
                        this.vsdkDeviceConnectorWrapper.Dispose();
                        this.vsdkDeviceConnectorWrapper = null;
                    }

                    lock (this.camerasToConnect)
                    {
                        this.camerasToConnect.Clear();
                    }

                    lock (this.decodersToConnect)
                    {
                        this.decodersToConnect.Clear();
                    }

                    // Detaches from the cache before disposing it, so encoder events raised during
                    // the cache's teardown no longer reach this manager's subscribers.
                    this.deviceProxyCache.ConnectionStateChangedEncoder -= this.ConnectionStateChangedEncoderEventHandler;
                    this.deviceProxyCache.Dispose();
                }
            }
            finally
            {
                this.Disposed = true;
            }
        }

        /// <summary>
        /// This method finds device proxy or connects to encoder / decoder device
        /// and caches device proxy for further use. 
        /// </summary>
        /// <param name="connectionString"> The IP/DNS name of the device to connect.</param>
        /// 
        /// <returns>
        /// True if a cached device proxy was used or the connection was started; otherwise false.
        /// </returns>
        internal bool ConnectDecoderAsync(string connectionString)
        {
            // An empty string returns false without queuing anything, so no event follows.
            if (string.IsNullOrEmpty(connectionString))
                return false;

            // ConnectionInfo derives the address-and-port key from the connection string. The
            // cache, the queue and later results all use that key.
            var connectionInfo = new ConnectionInfo(connectionString);
            VsdkDeviceProxyWrapper deviceProxyWrapper = null;
            // A hit may still yield a null wrapper, meaning the address is known to the cache but
            // has no proxy.
            if (this.deviceProxyCache.TryFindDeviceProxyWrapper(connectionInfo.IpAddressAndPortNo, out deviceProxyWrapper))
            {
                // Queued before reporting because OnConnectionChanged only raises events for
                // addresses it finds in the queue.
                lock (this.decodersToConnect)
                    this.decodersToConnect.Add(connectionInfo.IpAddressAndPortNo);

                var alreadyConnected = false;
                if (deviceProxyWrapper != null)
                {
                    var connectionState = deviceProxyWrapper.GetConnectionState(this.control);
                    Logger.InfoFormat("Use existing device proxy to decoder with IP address {0}, ConnectionState: {1}", connectionInfo.IpAddressAndPortNo, connectionState);
                    alreadyConnected = IsDeviceConnected(connectionState);
                }
                else
                {
                    Logger.InfoFormat("Device proxy (decoder IP address {0}) cached, but not connected", connectionInfo.IpAddressAndPortNo);
                }

                // The wrapper is passed only when it is connected, so for a disconnected cached
                // proxy the subscriber receives null.
                this.OnConnectionChanged(connectionInfo.IpAddressAndPortNo, alreadyConnected ? deviceProxyWrapper : null, alreadyConnected);
                return true;
            }

            // The address is queued before the connect call starts, so a result that comes back
            // quickly still finds it pending. If starting fails, the entry leaves the queue.
            lock (this.decodersToConnect)
                this.decodersToConnect.Add(connectionInfo.IpAddressAndPortNo);

            Logger.InfoFormat("Connecting decoder with IP address {0}", connectionInfo.IpAddressAndPortNo);
            try
            {
                // With a null connector (after Dispose), nothing starts, yet the address stays
                // queued and the method still returns true.
                if (this.vsdkDeviceConnectorWrapper != null)
                    this.vsdkDeviceConnectorWrapper.ConnectDeviceAsync(connectionString, this.control);
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed to start asynchronous decoder connection; IP address {0} {1}", connectionInfo.IpAddressAndPortNo, ex);
                lock (this.decodersToConnect)
                    this.decodersToConnect.Remove(connectionInfo.IpAddressAndPortNo);
                return false;
            }
            return true;
        }

        internal void ConnectCameraAsync(CameraInfo.CameraToConnect cameo)
        {
            // Unlike decoders, cameras have no return value. Failures to start are reported
            // through ConnectionStateChangedCamera instead.
            var connectionString = cameo.EncoderConnectionString;
            var ipAddressAndPortNo = cameo.EncoderNameOrIpAddressAndPortNo;
            var channelIndex = cameo.ChannelIndex;

            // Either value empty returns silently, with nothing queued and no event raised.
            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(ipAddressAndPortNo))
                return;

            VsdkDeviceProxyWrapper deviceProxyWrapper = null;
            if (this.deviceProxyCache.TryFindDeviceProxyWrapper(ipAddressAndPortNo, out deviceProxyWrapper))
            {
                // Queued so that OnConnectionChanged can find it. That call drains every camera
                // queued for this encoder address, not just this one, so earlier waiting cameras
                // on the same encoder get the same result.
                lock (this.camerasToConnect)
                    this.camerasToConnect.Add(cameo);

                var alreadyConnected = false;
                if (deviceProxyWrapper != null)
                {
                    var connectionState = deviceProxyWrapper.GetConnectionState(this.control);
                    Logger.InfoFormat("Use existing connection to camera with IP address {0}, ConnectionState: {1}, channelIndex:{2}#", ipAddressAndPortNo, connectionState, channelIndex);
                    alreadyConnected = IsDeviceConnected(connectionState);
                }
                else
                {
                    Logger.InfoFormat("Device proxy (camera IP address {0}, channelIndex:{1}#) cached, but not connected", ipAddressAndPortNo, channelIndex);
                }

                this.OnConnectionChanged(ipAddressAndPortNo, alreadyConnected ? deviceProxyWrapper : null, alreadyConnected);
                return;
            }

            // Queued before starting the connect so that a result arriving quickly still finds the
            // camera pending.
            lock (this.camerasToConnect)
                this.camerasToConnect.Add(cameo);

            Logger.InfoFormat("Connecting camera with IP address {0}, channelIndex:{1}#", ipAddressAndPortNo, channelIndex);
            try
            {
                if (this.vsdkDeviceConnectorWrapper != null)
                    this.vsdkDeviceConnectorWrapper.ConnectDeviceAsync(connectionString, this.control);
            }
            catch (Exception ex)
            {
                // The camera leaves the pending list and is reported as not connected.
                Logger.InfoFormat("Failed to start asynchronous camera connection; IP address {0}, channelIndex:{1}# {2}", ipAddressAndPortNo, channelIndex, ex);
                lock (this.camerasToConnect)
                    this.camerasToConnect.Remove(cameo);
                if (this.ConnectionStateChangedCamera != null)
                    this.ConnectionStateChangedCamera(null, cameo, false);
            }
        }

        private void DeviceConnectorConnectResult(ConnectResultEnum connectResult, string connectionString, DeviceProxy deviceProxy)
        {
            // Three outcomes: a null proxy means no connection; a connected state keeps the proxy;
            // any other state drops it. For example, LicenseDenied with a proxy first disconnects
            // that proxy and then stores no proxy in the cache.
            var connectionInfo = new ConnectionInfo(connectionString);
            Logger.InfoFormat("VSDK event: DeviceConnector.ConnectResult {0} {1}", connectionInfo.IpAddressAndPortNo, connectResult);
            try
            {
                bool useProxy = false;
                if (deviceProxy == null)
                {
                    Logger.InfoFormat("Could not connect to device with IP address {0}", connectionInfo.IpAddressAndPortNo);
                }
                else if (IsDeviceConnected(connectResult))
                {
                    Logger.InfoFormat("Connection to device with IP address {0} established", connectionInfo.IpAddressAndPortNo);
                    useProxy = true;
                }
                else
                {
                    Logger.InfoFormat("Connection request to device with IP address {0} failed ({1})", connectionInfo.IpAddressAndPortNo, connectResult.ToString());
                    if (connectResult == ConnectResultEnum.LicenseDenied
                        || connectResult == ConnectResultEnum.MaxSessionsReached)
                    {
                        try
                        {
                            // Only these two results disconnect the proxy. Other failure states
                            // leave it untouched apart from not caching it.
                            deviceProxy.Disconnect();
                        }
                        catch (Exception ex)
                        {
                            Logger.InfoFormat("Failed to disconnect device proxy {0} {1}", connectionInfo.IpAddressAndPortNo, ex);
                        }
                    }
                }
                           
                // The cache entry for the address is added or updated in every case that reaches
                // here, with the proxy only when useProxy is true.
                var deviceProxyWrapper = this.deviceProxyCache.AddOrUpdateDeviceProxy(connectionInfo.IpAddressAndPortNo, useProxy ? deviceProxy : null);
                // useExistingProxy is false because this is a fresh connect result rather than a
                // cache hit.
                this.OnConnectionChanged(connectionInfo.IpAddressAndPortNo, deviceProxyWrapper, false);
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Error in ConnectResult event handler; IP address {0} {1}", connectionInfo.IpAddressAndPortNo, ex);
                // On an exception, queued entries are still reported with a null proxy, so they do
                // not stay pending.
                this.OnConnectionChanged(connectionInfo.IpAddressAndPortNo, null, false);
            }
        }

        private void OnConnectionChanged(string ipAddressAndPortNo, VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper, bool useExistingProxy)
        {
            try
            {
                // After Dispose or with an empty address, nothing is reported and any queued
                // entries remain until cleared.
                if (this.Disposed || string.IsNullOrEmpty(ipAddressAndPortNo))
                    return;

                // IsDecoderToConnect removes one matching entry per call, so the loop raises one
                // event per queued request. With an address queued twice, two events fire and the
                // third call returns false. Entries added for this address by a subscriber during
                // the loop are drained too.
                while (this.IsDecoderToConnect(ipAddressAndPortNo))
                {
                    if (this.ConnectionStateChangedDecoder != null)
                        this.ConnectionStateChangedDecoder(vsdkDeviceProxyWrapper);
                }

                // Same draining pattern for cameras: each call removes the first matching camera
                // in list order, and the loop ends when none is left.
                var cameraToConnect = this.GetAndRemoveCameraToConnect(ipAddressAndPortNo);
                while (cameraToConnect != null)
                {
                    if (this.ConnectionStateChangedCamera != null)
                        this.ConnectionStateChangedCamera(vsdkDeviceProxyWrapper, cameraToConnect, useExistingProxy);

                    cameraToConnect = this.GetAndRemoveCameraToConnect(ipAddressAndPortNo);
                }
            }
            catch (Exception ex)
            {
                // A subscriber exception ends draining, and any entries not yet taken stay queued
                // for a later result.
                Logger.InfoFormat("Failed to handle connection {0}", ex);
            }
        }

        private bool IsDecoderToConnect(string ipAddressAndPortNo)
        {
            // The search and the removal happen under one lock, so two threads cannot both claim
            // the same entry.
            var found = false;
            lock (this.decodersToConnect)
            {
                foreach (var decoderToConnect in this.decodersToConnect)
                {
                    if (decoderToConnect == ipAddressAndPortNo)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    // List.Remove takes out only the first equal string, leaving any duplicates
                    // for later calls.
                    this.decodersToConnect.Remove(ipAddressAndPortNo);
                }
            }

            return found;
        }

        private CameraInfo.CameraToConnect GetAndRemoveCameraToConnect(string ipAddressAndPortNo)
        {
            // Searching and removing under one lock ensures each queued camera is handed out to
            // only one caller.
            CameraInfo.CameraToConnect cameraToConnect = null;
            lock (this.camerasToConnect)
            {
                foreach (var cameo in this.camerasToConnect)
                {
                    if (cameo.EncoderNameOrIpAddressAndPortNo == ipAddressAndPortNo)
                    {
                        cameraToConnect = cameo;
                        break;
                    }
                }

                if (cameraToConnect != null)
                {
                    this.camerasToConnect.Remove(cameraToConnect);
                }
            }

            return cameraToConnect;
        }

        /// <summary>
        /// Called when a monitor becomes visible in a different monitor container and tries to connect again to it.
        /// The monitor becomes hidden in one containers and is re-used in a different.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="ipAddressAndPortNo"></param>
        /// <param name="startConnection"></param>
        /// <param name="established"></param>
        internal void EstablishDeviceConnection(string connectionString, string ipAddressAndPortNo, bool startConnection, out bool established)
        {
            // established becomes true only when the cache holds a non-null wrapper for the
            // address. Otherwise a connect may be started, but nothing is queued here, so its
            // result only reaches decoders or cameras already queued for that address.
            established = false;

            try
            {
                VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper = null;
                // The boolean result is ignored; only whether a wrapper came back matters.
                this.deviceProxyCache.TryFindDeviceProxyWrapper(ipAddressAndPortNo, out vsdkDeviceProxyWrapper);
                if (vsdkDeviceProxyWrapper != null)
                {
                    established = true;
                }
                else if (startConnection && !string.IsNullOrEmpty(connectionString))
                {
                    try
                    {
                        if (this.vsdkDeviceConnectorWrapper != null)
                            this.vsdkDeviceConnectorWrapper.ConnectDeviceAsync(connectionString, this.control);
                    }
                    catch (Exception ex)
                    {
                        // A failure to start is only logged, and established stays false.
                        Logger.InfoFormat("EstablishDeviceConnection: Failed to start asynchronous device connection; IP address {0} {1}", ipAddressAndPortNo, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed EstablishDeviceConnection for address {0} {1}", ipAddressAndPortNo, ex);
            }            
        }

        private delegate VsdkDataStreamWrapper GetMediaStreamWrapperDelegate(string ipAddressAndPortNo, uint cameraInputNumber);

        /// <summary>
        /// Cached so repeated cross-thread calls reuse one delegate instance for Invoke.
        /// </summary>
        private GetMediaStreamWrapperDelegate delegateGetMediaStreamWrapper = null;

        internal VsdkDataStreamWrapper GetMediaStreamWrapper(string ipAddressAndPortNo, uint cameraInputNumber)
        {
            // Returns null when the manager is disposed or has no control to marshal onto.
            if (this.Disposed || (this.control == null))
                return null;

            // Off-thread callers re-enter this method on the control's thread through a
            // synchronous Invoke, and the result is cast back to the wrapper type.
            if (this.control.InvokeRequired)
            {
                if (this.delegateGetMediaStreamWrapper == null)
                    this.delegateGetMediaStreamWrapper = GetMediaStreamWrapper;
                return this.control.Invoke(this.delegateGetMediaStreamWrapper, ipAddressAndPortNo, cameraInputNumber) as VsdkDataStreamWrapper;
            }

            VsdkDataStreamWrapper vsdkDataStreamWrapper = null;
            try
            {
                VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper = null;
                this.deviceProxyCache.TryFindDeviceProxyWrapper(ipAddressAndPortNo, out vsdkDeviceProxyWrapper);
                // A stream is wrapped only when the cached proxy has a device proxy and the input
                // number passes the count check. Otherwise null is returned, and any exception is
                // logged and also yields null.
                if ((vsdkDeviceProxyWrapper.DeviceProxy != null) 
                    && (cameraInputNumber <= vsdkDeviceProxyWrapper.DeviceProxy.VideoInputs.Count))
                {
                    vsdkDataStreamWrapper = new VsdkDataStreamWrapper { MediaStream = vsdkDeviceProxyWrapper.DeviceProxy.VideoInputs[cameraInputNumber].Stream };
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed GetMediaStream for address {0}_{1} {2}", ipAddressAndPortNo, cameraInputNumber, ex);
            }

            return vsdkDataStreamWrapper;
        }

        private delegate List<string> RemoveUnusedDeviceProxiesDelegate(List<string> connectedEncodersIpAddressesAndPortNo);

        /// <summary>
        /// Cached so repeated cross-thread calls reuse one delegate instance for Invoke.
        /// </summary>
        private RemoveUnusedDeviceProxiesDelegate delegateRemoveUnusedDeviceProxies = null;

        internal List<string> RemoveUnusedDeviceProxies(List<string> connectedEncodersIpAddressesAndPortNo)
        {
            // Without a control there is no thread to marshal onto, so the method returns null.
            if (this.control == null)
                return null;

            // As with GetMediaStreamWrapper, the call is repeated on the control's thread. The
            // Disposed check happens there, after marshalling.
            if (this.control.InvokeRequired)
            {
                if (this.delegateRemoveUnusedDeviceProxies == null)
                    this.delegateRemoveUnusedDeviceProxies = RemoveUnusedDeviceProxies;
                return this.control.Invoke(this.delegateRemoveUnusedDeviceProxies, connectedEncodersIpAddressesAndPortNo) as List<string>;
            }

            try
            {
                // Returns whatever list the cache's cleanup produces for the given encoder
                // addresses. Null is returned when disposed or on error.
                if (!this.Disposed)
                    return this.deviceProxyCache.RemoveDeviceProxiesWhenNotConnectedAndToOld(connectedEncodersIpAddressesAndPortNo);
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed to handle connection {0}", ex);
            }

            return null;
        }

        internal void EncoderIsNeeded(string ipAddressAndPortNo)
        {
            try
            {
                // Forwarded to the cache only while not disposed. Errors are logged and never
                // reach the caller.
                if (!this.Disposed)
                    this.deviceProxyCache.EncoderIsNeeded(ipAddressAndPortNo);
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed to EncoderIsNeeded {0}", ex);
            }
        }
    }
}
