/*
 * Tracks pending decoder and camera connection requests against a cache of device proxies,
 * starting an asynchronous connect through the device connector when the cache has no entry for
 * the address. Requests are queued in two lists, each locked on itself and keyed by device name or
 * IP address. Both the cached path and the connect-result handler pass through
 * OnConnectionChanged, which removes every queued request for that address and raises the matching
 * event with the proxy or null. The result handler writes a proxy to the cache only when the
 * connection counts as established, and null otherwise. The remaining members query or prune that
 * cache for callers that need established connections or media streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using CameraInfo = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.VideoSDK.Device;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    /// <summary>
    /// Simplifies the usage of the DeviceConnector when we are only interested in DeviceProxy objects.
    /// Caches DeviceProxy objects and takes care of synchronous/asynchronous operation.
    /// </summary>
    internal sealed partial class DeviceProxyManager : IDisposable
    {
        #region Members

        /// <summary>
        /// Shared logger; every catch block here logs at Info level and does not rethrow.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeviceProxyManager));
        /// <summary>
        /// Used to start asynchronous connections from a full connection string.
        /// </summary>
        private readonly DeviceConnector deviceConnector;
        /// <summary>
        /// Maps a device name or IP address to a proxy; an entry whose proxy is null is the state
        /// that the Connect methods log as cached but not connected.
        /// </summary>
        private readonly DeviceProxyCache deviceProxyCache;
        /// <summary>
        /// Pending decoder requests, one entry per request, so duplicates are allowed; each entry
        /// is consumed by one ConnectionStateChangedDecoder raise in OnConnectionChanged.
        /// </summary>
        private readonly List<string> decodersToConnect = new List<string>(); // list of decoder ip addresses to (re-)connect
        /// <summary>
        /// Pending camera requests matched by EncoderNameOrIpAddress, so one result for an encoder
        /// reports every queued channel of that encoder.
        /// </summary>
        private readonly List<CameraInfo.CameraToConnect> camerasToConnect = new List<CameraInfo.CameraToConnect>(); // list of cameo objects to (re-) connect

        #endregion

        #region Delegates and events

        /// <summary>
        /// Raised once per queued decoder request; the proxy argument is null when the device is
        /// not connected.
        /// </summary>
        internal delegate void DelegateConnectionChangedDecoder(DeviceProxy deviceProxy);
        /// <summary>
        /// A device proxy has been connected (or not).
        /// </summary>
        internal event DelegateConnectionChangedDecoder ConnectionStateChangedDecoder;

        /// <summary>
        /// cameo is the queued request; alreadyConnected is true only when a non-null cached proxy
        /// was reused rather than a fresh connect result delivered.
        /// </summary>
        internal delegate void DelegateConnectionChangedCamera(DeviceProxy deviceProxy, CameraInfo.CameraToConnect cameo, bool alreadyConnected);
        /// <summary>
        /// A device proxy has been connected (or not).
        /// </summary>
        internal event DelegateConnectionChangedCamera ConnectionStateChangedCamera;

        internal delegate void DelegateOnConnectionStateChangedEncoder(DeviceProxy deviceProxy);
        /// <summary>
        /// A device proxy has been connected (or not).
        /// </summary>
        internal event DelegateOnConnectionStateChangedEncoder ConnectionStateChangedEncoder;

        /// <summary>
        /// Raises ConnectionStateChangedEncoder, logging and swallowing any exception from a
        /// subscriber so it does not reach the caller.
        /// </summary>
        private void ConnectionStateChangedEncoderEventHandler(DeviceProxy deviceProxy)
        {
            try
            {
                if (ConnectionStateChangedEncoder != null)
                {
                    ConnectionStateChangedEncoder(deviceProxy);
                }
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed to ConnectionStateChangedEncoderEventHandler; {0}", exception);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The instance was disposed.
        /// </summary>
        private bool Disposed
        {
            // Once true, OnConnectionChanged, RemoveUnusedDeviceProxies and EncoderIsNeeded do
            // nothing.
            get;
            set;
        }

        #endregion

        #region DeviceProxy connection

        #region Methods

        /// <summary>
        /// A protocol failure still counts as connected, so a proxy in that state is handed to
        /// subscribers.
        /// </summary>
        internal static bool IsDeviceConnected(ConnectResultEnum state)
        {
            return state == ConnectResultEnum.ConnectResult_NoError || state == ConnectResultEnum.ConnectResult_NoError_ProtocolFailure;
        }

        /// <summary>
        /// If a device proxy object already exists or the device is already connected then an event
        /// will be sent immediately, otherwise a connection will be established and the event is
        /// sent as soon as the device is connected.
        /// </summary>
        /// <param name="connectionString">Connection string containing the IP address of the device or an alias of a device.</param>
        /// <returns><see langword="false"/> if parameters are invalid.</returns>
        internal bool ConnectDecoderAsync(string connectionString)
        {
            // Null or empty input returns false before anything is queued.
            if (string.IsNullOrEmpty(connectionString))
            {
                return false;
            }
            // The cache and the pending list are keyed by this extracted name or address, not the
            // full connection string, so different strings for the same device share an entry.
            var ipAddress = Helper.GetDeviceNameOrIpAddressFromConnectionString(connectionString);
            DeviceProxy deviceProxy;
            // A cache hit, even with a null proxy, starts no new connect; the outcome is reported
            // synchronously through OnConnectionChanged before this method returns.
            if (deviceProxyCache.TryGetDeviceProxy(ipAddress, out deviceProxy))
            {
                // The request must be queued before OnConnectionChanged, which finds and removes
                // it; without this entry no decoder subscriber would be called.
                lock(decodersToConnect)
                {
                    decodersToConnect.Add(ipAddress);
                }
                bool connected = false;
                if (deviceProxy != null)
                {
                    Logger.InfoFormat("Use existing device proxy to device with IP address {0}, ConnectionState: {1}", ipAddress, deviceProxy.ConnectionState);
                    connected = IsDeviceConnected(deviceProxy.ConnectionState);
                }
                else
                {
                    Logger.InfoFormat("Device proxy (IP address {0}) cached, but not connected", ipAddress);
                }
                // The proxy is passed only when its state counts as connected; the third argument
                // marks reuse of an existing proxy and reaches only camera subscribers.
                OnConnectionChanged(ipAddress, connected ? deviceProxy : null, deviceProxy != null);

                return true;
            }

            // Queued before ConnectAsync so that a result raised during or after that call already
            // finds the request.
            lock(decodersToConnect)
            {
                decodersToConnect.Add(ipAddress);
            }

            Logger.InfoFormat("Connecting device with IP address {0}", ipAddress);
            try
            {
                // The actual code uses the alias from the connection string
                deviceConnector.ConnectAsync(connectionString, MonitorWallConstants.DeviceProxyProgId);
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed to start asynchronous camera connection; IP address {0} {1}", ipAddress, exception);
                // If starting fails, the request is withdrawn and false is returned; no decoder
                // event is raised for it, unlike the camera path.
                lock(decodersToConnect)
                {
                    decodersToConnect.Remove(ipAddress);
                }
                return false;
            }

            return true;
        }

        internal void ConnectCameraAsync(CameraInfo.CameraToConnect cameo)
        {
            var connectionString = cameo.EncoderConnectionString;
            var encoderIpAddress = cameo.EncoderNameOrIpAddress;
            var channelIndex = cameo.ChannelIndex;
            // A missing connection string or encoder address drops the request with no event.
            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(encoderIpAddress))
            {
                return;
            }

            DeviceProxy deviceProxy;
            // Same cached path as for decoders, keyed by the encoder address; every request still
            // queued for this encoder, including earlier ones, is reported now.
            if (deviceProxyCache.TryGetDeviceProxy(encoderIpAddress, out deviceProxy))
            {
                lock(camerasToConnect)
                {
                    camerasToConnect.Add(cameo);
                }
                bool isDeviceConnected = false;
                if (deviceProxy != null)
                {
                    Logger.InfoFormat("Use existing connection to camera with IP address {0}, ConnectionState: {1}, channelIndex:{2}#", encoderIpAddress,
                                      deviceProxy.ConnectionState, channelIndex);
                    isDeviceConnected = IsDeviceConnected(deviceProxy.ConnectionState);
                }
                else
                {
                    Logger.InfoFormat("Device proxy (camera IP address {0}, channelIndex:{1}#) cached, but not connected", encoderIpAddress, channelIndex);
                }
                OnConnectionChanged(encoderIpAddress, isDeviceConnected ? deviceProxy : null, deviceProxy != null);
                return;
            }

            lock(camerasToConnect)
            {
                camerasToConnect.Add(cameo);
            }

            Logger.InfoFormat("Connecting camera with IP address {0}, channelIndex:{1}#", encoderIpAddress, channelIndex);
            try
            {
                // The actual code uses the alias from the connection string
                deviceConnector.ConnectAsync(connectionString, MonitorWallConstants.DeviceProxyProgId);
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed to start asynchronous camera connection; IP address {0}, channelIndex:{1}# {2}", encoderIpAddress, channelIndex,
                                  exception);
                // The camera leaves the queue and is reported as not connected.
                lock(camerasToConnect)
                {
                    // Unlike ConnectDecoderAsync, the failure is reported to subscribers with a
                    // null proxy and alreadyConnected false.
                    camerasToConnect.Remove(cameo);
                }
                if (ConnectionStateChangedCamera != null)
                {
                    ConnectionStateChangedCamera(null, cameo, false);
                }
            }
        }

        /// <summary>
        /// Handles the connect outcome for one connection string: decides whether the proxy is
        /// usable, caches that decision and reports it to every request queued for the address.
        /// </summary>
        private void DeviceConnectorConnectResult(ConnectResultEnum connectResult, string connectionString, DeviceProxy deviceProxy)
        {
            var ipAddress = Helper.GetDeviceNameOrIpAddressFromConnectionString(connectionString);

            Logger.InfoFormat("VSDK event: DeviceConnector.ConnectResult {0} {1}", ipAddress, connectResult);

            try
            {
                var connectionEstablished = false;
                // A null proxy means the connector produced no device object at all.
                if (deviceProxy == null)
                {
                    Logger.InfoFormat("Could not connect to device with IP address {0}", ipAddress);
                }
                else
                {
                    if (IsDeviceConnected(connectResult))
                    {
                        Logger.InfoFormat("Connection to device with IP address {0} established", ipAddress);
                        connectionEstablished = true;
                    }
                    else
                    {
                        Logger.InfoFormat("Connection request to device with IP address {0} failed ({1})", ipAddress, connectResult.ToString());
                        // Only unreachable or timed-out servers get an explicit disconnect; other
                        // failure codes leave the proxy as it is, and in both cases it is not
                        // cached as usable.
                        if (connectResult == ConnectResultEnum.ConnectResult_Server_Unreachable || connectResult == ConnectResultEnum.ConnectResult_Server_Timeout)
                        {
                            try
                            {
                                deviceProxy.Disconnect();
                            }
                            catch (Exception exception)
                            {
                                Logger.InfoFormat("Failed to disconnect device proxy {0} {1}", ipAddress, exception);
                            }
                        }
                    }
                }

                // Example: ConnectResult_Server_Timeout with a non-null proxy yields null here, so
                // the cache receives a null entry for the address instead of the disconnected
                // proxy.
                var usableDeviceProxy = connectionEstablished ? deviceProxy : null;
                deviceProxyCache.AddOrUpdateDeviceProxy(ipAddress, usableDeviceProxy);
                // useExistingProxy is false because this is a fresh result rather than a cached
                // proxy.
                OnConnectionChanged(ipAddress, usableDeviceProxy, false);
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Error in ConnectResult event handler; IP address {0} {1}", ipAddress, exception);
                // If anything above throws, pending requests are still released with a null proxy
                // so their subscribers are not left waiting.
                OnConnectionChanged(ipAddress, null, false);
            }
        }

        /// <summary>
        /// Delivers one outcome to every pending request for the address, decoder requests first
        /// and then camera requests, removing each entry before its event is raised.
        /// </summary>
        private void OnConnectionChanged(string ipAddress, DeviceProxy deviceProxy, Boolean useExistingProxy)
        {
            try
            {
                // After disposal or with no address, nothing is raised and the pending entries
                // stay queued.
                if (!Disposed && !string.IsNullOrEmpty(ipAddress))
                {
                    // Check if we connect this decoder
                    while (IsDecoderToConnect(ipAddress))
                    {
                        // Each pass removes one matching entry through IsDecoderToConnect, so two
                        // queued requests for the same address raise the event twice, and entries
                        // are drained even when there is no subscriber.
                        if (ConnectionStateChangedDecoder != null)
                        {
                            ConnectionStateChangedDecoder(deviceProxy);
                        }
                    }

                    // Check if we connect cameraname at this address (cameraname needed to get the profile)
                    CameraInfo.CameraToConnect cameo = GetAndRemoveCameraToConnect(ipAddress);
                    // One entry is taken per pass; an exception from a subscriber ends the loop at
                    // the outer catch and leaves the remaining entries queued for a later outcome
                    // for that address.
                    while (cameo != null)
                    {
                        if (ConnectionStateChangedCamera != null)
                        {
                            ConnectionStateChangedCamera(deviceProxy, cameo, useExistingProxy);
                        }
                        cameo = GetAndRemoveCameraToConnect(ipAddress);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed to handle connection {0}", exception);
                return;
            }
        }

        /// <summary>
        /// The search and the removal happen under one lock, and List.Remove drops only the first
        /// match, so each call consumes at most one request.
        /// </summary>
        private bool IsDecoderToConnect(string ipAddress)
        {
            bool isDecoder = false;
            lock(decodersToConnect)
            {
                foreach (string decoderIpAddress in decodersToConnect)
                {
                    if (decoderIpAddress == ipAddress)
                    {
                        isDecoder = true;
                        break;
                    }
                }

                if (isDecoder)
                {
                    decodersToConnect.Remove(ipAddress);
                }
            }
            return isDecoder;
        }

        /// <summary>
        /// Linear search under the lock; returns null when no camera for the address is queued,
        /// which ends the caller's loop.
        /// </summary>
        private CameraInfo.CameraToConnect GetAndRemoveCameraToConnect(string ipAddress)
        {
            CameraInfo.CameraToConnect cameo = null;
            lock(camerasToConnect)
            {
                foreach (CameraInfo.CameraToConnect camera in camerasToConnect)
                {
                    if (camera.EncoderNameOrIpAddress == ipAddress)
                    {
                        cameo = camera;
                        break;
                    }
                }

                if (cameo != null)
                {
                    camerasToConnect.Remove(cameo);
                }
            }
            return cameo;
        }
        #endregion

        /// <summary>
        /// established becomes true only when the cache holds a non-null proxy; otherwise a connect
        /// may be started, but nothing is queued here, so its later result only reaches requests
        /// queued by other calls.
        /// </summary>
        internal void EstablishDeviceConnection(string connectionString, string ipAddress, bool startConnection, out bool established)
        {
            established = false;
            try
            {
                DeviceProxy deviceProxy;
                // The return value is ignored and only the proxy is checked.
                deviceProxyCache.TryGetDeviceProxy(ipAddress, out deviceProxy);
                if (deviceProxy != null)
                {
                    // Already connected
                    established = true;
                }
                else if(startConnection && !string.IsNullOrEmpty(connectionString))
                {
                    try
                    {
                        // The actual code uses the alias from the connection string
                        deviceConnector.ConnectAsync(connectionString, MonitorWallConstants.DeviceProxyProgId);                        
                    }
                    catch (Exception exception)
                    {
                        Logger.InfoFormat("EstablishDeviceConnection: Failed to start asynchronous camera connection; IP address {0} {1}", ipAddress, exception);                        
                    };
                }
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed EstablishDeviceConnection for address {0} {1}", ipAddress, exception);
            }
        }

        /// <summary>
        /// Looks up the cached proxy and returns the stream of the video input at
        /// cameraInputNumber; any exception during the lookup is logged and yields null.
        /// </summary>
        internal Ixdalin.VideoSDK.GCALib.IDataStream GetMediaStream(string ipAddress, uint cameraInputNumber)
        {
            Ixdalin.VideoSDK.GCALib.IDataStream iDataStream = null;
            try
            {
                DeviceProxy deviceProxy;
                deviceProxyCache.TryGetDeviceProxy(ipAddress, out deviceProxy);
                if (cameraInputNumber <= deviceProxy.VideoInputs.Count)
                {
                    iDataStream = deviceProxy.VideoInputs[cameraInputNumber].Stream;
                }
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed GetMediaStream for address {0}_{1} {2}", ipAddress, cameraInputNumber, exception);
            }
            return iDataStream;
        }

        /// <summary>
        /// Passes the encoders still in use to the cache for pruning; returns null when disposed or
        /// on error, so callers must handle null as well as the cache's list.
        /// </summary>
        internal List<String> RemoveUnusedDeviceProxies(List<string> connectedEncodersIpAddresses)
        {
            try
            {
                if (!Disposed)
                {
                    return deviceProxyCache.RemoveDeviceProxiesWhenNotConnectedAndToOld(connectedEncodersIpAddresses);
                }
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed to handle connection {0}", exception);
            }
            return null;
        }

        /// <summary>
        /// Forwards the address to the cache's EncoderIsNeeded; does nothing after disposal, and
        /// any exception is logged.
        /// </summary>
        internal void EncoderIsNeeded(string ipAddress)
        {
            try
            {
                if (!Disposed)
                {
                    deviceProxyCache.EncoderIsNeeded(ipAddress);
                }
            }
            catch (Exception exception)
            {
                Logger.InfoFormat("Failed to EncoderIsNeeded {0}", exception);
            }
        }

        #endregion
    }
}
