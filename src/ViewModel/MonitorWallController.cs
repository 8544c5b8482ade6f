/*
 * Drives one monitor output of a video decoder from a Windows Forms front end. It asks the device
 * proxy manager to connect to the decoder. When the decoder connection event reports a connected
 * device with a valid monitor number, it builds a VideoOutputManager for that output, fills the
 * layout combo box and sizes the action manager and the pending-update list to the channel count.
 * Camera requests go from DoConnectCamera through the proxy manager's asynchronous connect to
 * ConnectionStateChangedCamera, which hands the encoder stream to the output manager for one
 * channel. Device callbacks are re-invoked on the UI thread through frontEnd.Invoke. Most members
 * check the shared state (the dispose flags, decoderConnected and vsdkOutputMgr) and do nothing
 * once Dispose has started.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using CameraInfo = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.Vms.Client.MonitorWallControl.Model;
using Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper;
using Ixdalin.Vms.Client.MonitorWallControl.View;
using Res = Ixdalin.Vms.Client.MonitorWallControl.View.Resources.Resources;
using log4net;

#endregion

namespace Ixdalin.Vms.Client.MonitorWallControl.ViewModel
{
    /// <summary>
    /// Serves as the IMonitorWallController handed to its own CameoActionManager. It owns the
    /// device proxy, video output, action and optional image managers and releases all of them in
    /// Dispose.
    /// </summary>
    internal sealed class MonitorWallController : IMonitorWallController, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorWallController));

        #region Member variables
        private readonly MonitorWallUi frontEnd;
        /// <summary>
        /// Created in the constructor and set to null at the end of Dispose. Its decoder, camera
        /// and encoder connection events are the entry points for connection handling.
        /// </summary>
        private DeviceProxyManager deviceProxyMgr;
        /// <summary>
        /// Stays null until a decoder connection event passes the monitor number check, and is
        /// disposed and reset whenever the decoder drops. While it is non-null,
        /// CheckConnectionToDecoder starts no new connection.
        /// </summary>
        private VideoOutputManager vsdkOutputMgr;
        private CameoActionManager cameoActionMgr;
        /// <summary>
        /// Only created when thumbnails are enabled. While it is null, GetSnapshot falls back to
        /// the static default snapshot and DoUpdateCameos skips image bookkeeping.
        /// </summary>
        private ImageManager imageMgr;
        /// <summary>
        /// Collects channel indexes that need redrawing. DoUpdateCameos drains them with
        /// GetCopyAndClear and passes them to the front end.
        /// </summary>
        private readonly ChannelsToUpdate channelsToUpdate;
        /// <summary>
        /// The stream shown briefly while a thumbnail is grabbed. StartGetImage sets it, and
        /// FinishGetImage or Dispose releases it.
        /// </summary>
        private VsdkDataStreamWrapper mediaStreamWrapper;

        /// <summary>
        /// Parsed again by ConnectionInfo each time the decoder address is needed. If it is null or
        /// empty, CheckConnectionToDecoder never starts a connection.
        /// </summary>
        private readonly string decoderConnectionString;
        private readonly int maxChannelCount;
        /// <summary>
        /// Used as the index into the decoder's VideoOutputs and checked against their count before
        /// use.
        /// </summary>
        private readonly int videoMonitorNumber;
        /// <summary>
        /// Set to true only after the decoder handler has finished building the output manager and
        /// layouts. IsDecoderConnected also requires vsdkOutputMgr to be non-null.
        /// </summary>
        private bool decoderConnected;
        #endregion

        #region Members
        /// <summary>
        /// Part of the configuration file name written by WriteConfigToFile.
        /// </summary>
        private int InstanceNumber { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Only creates objects and wires events. No connection is attempted until
        /// CheckConnectionToDecoder is called.
        /// </summary>
        internal MonitorWallController(MonitorWallUi frontEnd, string connectionString,
                                       int maxChannelCount, int videoMonitorNumber,
                                       bool showThumbnails, int instanceNumber)
        {
            deviceProxyMgr = new DeviceProxyManager(frontEnd);
            this.frontEnd = frontEnd;
            decoderConnectionString = connectionString;
            this.maxChannelCount = maxChannelCount;
            this.videoMonitorNumber = videoMonitorNumber;
            decoderConnected = false;
            InstanceNumber = instanceNumber;

            // hook up Proxy Device connection state events of device manager
            deviceProxyMgr.ConnectionStateChangedDecoder +=
                ConnectionStateChangedDecoder;
            deviceProxyMgr.ConnectionStateChangedCamera +=
                ConnectionStateChangedCamera;
            deviceProxyMgr.ConnectionStateChangedEncoder +=
                ConnectionStateChangedEncoder;

            // initialize action manager 
            cameoActionMgr = new CameoActionManager(this);

            // initialize list of channels to update
            channelsToUpdate = new ChannelsToUpdate(1);

            // The thumbnail machinery and its four event hookups exist only in this case, so
            // Dispose has to check imageMgr for null.
            if (showThumbnails)
            {
                // initialize Image Manager for thumbnail images
                imageMgr = new ImageManager();
                // The image manager asks the device proxy manager for device connections directly,
                // without going through this controller.
                imageMgr.EstablishDeviceConnection +=
                    deviceProxyMgr.EstablishDeviceConnection;
                imageMgr.StartGetImage += StartGetImage;
                imageMgr.GetImage += GetImage;
                imageMgr.FinishGetImage += FinishGetImage;
            }
        }
        #endregion

        #region Dispose pattern
        private bool IsDisposed { get; set; }
        /// <summary>
        /// Set at the very start of Dispose, before any cleanup runs.
        /// </summary>
        private bool disposeInitiated;

        /// <summary>
        /// Returns true from the moment Dispose starts, so callbacks that arrive during teardown
        /// return before touching managers that are being disposed.
        /// </summary>
        private bool IsDisposedOrInitiated()
        {
            return disposeInitiated || IsDisposed;
        }

        /// <summary>
        /// Both background managers are asked to stop before either is disposed. The thumbnail
        /// stream is then released, followed by the output manager and finally the device proxy
        /// manager, whose handler the image manager had subscribed to. A second call skips the body
        /// because IsDisposed is already true.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Raised first so that event handlers running at the same time see the teardown
                // and return early.
                disposeInitiated = true;
                if (!IsDisposed)
                {
                    // cleanup image manager
                    if (imageMgr != null)
                    {
                        imageMgr.RequestStop();
                    }

                    // stop actions
                    cameoActionMgr.RequestStop();

                    // cleanup image manager
                    if (imageMgr != null)
                    {
                        imageMgr.Dispose();

                        imageMgr.EstablishDeviceConnection -=
                            deviceProxyMgr.EstablishDeviceConnection;
                        imageMgr.StartGetImage -= StartGetImage;
                        imageMgr.GetImage -= GetImage;
                        imageMgr.FinishGetImage -= FinishGetImage;

                        imageMgr = null;
                    }

                    cameoActionMgr.Dispose();
                    cameoActionMgr = null;

                    // Releases the thumbnail stream while the device proxy manager it came from
                    // still exists.
                    ReleaseMediaStream();

                    // clean-up video output manager
                    if (vsdkOutputMgr != null)
                    {
                        // Unhooks every handler before disposing, so the disposed manager cannot
                        // call back into this controller.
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

                    // Disposed last because its EstablishDeviceConnection handler was subscribed
                    // by the image manager, which has already been unhooked above.
                    deviceProxyMgr.Dispose();
                    deviceProxyMgr = null;
                }
            }
            finally
            {
                // Runs in finally so that a failing cleanup step still marks the object disposed
                // and a later call does not repeat a partial teardown.
                IsDisposed = true;
            }
        }
        #endregion

        // cleanup resources
        private void ReleaseMediaStream()
        {
            // Setting the field to null afterwards makes repeated calls harmless and tells
            // GetImage and FinishGetImage that no stream is attached.
            if (mediaStreamWrapper != null)
            {
                mediaStreamWrapper.Dispose();
                mediaStreamWrapper = null;
            }
        }

        // returns decoder ip address and port no from given connectionString
        private string GetDecoderIpAddressAndPortNo()
        {
            // Re-parses the stored connection string on every call, so the result always reflects
            // decoderConnectionString.
            var connectionInfo = new ConnectionInfo(decoderConnectionString);
            return connectionInfo.IpAddressAndPortNo;
        }

        // add layout to layouts list in combo box
        private void AddLayoutToCb(
            VsdkDisplayLayoutWrapper vsdkDisplayLayoutWrapper)
        {
            // Only called from the decoder handler after vsdkOutputMgr has been created, so the
            // channel count read below is available.
            if (IsDisposedOrInitiated() || vsdkDisplayLayoutWrapper == null 
                || vsdkDisplayLayoutWrapper.DisplayLayout == null)
            {
                return;
            }

            // The layout is checked against the number of channels in the mapping list, and only
            // layouts that report SupportedLayout reach the combo box.
            var layout = new Layout(
                vsdkDisplayLayoutWrapper.DisplayLayout.Description,
                (uint)vsdkDisplayLayoutWrapper.DisplayLayout.LayoutID,
                (uint)vsdkOutputMgr.CameoMappingList.NumberOfChannels);
            if (layout.SupportedLayout)
            {
                Logger.InfoFormat("Layout: Description:'{0}' CameoCount:'{1}' LayoutID:'0x{2:X}' NumThumbs:'{3}' ADDED",
                    layout.LayoutName, layout.NumberOfCameos,
                    layout.LayoutIndex, layout.NumThumbsDefined);
                frontEnd.AddLayoutToCb(layout);
            }
        }

        // select specified layout in front end
        internal void SelectLayout(Layout layout)
        {
            if (IsDecoderConnected() && layout != null)
            {
                // tell the video output about the desired layout
                vsdkOutputMgr.SetDisplayConfiguration((int) layout.LayoutIndex);

                // enable disconnnect all if multiple cameo layout selected
                for (var channelIndex = (int) layout.NumberOfCameos;
                    channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels;
                    channelIndex++)
                {
                    // Channels at or beyond the new layout's cameo count are disconnected. For
                    // example, a 4-cameo layout on a 16-channel list disconnects indexes 4 to 15.
                    DisconnectChannel(channelIndex);
                }
            }
        }

        // add camera configuration to cameoMappingList if not already added
        public void AddCameraConfigurationIfNew(CameraInfo.CameoInfo camera)
        {
            // Silently ignored before the decoder output exists, because there is no mapping list
            // to add to yet.
            if (IsDisposedOrInitiated() || vsdkOutputMgr == null)
            {
                return;
            }

            vsdkOutputMgr.CameoMappingList.AddCameraConfigurationIfNew(camera);
        }

        // disconnect channel at specified index
        internal bool DisconnectChannel(int channelIndex)
        {
            // Hands the request to the action manager instead of the output manager. It returns
            // true whenever the decoder is connected, whatever the action manager then does with
            // it.
            if (IsDecoderConnected())
            {
                cameoActionMgr.HandleActionDisconnect(channelIndex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs the actual disconnect on the output manager. It first moves to the UI thread
        /// and checks the index range.
        /// </summary>
        public void DoDisconnectChannel(int channelIndex)
        {
            if (IsDisposedOrInitiated() || vsdkOutputMgr == null
                || frontEnd == null)
            {
                return;
            }

            if (frontEnd.InvokeRequired)
            {
                // Re-enters this method on the UI thread, where every guard is evaluated again.
                frontEnd.Invoke(
                    (MethodInvoker)(() => DoDisconnectChannel(channelIndex)));
            }
            else if (ChannelIsIndexInRange(channelIndex))
            {
                // A false result is reported to the action manager at once, so it is not left
                // waiting. A true result only marks the channel for redrawing.
                if (!vsdkOutputMgr.Disconnect(channelIndex))
                {
                    // in case we don't get a VSDK DisconnectionSuceeded callback, tell it to CameoActionManager
                    cameoActionMgr.OnActionDone(channelIndex, true);
                }
                else
                {
                    channelsToUpdate.Set(channelIndex);
                }
            }
        }

        // set state of given cameo to 'DisconnectedOnFailure'
        public void SetStateToFailure(int channelIndex)
        {
            // Does nothing for an out-of-range index or when no output manager exists.
            if (IsDisposedOrInitiated() || vsdkOutputMgr == null
                || !ChannelIsIndexInRange(channelIndex))
            {
                return;
            }

            vsdkOutputMgr.CameoMappingList
                .SetStateDisconnectedOnFailure(channelIndex);
        }

        // set state of given cameo to 'Disconnecting' or 'Disconnected' depending of its current state
        public void SetStateToDisconnected(int channelIndex)
        {
            // Has the same guards as SetStateToFailure. The state chosen depends on the channel's
            // current state inside the mapping list.
            if (IsDisposedOrInitiated() || vsdkOutputMgr == null
                || !ChannelIsIndexInRange(channelIndex))
            {
                return;
            }

            vsdkOutputMgr.CameoMappingList.
                SetStateDisconnectingOrDisconnectDependingOnState(channelIndex);
        }

        // disconnect all channels
        internal bool DisconnectAllChannels()
        {
            // Because DisconnectChannel gives the same answer for every index, the result is true
            // exactly when the decoder is connected and at least one channel exists. With zero
            // channels it stays false.
            var anyChannelDisconnected = false;
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null)
            {
                for (var channelIndex = 0;
                    channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels;
                    channelIndex++)
                {
                    anyChannelDisconnected |= DisconnectChannel(channelIndex);
                }
            }

            return anyChannelDisconnected;
        }

        // update channel status from monitor wall(currently connected streams)
        private void UpdateChannelStatusFromMonitorWall()
        {
            // Refreshes the mapping list from the streams the decoder currently reports as
            // connected.
            if (!IsDisposedOrInitiated() && vsdkOutputMgr != null)
            {
                vsdkOutputMgr.UpdateStatus();
            }
        }

        // check and establish connection to decoder
        public void CheckConnectionToDecoder()
        {
            // Proceeds only if disposal has not started, no output manager exists yet and a
            // connection string is set.
            if (IsDisposedOrInitiated() || vsdkOutputMgr != null
                || string.IsNullOrEmpty(decoderConnectionString))
            {
                return;
            }

            Logger.Debug("SEQUENCE: CheckConnectionToDecoder started");


            // This address is also the only entry kept by the proxy cleanup below.
            var decoderIpAddressAndPortNo = GetDecoderIpAddressAndPortNo();

            // remove proxy devices of old deocoder
            var ipAddressesAndPortNoInUse = new List<string> {decoderIpAddressAndPortNo};
            // Passing just the decoder address removes every other device proxy, including
            // encoders and a previously configured decoder.
            deviceProxyMgr.RemoveUnusedDeviceProxies(ipAddressesAndPortNoInUse);

            frontEnd.UpdateConnectionStatusString(
                string.Format(Res.ConnectionStringConnectingTo, decoderIpAddressAndPortNo,
                    videoMonitorNumber));
            Logger.InfoFormat("Connecting to '{0}' - monitor {1}",
                decoderIpAddressAndPortNo, videoMonitorNumber);

            // try to establish connection to decoder
            if (!deviceProxyMgr.ConnectDecoderAsync(decoderConnectionString))
            {
                // A false return means the attempt could not be started. Otherwise the outcome
                // arrives later through ConnectionStateChangedDecoder.
                Logger.InfoFormat("Device not connected");
                frontEnd.UpdateConnectionStatusString(
                    Res.ConnectionStringNotConnected);
            }
            Logger.Debug("SEQUENCE: CheckConnectionToDecoder finished"); 
        }

        // check and establish connection to encoders
        public void CheckConnectionToEncoders()
        {
            // Needs the mapping list, which exists only after the decoder is connected.
            if (!IsDecoderConnected() || deviceProxyMgr == null)
            {
                return;
            }

            Logger.Debug("SEQUENCE: CheckConnectionToEncoders started");

            // The list returned here is then extended with the decoder's address, so the decoder
            // proxy survives the cleanup.
            var ipAddressesAndPortNoInUse = // get ip address and port no of all used encoders..
                vsdkOutputMgr.CameoMappingList.GetConnectedEncodersIpAddressesAndPortNo();

            // ..and append decoder ip address and port no
            ipAddressesAndPortNoInUse.Add(GetDecoderIpAddressAndPortNo());

            // delete all currently unused device proxies except decoder
            var ipAddressesAndPortNoToConnect = deviceProxyMgr.RemoveUnusedDeviceProxies(ipAddressesAndPortNoInUse);
            // The cleanup returns the addresses that still need a proxy. A null result means there
            // is nothing to connect.
            if (ipAddressesAndPortNoToConnect != null)
            {
                // connect newly added device proxies
                foreach (var ipAddressAndPortNo in ipAddressesAndPortNoToConnect)
                {
                    // find all consumers ..
                    var consumersList = new List<CameraInfo.CameoConnection>();
                    // Every channel that uses this encoder address is connected again through its
                    // own request.
                    vsdkOutputMgr.CameoMappingList
                        .FindAllCameosByIpAddressAndPortNo(
                        ipAddressAndPortNo, ref consumersList);

                    // .. and create new VsdkProxyDevice
                    foreach (var cameoConnection in consumersList)
                    {
                        Logger.InfoFormat(
                            "CheckConnectionToEncoders: Create new DeviceProxy for IPAddress {0} channelIndex:{1}#",
                            ipAddressAndPortNo, cameoConnection.ChannelIndex);

                        // ChannelIndex is assigned after CopyFrom, so the request targets the
                        // channel the cameo was found on.
                        var camera = new CameraInfo.CameraToConnect();
                        camera.CopyFrom(cameoConnection);
                        camera.ChannelIndex = cameoConnection.ChannelIndex;
                        // DoConnectCamera checks the index range and the connecting state again
                        // before asking the proxy manager to connect.
                        DoConnectCamera(camera);
                    }
                }    
            }
            Logger.Debug("SEQUENCE: CheckConnectionToEncoders finished");
        }

        // invoked when decoder connection state has been changed
        private void ConnectionStateChangedDecoder(
            VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper)
        {
            // Subscribed to both the device proxy manager and the output manager. Nothing happens
            // once the front end is being disposed.
            if (frontEnd == null || frontEnd.IsDisposedOrInitiated())
            {
                return;
            }

            // Device events can arrive on other threads. This re-runs the handler on the UI thread
            // and returns, so the body below only runs there.
            if (frontEnd.InvokeRequired)
            {
                frontEnd.Invoke(
                    (MethodInvoker)
                    (() => ConnectionStateChangedDecoder(vsdkDeviceProxyWrapper)));
                return;
            }

            // This local shadows the field and only selects the path below. The field itself is
            // written through this.decoderConnected.
            var decoderConnected = false;
            var isValidMonitorNo = true;
            // The connected path is taken only for a live, non-null proxy whose state
            // DeviceProxyManager counts as connected.
            if (!IsDisposedOrInitiated() &&
                vsdkDeviceProxyWrapper != null && vsdkDeviceProxyWrapper.DeviceProxy != null
                && DeviceProxyManager.IsDeviceConnected(
                vsdkDeviceProxyWrapper.DeviceProxy.ConnectionState))
            {
                // connection to decoder has been established, update GUI
                decoderConnected = true;
                // Valid numbers run from the configured minimum up to and including the output
                // count. With 4 outputs, 5 is rejected.
                isValidMonitorNo = videoMonitorNumber >= MonitorWallConstants.VideoMonitorNumberMinValue
                    && !(videoMonitorNumber >
                         vsdkDeviceProxyWrapper.DeviceProxy.VideoOutputs.Count);

                if (isValidMonitorNo)
                {
                    var decoderIpAddressNo = GetDecoderIpAddressAndPortNo();
                    frontEnd.UpdateConnectionStatusString(
                        string.Format(Res.ConnectionStringConnected, decoderIpAddressNo,
                            videoMonitorNumber)); 
                    Logger.InfoFormat("Connected with decoder '{0}' - monitor {1} (device state:'{2}')",
                        decoderIpAddressNo,
                        videoMonitorNumber,
                        vsdkDeviceProxyWrapper.DeviceProxy.ConnectionState.ToString());
                    
                    // initialize Video Output Manager
                    var vsdkVideoOutputWrapper = new VsdkVideoOutputWrapper
                    {
                        VideoOutput = vsdkDeviceProxyWrapper.DeviceProxy.VideoOutputs[videoMonitorNumber]
                    };

                    // Later events reuse the existing manager, so its events are subscribed only
                    // once.
                    if (vsdkOutputMgr == null)
                    {
                        vsdkOutputMgr = new VideoOutputManager(vsdkDeviceProxyWrapper,
                            vsdkVideoOutputWrapper, maxChannelCount);
                        vsdkOutputMgr.ConnectionStateChangedDecoder +=
                            ConnectionStateChangedDecoder;

                        vsdkOutputMgr.SelectedLayoutChanged +=
                            frontEnd.OnSelectedLayoutChanged;

                        vsdkOutputMgr.ConnectionChangedInfo +=
                            OnConnectionChangedInfo;
                    }

                    // The current layout is read before the combo box is refilled, so the front
                    // end can select it again at the end.
                    var selectedLayout = vsdkOutputMgr.GetCurrentLayoutId();

                    // update channel statuses
                    UpdateChannelStatusFromMonitorWall();
                    Logger.InfoFormat("Connect to wall with {0} channels",
                        vsdkOutputMgr.CameoMappingList.NumberOfChannels);

                    // notify cameo action manager
                    cameoActionMgr.Init(vsdkOutputMgr.CameoMappingList.NumberOfChannels);

                    // clear layouts list combo box before refilling it
                    frontEnd.ClearLayoutCb();

                    // Each layout passes through AddLayoutToCb, which drops unsupported ones. A
                    // null list leaves the combo box empty.
                    var layouts = vsdkOutputMgr.GetDecoderLayouts();
                    if (layouts != null)
                    {
                        foreach (var vsdkDisplayLayout in layouts)
                        {
                            AddLayoutToCb(vsdkDisplayLayout);
                        }
                    }

                    // Resizes the pending-update list to the real channel count.
                    channelsToUpdate.Init(vsdkOutputMgr.CameoMappingList.NumberOfChannels);

                    // The field is set before HandleConnectionStateChange, so the front end sees a
                    // connected controller when it queries back.
                    this.decoderConnected = true;
                    // At this point the output manager, layouts and channel list are all ready for
                    // the front end to use.
                    frontEnd.HandleConnectionStateChange();

                    // set to current layout and update channel status
                    frontEnd.OnSelectedLayoutChanged(selectedLayout);
                }
            }

            // Covers both a lost or failed decoder connection and a connected decoder whose
            // monitor number is out of range.
            if (!decoderConnected || !isValidMonitorNo)
            {
                // destroy VSDK output manager
                if (!isValidMonitorNo)
                {
                    // An invalid monitor number takes priority in the status text, because
                    // decoderConnected is true on that path.
                    Logger.InfoFormat("Invalid MonitorNo {0}", videoMonitorNumber);
                    frontEnd.UpdateConnectionStatusString(
                        Res.InvalidMonitorNumber);
                }
                else
                {
                    Logger.InfoFormat("Device not connected");
                    frontEnd.UpdateConnectionStatusString(
                        Res.ConnectionStringNotConnected);
                }

                // Clearing happens on both failure paths, so layouts from an earlier connection
                // are removed.
                frontEnd.ClearLayoutCb();

                // Cleared before the front end is notified, so every IsDecoderConnected-based
                // query fails from here on.
                this.decoderConnected = false;
                frontEnd.HandleConnectionStateChange();

                frontEnd.UpdateCameos(new List<int>{-1}); // trigger disable all cameos

                // The channel count is read before Dispose because the mapping list belongs to the
                // output manager. The action manager is cleaned up with that count afterwards.
                if (vsdkOutputMgr != null)
                {
                    var numberOfChannels = vsdkOutputMgr.CameoMappingList.NumberOfChannels;
                    vsdkOutputMgr.Dispose();
                    vsdkOutputMgr = null;

                    cameoActionMgr.Cleanup(numberOfChannels);
                }
            }
        }

        // invoked when encoder connection state has been changed
        private void ConnectionStateChangedEncoder(
            VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper)
        {

            // This handler does no thread marshaling itself. ConnectionStateChangedCamera does
            // that for each cameo.
            if (vsdkDeviceProxyWrapper == null || vsdkDeviceProxyWrapper.DeviceProxy == null ||
                vsdkOutputMgr == null)
            {
                return;
            }
            try
            {
                // The proxy's address is used to find every channel that uses this encoder.
                string ipAddressAndPortNo = vsdkDeviceProxyWrapper.IpAddressString;
                Logger.InfoFormat("VSDK event: DeviceProxy.ConnectionStateChanged for encoder with address '{0}' (device state:'{1}')",
                    ipAddressAndPortNo, vsdkDeviceProxyWrapper.DeviceProxy.ConnectionState.ToString());

                // try to connect to assigned cameos with given ip address
                if (!string.IsNullOrEmpty(ipAddressAndPortNo))
                {
                    var cameoConnections = new List<CameraInfo.CameoConnection>();
                    vsdkOutputMgr.CameoMappingList.FindAllCameosByIpAddressAndPortNo(ipAddressAndPortNo,
                        ref cameoConnections);

                    foreach (var cameo in cameoConnections)
                    {
                        var camera = new CameraInfo.CameraToConnect();
                        camera.CopyFrom(cameo);
                        camera.ChannelIndex = cameo.ChannelIndex;
                        // Passes true for alreadyConnected, so on failure the camera handler skips
                        // the output manager's Disconnect call.
                        ConnectionStateChangedCamera(vsdkDeviceProxyWrapper, camera, true);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so one failing encoder event does not reach
                // the event source.
                Logger.InfoFormat("Failed to ConnectionStateChangedEncoder {0}", e);
            }
        }

        // invoked when camera connection state has been changed
        private void ConnectionStateChangedCamera(
            VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper, CameraInfo.CameraToConnect cameo, bool alreadyConnected)
        {
            // Returns early when there is no cameo to handle or the front end is being disposed.
            if (frontEnd == null || frontEnd.IsDisposedOrInitiated() || cameo == null)
            {
                return;
            }

            // Initialized before the try block so the catch block can log them even when the
            // failure happens before they are assigned.
            int channelIndex = -1;
            string cameoShortInfo = String.Empty;
            try
            {
                // Invoke sits inside the try block, so exceptions raised during the marshaled call
                // come back here and are logged.
                if (frontEnd.InvokeRequired)
                {
                    frontEnd.Invoke(
                        (MethodInvoker)
                        (() => ConnectionStateChangedCamera(vsdkDeviceProxyWrapper, cameo, alreadyConnected)));
                    return;
                }

                bool cameraConnected = false;
                channelIndex = cameo.ChannelIndex;
                cameoShortInfo = cameo.GetIpAddressAndInputNumberAsString(false);
                // A channel outside the range is treated as a failure but only logged, because the
                // error handling below is skipped.
                if (IsDecoderConnected() && ChannelIsIndexInRange(channelIndex))
                {
                    // Needs a connected proxy that exposes at least one video input.
                    if (vsdkDeviceProxyWrapper != null && vsdkDeviceProxyWrapper.DeviceProxy != null
                        && DeviceProxyManager.IsDeviceConnected(
                            vsdkDeviceProxyWrapper.DeviceProxy.ConnectionState) &&
                        vsdkDeviceProxyWrapper.DeviceProxy.VideoInputs.Count > 0)
                    {
                        // connection to encoder has been established
                        // start consuming the stream
                        var inputNumber = cameo.InputNumber;
                        // The input number is compared against the input count before indexing.
                        // With 2 inputs, input numbers up to 2 pass.
                        if (vsdkDeviceProxyWrapper.DeviceProxy.VideoInputs.Count >= (long)inputNumber)
                        {
                            var videoInput = vsdkDeviceProxyWrapper.DeviceProxy.VideoInputs[inputNumber];
                            var mediaStreamWrap = new VsdkDataStreamWrapper
                                                      {
                                                          MediaStream = videoInput.Stream
                                                      };

                            // Streams that throw NotImplementedException when an encoder number is
                            // set keep their default stream.
                            try
                            {
                                // set stream number for multi-stream cameras
                                if (cameo.StreamNumber > 0)
                                {
                                    mediaStreamWrap.MediaStream.Encoder = (int)cameo.StreamNumber;
                                }
                            }
                            catch (NotImplementedException)
                            {
                            }

                            // The cameo data is copied first. SetStateConnecting then decides
                            // whether this channel actually gets the stream.
                            CopyCameo(channelIndex, cameo);
                            if (SetStateConnecting(channelIndex, cameo))
                            {
                                // connect to monitor wall slot
                                vsdkOutputMgr.ConnectTo(mediaStreamWrap, 
                                                        Ixdalin.VideoSDK.Live.AudioChannelFlags.None,
                                                        channelIndex, cameo.GetInfoString());
                                // The info string is only built when debug logging is on.
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("Camera connected with parameters: channelIndex:{0}#  {1}",
                                        channelIndex, vsdkOutputMgr.CameoMappingList.GetInfoString(channelIndex));
                                }
                            }
                            else
                            {
                                // When the state change is refused, the stream is not connected,
                                // yet cameraConnected still becomes true below, so no error
                                // handling runs.
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("Camera already connected: channelIndex:{0}#  {1}",
                                        channelIndex, vsdkOutputMgr.CameoMappingList.GetInfoString(channelIndex));
                                }
                            }

                            // Only this temporary wrapper is disposed right after ConnectTo. The
                            // channel's connection is held by the output manager.
                            mediaStreamWrap.Dispose();
                            mediaStreamWrap = null;
                            cameraConnected = true;
                        }
                    }
                    
                    // Reached with the decoder connected but no usable stream. The channel is
                    // marked as failed and scheduled for redrawing.
                    if (!cameraConnected)
                    {
                        // Error handling: disconnect current stream
                        cameoActionMgr.OnActionDone(channelIndex, true);
                        // Calls from ConnectionStateChangedEncoder pass true here, so the output
                        // manager is not asked to disconnect in that case.
                        if (!alreadyConnected)
                        {
                            vsdkOutputMgr.Disconnect(channelIndex);
                        }
                        vsdkOutputMgr.CameoMappingList.SetStateDisconnectedOnFailure(channelIndex);
                        channelsToUpdate.Set(channelIndex);
                    }
                }

                // Logs every failed case, including those where the decoder is not connected or
                // the index is out of range.
                if (!cameraConnected)
                {
                    if (vsdkDeviceProxyWrapper != null && vsdkDeviceProxyWrapper.DeviceProxy != null)
                    {
                        Logger.InfoFormat("Could not connect to device (device state:'{0}'; camera: '{1}')",
                            vsdkDeviceProxyWrapper.DeviceProxy.ConnectionState.ToString(), cameo.GetInfoString());
                    }
                    else
                    {
                        Logger.InfoFormat("Could not connect to device (not connected (VsdkDeviceProxyWrapper != null); camera: '{0}')",
                            cameo.GetInfoString());
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failing camera event does not reach
                // the event source.
                Logger.InfoFormat("Failed to handle camera connected event for channelIndex:{0}# camera:{1}  {2}",
                    channelIndex, cameoShortInfo, e);
            }
        }

        /// <summary>
        /// Handles the output manager's connection change. It reports the finished action and, when
        /// an encoder address is given, tells the proxy manager that the encoder is still needed.
        /// </summary>
        private void OnConnectionChangedInfo(int channelIndex, bool channelChanged, string ipAddressWhenConnectionEstablished)
        {
            if (! IsDisposedOrInitiated())
            {
                cameoActionMgr.OnActionDone(channelIndex, channelChanged);
            }

            if (IsDecoderConnected() && deviceProxyMgr != null
                && ! string.IsNullOrEmpty(ipAddressWhenConnectionEstablished))
            {
                // Skipped when there is no address or no decoder connection.
                deviceProxyMgr.EncoderIsNeeded(ipAddressWhenConnectionEstablished);
            }
        }

        // update displayed cameos
        public void DoUpdateCameos(List<int> channelIdsToUpdate)
        {
            // Runs only before disposal. Channel lists reach the front end only while the decoder
            // is connected.
            if (!IsDisposedOrInitiated())
            {
                List<string> cameosToLoad = null; // only relevant when active thumbnails are used
                if (IsDecoderConnected())
                {
                    if (imageMgr != null)
                    {
                        // Channels whose camera produced a new thumbnail are appended to the
                        // caller's list through ref.
                        var newIpAddressAndPortNoWithInputNumberList =
                            imageMgr.GetAndClearListNewImageInfo();
                        vsdkOutputMgr.CameoMappingList.FindConnectedCamerasByHashKey(
                            newIpAddressAndPortNoWithInputNumberList,
                            ref channelIdsToUpdate);
                        cameosToLoad =
                            vsdkOutputMgr.CameoMappingList.GetConnectedCameraHashKeys();
                        // The image manager is given the hash keys of currently connected cameras
                        // to check its images against.
                        imageMgr.VerifyCameraImages(cameosToLoad);
                    }

                    // The caller's indexes are merged with the pending ones. GetCopyAndClear
                    // empties the pending list, so each index is delivered once.
                    channelsToUpdate.Set(channelIdsToUpdate);
                    var channelsList = channelsToUpdate.GetCopyAndClear();
                    frontEnd.UpdateCameos(channelsList);
                }

                // Also runs without a decoder connection. In that case cameosToLoad is still null
                // when passed on.
                if (imageMgr != null && !IsDisposedOrInitiated())
                {
                    imageMgr.VerifyAndDeleteTimedOutCameraImageObjects(cameosToLoad);
                }
            }
        }

        // start to get an image
        private delegate bool StartGetImageDelegate(string ipAddressAndPortNo,
                                                    uint inputNumber);
        /// <summary>
        /// Created lazily on the first cross-thread call and reused after that.
        /// </summary>
        StartGetImageDelegate delegateStartGetImage;

        /// <summary>
        /// Attaches a stream from the proxy manager to the front end so a snapshot can be taken. It
        /// returns false when no stream is available or the front end is being disposed.
        /// </summary>
        private bool StartGetImage(string ipAddressAndPortNo, uint inputNumber)
        {
            bool imageGotten = false;
            if (frontEnd == null || frontEnd.IsDisposedOrInitiated())
            {
                return false;
            }

            if (frontEnd.InvokeRequired)
            {
                if(delegateStartGetImage == null)
                {
                    delegateStartGetImage = new StartGetImageDelegate(StartGetImage);
                }
                // Control.Invoke returns an object, so the boolean result from the UI thread is
                // unboxed here.
                return (bool)frontEnd.Invoke(delegateStartGetImage, 
                    new object[] { ipAddressAndPortNo, inputNumber }); 
            }
            else
            {
                // prepare for getting new image
                FinishGetImage();
                // The previous stream was released just before by FinishGetImage, so this replaces
                // it without leaving the old one attached.
                mediaStreamWrapper = deviceProxyMgr.GetMediaStreamWrapper(ipAddressAndPortNo, inputNumber);
                if (mediaStreamWrapper != null)
                {
                    // A stream is shown only when the proxy manager returned one, which is also
                    // when true is returned.
                    frontEnd.SetVideoStream(mediaStreamWrapper);
                    imageGotten = true;
                }
                return imageGotten;
            }
        }

        /// <summary>
        /// Yields null unless StartGetImage has attached a stream. It calls the front end without
        /// marshaling.
        /// </summary>
        private void GetImage(out Image image)
        {
            image = null;
            if (mediaStreamWrapper != null)
            {
                image = frontEnd.GetSnapshot();
            }
        }

        /// <summary>
        /// Detaches the stream from the front end before releasing it. Does nothing when no stream
        /// is held.
        /// </summary>
        private void FinishGetImage()
        {
            if (frontEnd == null || frontEnd.IsDisposedOrInitiated())
            {
                return;
            }

            if (frontEnd.InvokeRequired)
            {
                // Re-runs on the UI thread and returns, so the release below only happens there.
                frontEnd.Invoke((MethodInvoker)(FinishGetImage));
                return;
            }
            else
            {
                if (mediaStreamWrapper != null)
                {
                    // finish getting image
                    frontEnd.SetVideoStream(null);
                    ReleaseMediaStream();
                }
            }
        }

        // get tooltip for specified slot
        internal string GetTooltipString(int channelIndex)
        {
            // Gives an empty string while the decoder is not connected.
            if (IsDecoderConnected())
            {
                return vsdkOutputMgr.CameoMappingList.GetTooltipString(channelIndex);
            }
            return string.Empty;
        }

        // get display text (camerName and/or monitor wall number) for specified slot
        internal string GetDisplayString(int channelIndex)
        {
            if (IsDecoderConnected())
            {
                return vsdkOutputMgr.CameoMappingList.GetDisplayString(channelIndex);
            }
            return string.Empty;
        }

        // get logical number for specified slot
        internal string GetLogicalNumber(int channelIndex)
        {
            if (IsDecoderConnected())
            {
                return vsdkOutputMgr.CameoMappingList.GetLogicalNumber(channelIndex);
            }
            return string.Empty;
        }

        // get the connection state
        internal CameraInfo.CameoConnection.ConnectionState GetState(int channelIndex)
        {
            if (IsDecoderConnected())
            {
                return vsdkOutputMgr.CameoMappingList.GetState(channelIndex);
            }

            // A disconnected controller reports every channel as failed.
            return CameraInfo.CameoConnection.ConnectionState.DisconnectedOnFailure;
        }

        // copy cameo info and add to cameo mapping list
        private void CopyCameo(int channelIndex, CameraInfo.CameraToConnect cameo)
        {
            // Ignored while the decoder is not connected.
            if (IsDecoderConnected())
            {
                vsdkOutputMgr.CameoMappingList.CopyCameo(channelIndex, cameo);
            }
        }

        // connect to given encoder and register / update connection state
        private bool SetStateConnecting(int channelIndex, CameraInfo.CameraToConnect cameo)
        {
            bool connectionSucceeded = false;
            if (IsDecoderConnected())
            {
                // The mapping list decides whether the channel may move to connecting. Only an
                // accepted change schedules a redraw.
                connectionSucceeded = vsdkOutputMgr.CameoMappingList.SetStateConnecting(channelIndex, cameo);
                if (connectionSucceeded)
                {
                    channelsToUpdate.Set(channelIndex);
                }
            }
            return connectionSucceeded;
        }

        // set cameo sequence state
        public void SetSequence(int channelIndex, bool isSequence)
        {
            // Ignored while the decoder is not connected.
            if (IsDecoderConnected())
            {
                vsdkOutputMgr.CameoMappingList.SetSequence(channelIndex, isSequence);
            }
        }

        // return true if cameo is in sequence
        public bool IsSequence(int channelIndex)
        {
            // Reports false for every channel while the decoder is not connected.
            return IsDecoderConnected() ? vsdkOutputMgr.CameoMappingList.IsSequence(channelIndex) : false;
        }

        // get camera count
        internal uint ChannelCount()
        {
            if (IsDecoderConnected())
            {
                // Reports zero channels while the decoder is not connected.
                return (uint) vsdkOutputMgr.CameoMappingList.NumberOfChannels;
            }
            return 0;
        }

        // get snapshot for requested channelIndex
        // the snapshot is taken from the actual cameo connection which may have changed since UpdateCameos 
        internal Image GetSnapshot(int channelIndex, CameraInfo.CameoConnection.ConnectionState state, out Image overlayImage, out Image waitSymbol)
        {
            // Both out values are set to null first, so they are defined on every return path.
            overlayImage = null;
            waitSymbol = null;
            if (!IsDecoderConnected())
            {
                Logger.InfoFormat("GetSnapshot: No connection to wall");
                return null;
            }

            // With thumbnails enabled, the image manager resolves the channel's camera key and
            // connection details. Otherwise a default image for the state is used.
            if (imageMgr != null)
            {
                string connectionString;
                string hashKey;
                string ipAddressAndPortNo;
                uint inputNumber;
                vsdkOutputMgr.CameoMappingList.GetCameoHashKeyAndConnectionInfo(channelIndex, 
                    out connectionString, out hashKey, out ipAddressAndPortNo, out inputNumber);
                return imageMgr.GetSnapshot(
                    connectionString, hashKey, ipAddressAndPortNo, inputNumber,
                    state, out overlayImage, out waitSymbol);
            }

            return ImageManager.GetDefaultSnapshot(state, out overlayImage, out waitSymbol);
        }

        // execute an action (step within a sequence)
        internal bool HandleDragAndDrop(int channelIndex, int numberOfVisibleCameos, string dragDropDataString)
        {
            // Drops the drop and reports false while no decoder is connected.
            if (!IsDecoderConnected())
            {
                Logger.InfoFormat("HandleDragAndDrop: No connection to wall");
                return false;
            }

            // The drop data is executed as a sequence step by the action manager.
            return cameoActionMgr.HandleActionSequenceStep(channelIndex, numberOfVisibleCameos, 
                                                           dragDropDataString);
        }

        /// <summary>
        /// Starts an asynchronous camera connection. The result later arrives through
        /// ConnectionStateChangedCamera.
        /// </summary>
        public void DoConnectCamera(CameraInfo.CameraToConnect cameo)
        {
            if (IsDisposedOrInitiated() || deviceProxyMgr == null ||
                vsdkOutputMgr == null || cameo == null)
            {
                return;
            }

            var channelIndex = cameo.ChannelIndex;
            // The && skips SetStateConnecting for an out-of-range index. The proxy manager is only
            // asked to connect when the mapping list accepts the connecting state.
            if (ChannelIsIndexInRange(channelIndex) && SetStateConnecting(channelIndex, cameo))
            {
                // update GUI and connect to encoder
                deviceProxyMgr.ConnectCameraAsync(cameo);
            }
        }


        // return true if channelIndex is in range
        internal bool ChannelIsIndexInRange(int channelIndex)
        {
            // Dereferences vsdkOutputMgr, so callers check it first. With 16 channels, indexes 0
            // to 15 are in range.
            return channelIndex > -1 &&
                   channelIndex < vsdkOutputMgr.CameoMappingList.NumberOfChannels;
        }

        //  return true if decoder is connected
        internal bool IsDecoderConnected()
        {
            // All three checks must hold. The field alone stays true only until Dispose starts or
            // the output manager is removed.
            return !IsDisposedOrInitiated()
                   && decoderConnected
                   && vsdkOutputMgr != null;
        }

        /// <summary>
        /// Ignored before the decoder output exists or once disposal has begun.
        /// </summary>
        internal void WriteConfigToFile()
        {
            if (IsDisposedOrInitiated() || cameoActionMgr == null || vsdkOutputMgr == null)
            {
                return;
            }

            // The file name combines the decoder address and the instance number. Instance 2 gives
            // "_" + address + "_2.cfg".
            var configFileString = string.Format("_{0}_{1}.cfg",
                GetDecoderIpAddressAndPortNo(),
                InstanceNumber);

            vsdkOutputMgr.CameoMappingList.WriteConfigToFile(configFileString);
        }
    } // class MonitorWallController
} // namespace Ixdalin.Vms.Client.MonitorWallControl.ViewModel
