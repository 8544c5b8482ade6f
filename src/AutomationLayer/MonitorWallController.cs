/*
 * Binds one video output (monitor) of a decoder to a monitor-wall UI and routes camera streams
 * from encoders onto the decoder's channels (cameos). CheckConnectionToDecoder starts an
 * asynchronous decoder connection through DeviceProxyManager, and the result arrives in
 * ConnectionStateChangedDecoder. On success that handler builds the VideoOutputManager and
 * initialises channel actions, layouts and the redraw set; on failure it tears them down.
 * DoConnectCamera marks a channel as connecting and asks for the encoder, and
 * ConnectionStateChangedCamera then sends the chosen input stream to that channel. Almost every
 * member is gated on disposeInitiated, decoderConnected and a non-null vsdkOutputMgr. When
 * thumbnails are on, ImageManager drives the StartGetImage, GetImage and FinishGetImage callbacks,
 * which share the single mediaStream field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Ixdalin.VideoSDK;
using Ixdalin.VideoSDK.Device;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.Live;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer;
using CameraInfo = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer
{
    internal sealed class MonitorWallController : IMonitorWallController, IDisposable
    {
        private readonly MonitorWallUI frontEnd;
        /// <summary>
        /// Owns the device proxies for the decoder and the encoders. Its three connection events
        /// are subscribed in the constructor and removed in Dispose before it is disposed.
        /// </summary>
        private readonly DeviceProxyManager deviceProxyMgr = new DeviceProxyManager();
        /// <summary>
        /// Null until a decoder-connected event arrives with a valid monitor number, and set back
        /// to null on a failed connection or in Dispose, which is why so many members check it.
        /// </summary>
        private VideoOutputManager vsdkOutputMgr;
        private readonly CameoActionManager cameoActionMgr;
        /// <summary>
        /// Stays null when thumbnails are disabled, so every use is guarded; Dispose also sets it
        /// to null.
        /// </summary>
        private ImageManager imageMgr;
        /// <summary>
        /// Set of channel indexes whose UI tile must be redrawn. It is filled by connect,
        /// disconnect and failure paths and drained by DoUpdateCameos.
        /// </summary>
        private readonly ChannelsToUpdate channelsToUpdate;

        /// <summary>
        /// Stream currently fed to the front end for thumbnail capture. It is set in StartGetImage
        /// and released in FinishGetImage or Dispose.
        /// </summary>
        private IDataStream mediaStream;

        private readonly string decoderConnectionString;
        private readonly int maxChannelCount;
        /// <summary>
        /// One-based monitor number; ConnectionStateChangedDecoder accepts it only within
        /// 1..VideoOutputs.Count and uses it directly as the output index.
        /// </summary>
        private readonly int videoMonitorNumber;
        /// <summary>
        /// True only after a successful decoder handler has finished initialising;
        /// IsDecoderConnected additionally requires vsdkOutputMgr to be present.
        /// </summary>
        private bool decoderConnected;
        /// <summary>
        /// Set as the first step of Dispose, so event handlers that arrive during teardown return
        /// early even though IsDisposed is only set at the end.
        /// </summary>
        private bool disposeInitiated;

        private static readonly log4net.ILog Logger = 
            log4net.LogManager.GetLogger(typeof(MonitorWallController));

        /// <summary>
        /// Used only to make the configuration file name unique per controller instance.
        /// </summary>
        private int InstanceNumber
        {
            get;
            set;
        }

        internal MonitorWallController(
            MonitorWallUI frontEnd, 
            string connectionString,
            int maxChannelCount,
            int videoMonitorNumber,
            bool showThumbnails,
            int instanceNumber)
        {
            this.frontEnd = frontEnd;
            this.decoderConnectionString = connectionString;
            this.maxChannelCount = maxChannelCount;
            this.videoMonitorNumber = videoMonitorNumber;

            decoderConnected = false;
            InstanceNumber = instanceNumber;

            // The decoder handler is also subscribed on the output manager later, so both sources
            // report into the same method.
            deviceProxyMgr.ConnectionStateChangedDecoder +=
                ConnectionStateChangedDecoder;
            deviceProxyMgr.ConnectionStateChangedCamera +=
                ConnectionStateChangedCamera;
            deviceProxyMgr.ConnectionStateChangedEncoder +=
                ConnectionStateChangedEncoder;

            // The action manager is handed this controller at construction, so it can work on the
            // channels it owns.
            cameoActionMgr = new CameoActionManager(this);
            // Placeholder size of one; Init resizes it to the real channel count once the decoder
            // connects.
            channelsToUpdate = new ChannelsToUpdate(1);

            // With thumbnails on, ImageManager can open device connections through the proxy
            // manager and pull images through this controller's three callbacks.
            if (showThumbnails)
            {
                imageMgr = new ImageManager();

                imageMgr.EstablishDeviceConnection +=
                    deviceProxyMgr.EstablishDeviceConnection;
                imageMgr.StartGetImage += StartGetImage;
                imageMgr.GetImage += GetImage;
                imageMgr.FinishGetImage += FinishGetImage;
            }
        }

        #region IDisposable Members

        private bool IsDisposed { get; set; }

        /// <summary>
        /// Returns true from the first statement of Dispose onward, not only after it has
        /// completed.
        /// </summary>
        private bool IsDisposedOrInitiated()
        {
            return disposeInitiated || IsDisposed;
        }

        public void Dispose()
        {
            try
            {
                // Set before any teardown so handlers that run concurrently already see the
                // controller as closing.
                disposeInitiated = true;

                // A second call to Dispose skips the whole body because IsDisposed was set by the
                // first one.
                if (!IsDisposed)
                {
                    // Both background managers are asked to stop before either one is disposed.
                    if (imageMgr != null)
                    {
                        imageMgr.RequestStop();
                    }

                    cameoActionMgr.RequestStop();

                    if (imageMgr != null)
                    {
                        imageMgr.Dispose();

                        // Handlers are detached and the field is cleared, so later thumbnail
                        // checks treat the image manager as absent.
                        imageMgr.EstablishDeviceConnection -=
                            deviceProxyMgr.EstablishDeviceConnection;
                        imageMgr.StartGetImage -= StartGetImage;
                        imageMgr.GetImage -= GetImage;
                        imageMgr.FinishGetImage -= FinishGetImage;

                        imageMgr = null;
                    }
                    cameoActionMgr.Dispose();

                    // The thumbnail stream is released before the output manager and device
                    // proxies are torn down.
                    ReleaseMediaStream();
                    // The output manager is unsubscribed before it is disposed and then nulled, so
                    // every null guard afterwards fails.
                    if (vsdkOutputMgr != null)
                    {
                        vsdkOutputMgr.ConnectionStateChangedDecoder -=
                           ConnectionStateChangedDecoder;
                        vsdkOutputMgr.SelectedLayoutChanged -=
                            frontEnd.OnSelectedLayoutChanged;
                        vsdkOutputMgr.ConnectionChangedInfo -=
                            OnConnectionChangedInfo;

                        vsdkOutputMgr.Dispose();
                        vsdkOutputMgr = null;
                    }

                    deviceProxyMgr.ConnectionStateChangedDecoder -=
                        ConnectionStateChangedDecoder;
                    deviceProxyMgr.ConnectionStateChangedCamera -=
                        ConnectionStateChangedCamera;
                    deviceProxyMgr.ConnectionStateChangedEncoder -=
                        ConnectionStateChangedEncoder;

                    // The proxy manager is disposed last, after all of its events have been
                    // detached.
                    deviceProxyMgr.Dispose();
                }
            }
            finally
            {
                // Setting IsDisposed in finally marks the controller as disposed even if a
                // teardown step throws, so teardown is never attempted twice.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Does nothing when no stream is held; otherwise it drops the reference in every case,
        /// releasing a COM object first.
        /// </summary>
        private void ReleaseMediaStream()
        {
            if (mediaStream != null)
            {
                // A COM stream is released here at once instead of waiting for garbage
                // collection.
                if (Marshal.IsComObject(mediaStream))
                {
                    Marshal.ReleaseComObject(mediaStream);
                }
                mediaStream = null;
            }
        }

        #endregion

        /// <summary>
        /// Extracts the device name or IP from the connection string. The result serves as the
        /// proxy key to keep, as status text and as part of the config file name.
        /// </summary>
        private string GetDecoderIpAddress()
        {
            return Helper.GetDeviceNameOrIpAddressFromConnectionString(
                decoderConnectionString);
        }

        /// <summary>
        /// Wraps a decoder layout with the current channel count and passes it to the UI only if
        /// Layout reports it as supported. The ID is logged in hex, so LayoutID 26 appears as
        /// "0x1A".
        /// </summary>
        private void AddLayoutToCb(DisplayLayout layout)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            Layout newLayout = new Layout(
                layout.Description,
                (uint)layout.LayoutID,
                (uint)vsdkOutputMgr.CameoMappingList.NumberOfChannels);
            if (newLayout.SupportedLayout)
            {
                Logger.InfoFormat(
                    "Layout: Description:'{0}' CameoCount:'{1}' LayoutID:'0x{2:X}' NumThumbs:'{3}' ADDED",
                    newLayout.LayoutName,
                    newLayout.NumberOfCameos,
                    newLayout.LayoutIndex,
                    newLayout.NumThumbsDefined);
                frontEnd.AddLayoutToCb(newLayout);
            }
        }

        /// <summary>
        /// Switches the decoder layout, then disconnects every channel the new layout does not
        /// show. For example, a 4-cameo layout on a 16-channel wall queues disconnects for channels
        /// 4 to 15.
        /// </summary>
        internal void SelectLayout(Layout layout)
        {
            if (IsDecoderConnected() && layout != null)
            {
                vsdkOutputMgr.SetDisplayConfiguration((int)layout.LayoutIndex);

                // clear the channels that are no longer shown
                for (int i = (int)layout.NumberOfCameos;
                    i < vsdkOutputMgr.CameoMappingList.NumberOfChannels;
                    i++)
                {
                    DisconnectChannel(i);
                }
            }
        }

        /// <summary>
        /// Ignored during disposal or before the output manager exists, so camera configurations
        /// are only recorded while connected.
        /// </summary>
        public void AddCameraConfigurationIfNew(
            CameraInfo.CameoInfo camera)
        {
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null)
            {
                vsdkOutputMgr.CameoMappingList.AddCameraConfigurationIfNew(camera);
            }
        }

        /// <summary>
        /// Only queues the disconnect with the action manager. It returns true whenever the decoder
        /// is connected, whether or not the channel held a camera.
        /// </summary>
        internal bool DisconnectChannel(int channelIndex)
        {
            if (IsDecoderConnected())
            {
                cameoActionMgr.HandleActionDisconnect(channelIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs the actual disconnect and rejects indexes beyond the channel count. If
        /// Disconnect returns false, the action is reported done at once with changed = true;
        /// otherwise the channel is only marked for redraw.
        /// </summary>
        public void DoDisconnectChannel(int channelIndex)
        {
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null &&
                channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels)
            {
                if (!vsdkOutputMgr.Disconnect(channelIndex))
                {
                    cameoActionMgr.OnActionDone(channelIndex, true);
                }
                else
                {
                    channelsToUpdate.Set(channelIndex);
                }
            }
        }

        /// <summary>
        /// Marks the channel as disconnected on failure, with the same disposal, manager and range
        /// guards as DoDisconnectChannel.
        /// </summary>
        public void SetStateToFailure(int channelIndex)
        {
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null &&
                channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels)
            {
                vsdkOutputMgr.CameoMappingList.SetStateDisconnectedOnFailure(channelIndex);
            }
        }

        /// <summary>
        /// Hands the choice between disconnecting and disconnected to the mapping list, based on
        /// the channel's current state.
        /// </summary>
        public void SetStateToDisconnected(int channelIndex)
        {
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null &&
                channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels)
            {
                vsdkOutputMgr.CameoMappingList.SetStateDisconnectingOrDisconnectDependingOnState(
                    channelIndex);
            }
        }

        /// <summary>
        /// Queues a disconnect for every channel. The result is true when the decoder is connected
        /// and there is at least one channel; with zero channels or no decoder it is false.
        /// </summary>
        internal bool DisconnectAllChannels()
        {
            bool isSomeCameoinMonitorWall = false;
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null)
            {
                for (int channelIndex = 0;
                channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels;
                channelIndex++)
                {
                    isSomeCameoinMonitorWall |= DisconnectChannel(channelIndex);
                }
            }
            return isSomeCameoinMonitorWall;
        }

        /// <summary>
        /// Pulls current channel status from the decoder into the mapping list; it is skipped while
        /// disposing or before the output manager exists.
        /// </summary>
        private void UpdateChannelStatusFromMonitorWall()
        {
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null)
            {
                vsdkOutputMgr.UpdateStatus();
            }
        }

        /// <summary>
        /// Starts a decoder connection only when no output manager exists yet and a connection
        /// string is configured; an empty string makes it a no-op.
        /// </summary>
        public void CheckConnectionToDecoder()
        {
            if (!IsDisposedOrInitiated() &&
                vsdkOutputMgr == null &&
                !String.IsNullOrEmpty(decoderConnectionString))
            {
                Logger.Debug("SEQUENCE: CheckConnectionToDecoder started");

                // Keeps only the decoder's proxy, so all encoder proxies are dropped before a
                // fresh decoder connection is attempted.
                List<string> listOfEncoderIdentifiersToKeep = new List<string>()
                {
                    GetDecoderIpAddress()
                };

                deviceProxyMgr.RemoveUnusedDeviceProxies(listOfEncoderIdentifiersToKeep);

                string ip = GetDecoderIpAddress();
                frontEnd.UpdateConnectionStatusString(String.Format(
                    Resources.ConnectionStringConnectingTo,
                    ip,
                    videoMonitorNumber));

                Logger.InfoFormat("Connecting to '{0}' - monitor {1}",
                    ip,
                    videoMonitorNumber);
                // A false return is reported as not connected right away; on true the outcome
                // arrives later through ConnectionStateChangedDecoder.
                if (!deviceProxyMgr.ConnectDecoderAsync(decoderConnectionString))
                {
                    Logger.InfoFormat("Device not connected");
                    frontEnd.UpdateConnectionStatusString(
                        Resources.ConnectionStringNotConnected);
                }

                Logger.Debug("SEQUENCE: CheckConnectionToDecoder finished");
            }
        }

        /// <summary>
        /// Prunes encoder proxies that no mapped channel uses and reconnects the cameras of any
        /// encoder that needs a new proxy.
        /// </summary>
        public void CheckConnectionToEncoders()
        {
            if (IsDecoderConnected() && deviceProxyMgr != null)
            {
                // remove all encoders that are not connected anymore.
                Logger.Debug("SEQUENCE: CheckConnectionToEncoders started");

                // The keep list is the addresses of encoders currently mapped to channels, plus
                // the decoder's own address so its proxy survives.
                List<string> listOfIpAddresses =
                    vsdkOutputMgr.CameoMappingList.GetConnectedEncodersIpAddresses();
                listOfIpAddresses.Add(GetDecoderIpAddress());

                List<string> encoderIdentifierListToConnect =
                        deviceProxyMgr.RemoveUnusedDeviceProxies(listOfIpAddresses);
                // A null result means there is nothing to reconnect. Otherwise every cameo mapped
                // to each returned address is requested again through DoConnectCamera.
                if (encoderIdentifierListToConnect != null)
                {
                    foreach (string ip in encoderIdentifierListToConnect)
                    {
                        List<CameraInfo.CameoConnection> list = new List<CameraInfo.CameoConnection>();

                        vsdkOutputMgr.CameoMappingList.FindAllCameosByIpAddress(ip, ref list);

                        foreach (CameraInfo.CameoConnection connection in list)
                        {
                            Logger.InfoFormat(
                                "CheckConnectionToEncoders: "
                                + "Create new DeviceProxy"
                                + " for IPAddress {0} channelIndex:{1}#",
                                ip,
                                connection.ChannelIndex);
                            CameraInfo.CameraToConnect camera =
                                new CameraInfo.CameraToConnect();
                            camera.CopyFrom(connection);

                            // The channel index is set explicitly from the mapping entry so the
                            // request targets the same tile.
                            camera.ChannelIndex = connection.ChannelIndex;
                            DoConnectCamera(camera);
                        }
                    }
                }

                Logger.Debug("SEQUENCE: CheckConnectionToEncoders finished");
            }
        }

        /// <summary>
        /// Called by both the proxy manager and the output manager. It either builds or reuses the
        /// output manager and refreshes all channel state, or takes everything down.
        /// </summary>
        private void ConnectionStateChangedDecoder(
            DeviceProxy deviceProxy)
        {
            // A null proxy counts as a valid index, so it is reported as "not connected" rather
            // than as an invalid monitor. A decoder with 4 outputs and monitor number 5 gives
            // false.
            bool isCustomMonitorIndexValid = deviceProxy == null ||
                (videoMonitorNumber >= 1 &&
                videoMonitorNumber <= deviceProxy.VideoOutputs.Count);
            if (!IsDisposedOrInitiated() && deviceProxy != null)
            {
                if (isCustomMonitorIndexValid &&
                    DeviceProxyManager.IsDeviceConnected(deviceProxy.ConnectionState))
                {
                    string ip = GetDecoderIpAddress();
                    frontEnd.UpdateConnectionStatusString(String.Format(
                        Resources.ConnectionStringConnected,
                        ip,
                        videoMonitorNumber));

                    Logger.InfoFormat(
                        "Connected with decoder '{0}' - monitor {1} (device state:'{2}')",
                        ip,
                        videoMonitorNumber,
                        deviceProxy.ConnectionState.ToString());

                    // Outputs are indexed with the one-based monitor number itself, which the
                    // range check above has confirmed.
                    VideoOutput outputChannel =
                        deviceProxy.VideoOutputs[videoMonitorNumber];

                    // Built only once per connection; later connected events reuse the existing
                    // manager and its subscriptions.
                    if (vsdkOutputMgr == null)
                    {
                        vsdkOutputMgr = new VideoOutputManager(
                            deviceProxy, 
                            outputChannel, 
                            maxChannelCount);
                        vsdkOutputMgr.ConnectionStateChangedDecoder +=
                            ConnectionStateChangedDecoder;
                        vsdkOutputMgr.SelectedLayoutChanged +=
                            frontEnd.OnSelectedLayoutChanged;
                        vsdkOutputMgr.ConnectionChangedInfo +=
                            OnConnectionChangedInfo;
                    }

                    // The current layout is read first and applied to the UI only at the end,
                    // after the layout list has been refilled.
                    int currentLayout = vsdkOutputMgr.GetCurrentLayoutId();
                    UpdateChannelStatusFromMonitorWall();

                    Logger.InfoFormat(
                        "Connect to wall with {0} channels",
                        vsdkOutputMgr.CameoMappingList.NumberOfChannels);
                    // The action manager and the redraw set are both sized from the decoder's
                    // channel count.
                    cameoActionMgr.Init(
                        vsdkOutputMgr.CameoMappingList.NumberOfChannels);

                    frontEnd.ClearLayoutCb();
                    List<DisplayLayout> layouts =
                        vsdkOutputMgr.GetDecoderLayouts();
                    if (layouts != null)
                    {
                        foreach (DisplayLayout layout in layouts)
                        {
                            AddLayoutToCb(layout);
                        }
                    }

                    channelsToUpdate.Init(vsdkOutputMgr.CameoMappingList.NumberOfChannels);

                    // Set only after all initialisation, so IsDecoderConnected stays false while
                    // the state is being built, and the UI callbacks that follow see it as true.
                    decoderConnected = true;
                    frontEnd.HandleConnectionStateChange();

                    frontEnd.OnSelectedLayoutChanged(currentLayout);

                    return;
                }
            }

            // Once Dispose has begun, it releases the output manager itself.
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // The failure path distinguishes a bad monitor number from an unreachable decoder in
            // the status text.
            if (!isCustomMonitorIndexValid)
            {
                Logger.InfoFormat(
                    "Invalid MonitorNo {0}",
                    videoMonitorNumber);
                frontEnd.UpdateConnectionStatusString(
                  Resources.InvalidMonitorNumber);
            }
            else
            {
                Logger.InfoFormat("Device not connected");
                frontEnd.UpdateConnectionStatusString(
                  Resources.ConnectionStringNotConnected);
            }

            frontEnd.ClearLayoutCb();
            decoderConnected = false;
            frontEnd.HandleConnectionStateChange();
            frontEnd.UpdateCameos(new List<int>() { -1 });

            // The channel count is captured before the manager is disposed, because Cleanup needs
            // it afterwards.
            if (vsdkOutputMgr != null)
            {
                int channelCount = vsdkOutputMgr.CameoMappingList.NumberOfChannels;
                vsdkOutputMgr.Dispose();
                vsdkOutputMgr = null;
                cameoActionMgr.Cleanup(channelCount);
            }
        }

        /// <summary>
        /// When an encoder's state changes, every cameo mapped to its address goes through the
        /// camera handler with alreadyConnected set. Any exception is logged rather than thrown
        /// back to the event source.
        /// </summary>
        private void ConnectionStateChangedEncoder(DeviceProxy deviceProxy)
        {
            if (deviceProxy == null || vsdkOutputMgr == null)
            {
                return;
            }
            
            try
            {
                string ip = deviceProxy.Info.IPAddress;
                Logger.InfoFormat(
                    "VSDK event: DeviceProxy.ConnectionStateChanged for encoder"
                    + " with address '{0}' (device state:'{1}')",
                    ip,
                    deviceProxy.ConnectionState.ToString());

                // An empty address matches no mapping, so nothing is done for it.
                if (!string.IsNullOrEmpty(ip))
                {
                    List<CameraInfo.CameoConnection> cameraList =
                        new List<CameraInfo.CameoConnection>();

                    vsdkOutputMgr.CameoMappingList.FindAllCameosByIpAddress(
                        ip, 
                        ref cameraList);

                    foreach (CameraInfo.CameoConnection connection in cameraList)
                    {
                        CameraInfo.CameraToConnect cameraToConnect = new CameraInfo.CameraToConnect();
                        cameraToConnect.CopyFrom(connection);

                        cameraToConnect.ChannelIndex = connection.ChannelIndex;
                        ConnectionStateChangedCamera(deviceProxy, cameraToConnect, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat(
                    "Failed to ConnectionStateChangedEncoder {0}", 
                    ex);
            }
        }

        /// <summary>
        /// Routes one camera input to one channel. It needs a connected decoder, an index in range,
        /// a connected proxy, at least one video input and InputNumber no greater than the input
        /// count. With 2 inputs and InputNumber 3 it takes the failure path.
        /// </summary>
        private void ConnectionStateChangedCamera(
           DeviceProxy deviceProxy,
           CameraInfo.CameraToConnect cameo,
           bool alreadyConnected)
        {
            int channelIndex = -1;
            string cameraInfoString = string.Empty;

            try
            {
                if (cameo == null)
                {
                    Logger.WarnFormat(
                        "(cameo == null)!!! deviceProxy{0}connected",
                        deviceProxy != null ? " " : " not ");
                    return;
                }
                else
                {
                    bool connected = false;
                    channelIndex = cameo.ChannelIndex;
                    cameraInfoString = cameo.GetIpAddressAndInputNumberAsString(false);

                    if (IsDecoderConnected() &&
                        channelIndex != -1 &&
                        channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels)
                    {
                        if (deviceProxy != null &&
                            DeviceProxyManager.IsDeviceConnected(deviceProxy.ConnectionState) &&
                        deviceProxy.VideoInputs.Count > 0)
                        {
                            uint input = cameo.InputNumber;

                            if (deviceProxy.VideoInputs.Count >= input)
                            {
                                VideoInput videoInput = deviceProxy.VideoInputs[input];
                                DataStream dataStream =
                                  videoInput.Stream;
                                // The cameo's stream number selects which encoder stream is sent.
                                dataStream.Encoder = (int)cameo.StreamNumber;

                                CopyCameo(channelIndex, cameo);
                                // SetStateConnecting is true only when the channel's cameo
                                // changed; ConnectTo runs only then, and an unchanged cameo still
                                // counts as connected.
                                if (SetStateConnecting(channelIndex, cameo))
                                {
                                    vsdkOutputMgr.ConnectTo(
                                        dataStream,
                                        AudioChannelFlags.None,
                                        channelIndex,
                                        cameo.GetInfoString());
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat(
                                            "Camera connected with parameters: {0}  {1}",
                                            "channelIndex:" + channelIndex + "#",
                                            vsdkOutputMgr.CameoMappingList.GetInfoString(channelIndex));
                                    }
                                }
                                else
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat(
                                            "Camera already connected: {0}  {1}",
                                            "channelIndex:" + channelIndex + "#",
                                            vsdkOutputMgr.CameoMappingList.GetInfoString(channelIndex));
                                    }
                                }

                                connected = true;
                            }
                        }

                        // On failure the pending action is closed and the channel is marked as
                        // failed and queued for redraw. The decoder-side Disconnect is skipped
                        // when called from the encoder handler.
                        if (!connected)
                        {
                            cameoActionMgr.OnActionDone(channelIndex, true);

                            if (!alreadyConnected)
                            {
                                vsdkOutputMgr.Disconnect(channelIndex);
                            }
                            vsdkOutputMgr.CameoMappingList.SetStateDisconnectedOnFailure(channelIndex);

                            channelsToUpdate.Set(channelIndex);
                        }
                    }

                    // This logging also runs when the decoder is not connected or the index is out
                    // of range, cases in which no channel state was touched.
                    if (!connected)
                    {
                        if (deviceProxy != null)
                        {
                            Logger.InfoFormat(
                               "Could not connect to device (device state:'{0}'; camera: '{1}')",
                               deviceProxy.ConnectionState.ToString(),
                               cameo.GetInfoString());
                        }
                        else
                        {
                            Logger.InfoFormat(
                               "Could not connect to device (not connected (deviceProxy != null); camera: '{0}')",
                               cameo.GetInfoString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat(
                    "Failed to handle camera connected event for channelIndex:{0}#"
                  + " camera:{1}  {2}",
                    channelIndex,
                    cameraInfoString,
                    ex);
            }
        }

        /// <summary>
        /// Completes the pending channel action and, when a connection was made to an encoder
        /// address, tells the proxy manager that encoder is still needed.
        /// </summary>
        private void OnConnectionChangedInfo(
            int channelIndex,
            bool channelChanged,
            string ipAddressWhenConnectionEstablished)
        {
            if (!IsDisposedOrInitiated())
            {
                cameoActionMgr.OnActionDone(
                    channelIndex,
                    channelChanged);
            }

            if (IsDecoderConnected() &&
                deviceProxyMgr != null &&
                !string.IsNullOrEmpty(ipAddressWhenConnectionEstablished))
            {
                deviceProxyMgr.EncoderIsNeeded(ipAddressWhenConnectionEstablished);
            }
        }

        /// <summary>
        /// Merges the channels whose thumbnails have just finished, found by hash key, into the
        /// requested list. It checks images for the connected cameras and pushes the combined
        /// redraw set to the UI. Timed-out images are purged even while the decoder is
        /// disconnected.
        /// </summary>
        public void DoUpdateCameos(
            List<int> channelIdsToUpdate)
        {
            if (!IsDisposedOrInitiated())
            {
                if (IsDecoderConnected())
                {
                    if (imageMgr != null)
                    {
                        List<string> listNewImageDone =
                            imageMgr.GetAndClearListNewImageInfo();

                        vsdkOutputMgr.CameoMappingList.FindConnectedCamerasByHashKey(
                            listNewImageDone,
                            ref channelIdsToUpdate);

                        List<string> cameraList =
                            vsdkOutputMgr.CameoMappingList.GetConnectedCameraHashKeys();

                        imageMgr.VerifyCameraImages(cameraList);
                    }

                    channelsToUpdate.Set(channelIdsToUpdate);
                    frontEnd.UpdateCameos(channelsToUpdate.GetCopyAndClear());
                }
                if (imageMgr != null && !IsDisposedOrInitiated())
                {
                    imageMgr.VerifyAndDeleteTimedOutCameraImageObjects();
                }
            }
        }

        /// <summary>
        /// Finishes any previous capture first, so at most one stream is held. Success is reported
        /// only when the proxy manager returns a stream.
        /// </summary>
        private void StartGetImage(
            string ipAddress,
            uint inputNumber,
            out bool success)
        {
            success = false;
            FinishGetImage();

            mediaStream = deviceProxyMgr.GetMediaStream(
                    ipAddress,
                    inputNumber);
            if (mediaStream != null)
            {
                frontEnd.SetVideoStream(mediaStream);
                success = true;
            }
        }

        /// <summary>
        /// Returns null when no stream is active; otherwise it takes the front end's current
        /// snapshot.
        /// </summary>
        private void GetImage(
            out Image image)
        {
            image = null;
            if (mediaStream != null)
            {
                image = frontEnd.GetSnapshot();
            }
        }

        /// <summary>
        /// Detaches the stream from the front end before releasing it.
        /// </summary>
        private void FinishGetImage()
        {
            if (mediaStream != null)
            {
                frontEnd.SetVideoStream(null);
                ReleaseMediaStream();
            }
        }

        /// <summary>
        /// Returns an empty string when no decoder is connected.
        /// </summary>
        internal string GetTooltipString(int channelIndex)
        {
            string str = "";
            if (IsDecoderConnected())
            {
                str = vsdkOutputMgr.CameoMappingList.GetTooltipString(channelIndex);
            }
            return str;
        }

        internal string GetDisplayString(int channelIndex)
        {
            string str = "";
            if (IsDecoderConnected())
            {
                str = vsdkOutputMgr.CameoMappingList.GetDisplayString(channelIndex);
            }
            return str;
        }

        /// <summary>
        /// Returns an empty string while disconnected, like the tooltip and display string getters.
        /// </summary>
        internal string GetLogicalNumber(int channelIndex)
        {
            string str = "";
            if (IsDecoderConnected())
            {
                str = vsdkOutputMgr.CameoMappingList.GetLogicalNumber(channelIndex);
            }
            return str;
        }

        /// <summary>
        /// Reports DisconnectedOnFailure for every channel while no decoder is connected.
        /// </summary>
        internal CameraInfo.CameoConnection.ConnectionState GetState(int channelIndex)
        {
            CameraInfo.CameoConnection.ConnectionState state =
                CameraInfo.CameoConnection.ConnectionState.DisconnectedOnFailure;
            if (IsDecoderConnected())
            {
                state = vsdkOutputMgr.CameoMappingList.GetState(channelIndex);
            }
            return state;
        }

        /// <summary>
        /// Writes the cameo into the mapping list only while the decoder is connected.
        /// </summary>
        private void CopyCameo(
            int channelIndex,
            CameraInfo.CameraToConnect cameo)
        {
            if (IsDecoderConnected())
            {
                vsdkOutputMgr.CameoMappingList.CopyCameo(
                    channelIndex,
                    cameo);
            }
        }

        /// <summary>
        /// Marks the channel for redraw only when the mapping actually changed. It returns false
        /// while disconnected, which also blocks connection attempts.
        /// </summary>
        private bool SetStateConnecting(
            int channelIndex,
            CameraInfo.CameraToConnect cameo)
        {
            bool cameoHasChanged = false;
            if (IsDecoderConnected())
            {
                cameoHasChanged = vsdkOutputMgr.CameoMappingList.SetStateConnecting(
                    channelIndex,
                    cameo);

                if (cameoHasChanged)
                {
                    channelsToUpdate.Set(channelIndex);
                }
            }
            return cameoHasChanged;
        }

        /// <summary>
        /// Ignored while disconnected.
        /// </summary>
        public void SetSequence(int channelIndex, bool isSequence)
        {
            if (IsDecoderConnected())
            {
                vsdkOutputMgr.CameoMappingList.SetSequence(channelIndex, isSequence);
            }
        }

        /// <summary>
        /// Returns false while no decoder is connected.
        /// </summary>
        public bool IsSequence(int channelIndex)
        {
            return IsDecoderConnected() &&
                vsdkOutputMgr.CameoMappingList.IsSequence(channelIndex);
        }

        /// <summary>
        /// Returns zero while no decoder is connected.
        /// </summary>
        internal uint ChannelCount()
        {
            uint channelCount = 0;
            if (IsDecoderConnected())
            {
                channelCount =
                    (uint)vsdkOutputMgr.CameoMappingList.NumberOfChannels;
            }
            return channelCount;
        }

        /// <summary>
        /// Returns null without a decoder connection. With thumbnails it looks up the channel's
        /// camera and asks ImageManager; otherwise it returns the default image for the state.
        /// </summary>
        internal Image GetSnapshot(
            int channelIndex,
            CameraInfo.CameoConnection.ConnectionState state,
            out Image overlayImage,
            out Image waitSymbol)
        {
            overlayImage = null;
            waitSymbol = null;
            if (!IsDecoderConnected())
            {
                Logger.InfoFormat("GetSnapshot: No connection to wall");
            }
            else
            {
                if (imageMgr != null)
                {
                    string connectionString;
                    string hashKey;
                    string ipAddress;
                    uint inputNumber;

                    vsdkOutputMgr.CameoMappingList.GetCameoHashKeyAndConnectionInfo(
                        channelIndex,
                        out connectionString,
                        out hashKey,
                        out ipAddress,
                        out inputNumber);

                    return imageMgr.GetSnapshot(
                        connectionString,
                        hashKey,
                        ipAddress,
                        inputNumber,
                        state,
                        out overlayImage,
                        out waitSymbol);
                }

                return ImageManager.GetDefaultSnapshot(
                    state,
                    out overlayImage,
                    out waitSymbol);
            }
            return null;
        }

        /// <summary>
        /// Refused and logged while disconnected; otherwise the dropped data is handed to the
        /// action manager as a sequence step.
        /// </summary>
        internal bool HandleDragAndDrop(
            int channelIndex,
            int numberOfVisibleCameos,
            string dragDropDataString)
        {
            if (!IsDecoderConnected())
            {
                Logger.InfoFormat("HandleDragAndDrop: No connection to wall");
                return false;
            }

            return cameoActionMgr.HandleActionSequenceStep(
                        channelIndex,
                        numberOfVisibleCameos,
                        dragDropDataString);
        }

        /// <summary>
        /// Rejects a null cameo, indexes outside 0..NumberOfChannels-1 and requests that leave the
        /// channel unchanged; only a changed mapping starts an asynchronous camera connection.
        /// </summary>
        public void DoConnectCamera(
          CameraInfo.CameraToConnect cameo)
        {
            if (!IsDisposedOrInitiated() &&
                deviceProxyMgr != null &&
                vsdkOutputMgr != null &&
                cameo != null)
            {
                int channelIndex = cameo.ChannelIndex;

                if (channelIndex > -1 &&
                    channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels &&
                    SetStateConnecting(channelIndex, cameo))
                {
                    deviceProxyMgr.ConnectCameraAsync(cameo);
                }
            }
        }

        /// <summary>
        /// All three conditions are needed: not disposing, a successful decoder handler, and a live
        /// output manager.
        /// </summary>
        internal bool IsDecoderConnected()
        {
            return
                !IsDisposedOrInitiated() &&
                decoderConnected && 
                vsdkOutputMgr != null;
        }

        /// <summary>
        /// The file suffix combines decoder name and instance number; decoder "dec1" with instance
        /// 2 gives "_dec1_2.cfg".
        /// </summary>
        internal void WriteConfigToFile()
        {
            if (!IsDisposedOrInitiated() &&
                cameoActionMgr != null &&
                vsdkOutputMgr != null)
            {
                string fileNameExtension = 
                    string.Format("_{0}_{1}.cfg", GetDecoderIpAddress(), InstanceNumber);
                vsdkOutputMgr.CameoMappingList.WriteConfigToFile(fileNameExtension);
            }
        }
    }
}
