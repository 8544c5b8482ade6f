/*
 * Drives one decoder's video output through the video SDK. It connects and disconnects numbered
 * output channels to media streams, switches the display layout to one of the layouts held in
 * decoderLayouts, and turns SDK callbacks into this class's own events. Channel connect and
 * disconnect events, and the polling UpdateStatus, all read the source address and camera number
 * from a channel's media session. They pass these to CameoMappingList, whose bool result decides
 * whether ConnectionChangedInfo is raised with a changed flag. Channel indexes are zero-based here
 * and are shifted by one before indexing the SDK's Channels collection. The layout list is guarded
 * by locking on itself, and UpdateStatus lets one thread run at a time while overlapping callers
 * return at once.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Threading;
using Ixdalin.VideoSDK;
using Ixdalin.VideoSDK.Device;
using Ixdalin.VideoSDK.Live;
using log4net;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.Vms.Client.MonitorWallControl.Model;

namespace Ixdalin.Vms.Client.MonitorWallControl.ViewModel
{
    /// <summary>
    /// Implements VSDK video output connection and manages the VSDK events
    /// </summary>
    internal sealed partial class VideoOutputManager : IDisposable
    {
        #region Logger

        // ReSharper disable once InconsistentNaming
        private static readonly ILog Logger = LogManager.GetLogger(typeof(VideoOutputManager));

        #endregion Logger

        #region Event

        /// <summary>
        /// Raised from the SDK connection-state callback with the decoder's proxy wrapper. It is
        /// raised only when the event source is that same proxy.
        /// </summary>
        internal delegate void DelegateConnectionStateChangedDecoder(VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper);
        internal event DelegateConnectionStateChangedDecoder ConnectionStateChangedDecoder;

        /// <summary>
        /// channelIndex is -1 when the event is raised from UpdateStatus, which names no single
        /// channel. The address is set only on connect and is null on disconnect and from
        /// UpdateStatus.
        /// </summary>
        internal delegate void DelegateDisplayedCameosChanged(int channelIndex, bool channelChanged, string ipAddressWhenConnectionEstablished);
        internal event DelegateDisplayedCameosChanged ConnectionChangedInfo;

        /// <summary>
        /// Carries the layout ID taken from the display configuration that the SDK reports as
        /// changed.
        /// </summary>
        internal delegate void DelegateSelectedLayoutChanged(int newLayoutId);
        internal event DelegateSelectedLayoutChanged SelectedLayoutChanged;

        #endregion Event

        /// <summary>
        /// OnConnectionStateChangedDecoder compares this by reference with the event source and
        /// dereferences it without a null check. It must therefore be set whenever that callback
        /// can run.
        /// </summary>
        private VsdkDeviceProxyWrapper vsdkDeviceProxyDecoderWrapper;
        private VsdkVideoOutputWrapper vsdkVideoOutputWrapper;

        private _IVideoOutputEvents2_Event videoOutputEvents2;

        /// <summary>
        /// Lists the layouts the decoder offers. Every access locks on this list, and because the
        /// field is readonly the lock object never changes.
        /// </summary>
        private readonly List<VsdkDisplayLayoutWrapper> decoderLayouts = new List<VsdkDisplayLayoutWrapper>();
        /// <summary>
        /// Its update and clear methods return a bool that this class treats as "channel changed".
        /// That bool decides what ConnectionChangedInfo reports.
        /// </summary>
        internal readonly CameoMappingList CameoMappingList;

        #region CleanDecoderLayouts

        /// <summary>
        /// Release the vsdk object and remove all layouts layouts from list
        /// </summary>
        private void CleanDecoderLayouts()
        {
            // Disposing and clearing happen under one lock, so no other method in this class can
            // see a disposed wrapper still in the list. Copies already returned by
            // GetDecoderLayouts still reference those wrappers.
            lock (decoderLayouts)
            {
                foreach (VsdkDisplayLayoutWrapper wrapper in decoderLayouts)
                    wrapper.Dispose();
                decoderLayouts.Clear();
            }
        }

        #endregion CleanDecoderLayouts

        #region Disposed

        private bool Disposed { get; set; }

        #endregion Disposed

        #region GetCurrentLayoutId

        /// <summary>
        /// Returns the layout ID of the output's current display configuration. It returns -1 when
        /// there is no output, when the SDK returns a null configuration, or when the call throws.
        /// Callers must treat -1 as unknown rather than as a layout.
        /// </summary>
        internal int GetCurrentLayoutId()
        {
            int layoutId = -1;
            try
            {
                // get the current configurationById from videoOutput
                if (vsdkVideoOutputWrapper != null && vsdkVideoOutputWrapper.VideoOutput != null)
                {
                    Logger.Info("VSDK: send 'GetDisplayConfiguration'");
                    DisplayConfiguration displayConfiguration = vsdkVideoOutputWrapper.VideoOutput.GetDisplayConfiguration();

                    if (displayConfiguration != null)
                    {
                        layoutId = displayConfiguration.Layout.LayoutID;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to get display configuration; {0}", ex);
            }

            return layoutId;
        }

        #endregion GetCurrentLayoutId

        #region OnConnectionStateChangedDecoder

        /// <summary>
        /// VSDK callback for device connect/disconnect events
        /// </summary>
        private void OnConnectionStateChangedDecoder(object eventSource, ConnectResultEnum state)
        {
            Logger.InfoFormat("VSDK event: DeviceProxy.ConnectionStateChanged (Decoder) state {0}", state);

            // Exceptions thrown by subscriber handlers are caught here as well. They are logged
            // and never propagate back into the SDK callback.
            try
            {
                if (ConnectionStateChangedDecoder != null)
                {
                    VsdkDeviceProxyWrapper vsdkDeviceProxyWrapper = null;
                    // The source is matched by reference against the stored decoder proxy, so
                    // events from any other proxy are not forwarded. A mismatch, or a source that
                    // is not a DeviceProxy, is logged as an error instead.
                    DeviceProxy deviceProxyEventSource = eventSource as DeviceProxy;
                    if (deviceProxyEventSource != null && vsdkDeviceProxyDecoderWrapper.DeviceProxy == deviceProxyEventSource)
                    {
                        vsdkDeviceProxyWrapper = vsdkDeviceProxyDecoderWrapper;
                    }

                    if (vsdkDeviceProxyWrapper != null)
                    {
                        ConnectionStateChangedDecoder(vsdkDeviceProxyWrapper);
                    }
                    else
                    {
                        Logger.ErrorFormat("OnConnectionStateChangedDecoder: logical failure; invalid DeviceProxy");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to handle device connection state event; {0}", ex);
            }
        }

        #endregion OnConnectionStateChangedDecoder

        #region SetDisplayConfiguration

        /// <summary>
        /// Reads the current configuration. Only when its layout ID differs from layoutId does it
        /// swap in the first listed layout with that ID and send the configuration back. Nothing is
        /// sent when that layout is already active or no listed layout matches: asking for ID 5
        /// with layouts 1 and 2 listed does nothing. Unlike GetCurrentLayoutId, SDK exceptions are
        /// not caught here and reach the caller.
        /// </summary>
        internal void SetDisplayConfiguration(int layoutId)
        {
            if (vsdkVideoOutputWrapper != null && vsdkVideoOutputWrapper.VideoOutput != null)
            {
                Logger.Info("VSDK: send 'GetDisplayConfiguration'");
                DisplayConfiguration displayConfiguration = vsdkVideoOutputWrapper.VideoOutput.GetDisplayConfiguration();

                if (displayConfiguration != null && displayConfiguration.Layout.LayoutID != layoutId)
                {
                    // The lock also covers the SDK send, so the chosen wrapper cannot be disposed
                    // by CleanDecoderLayouts during the call.
                    lock (decoderLayouts)
                    {
                        foreach (VsdkDisplayLayoutWrapper wrapper in decoderLayouts)
                        {
                            if (wrapper.DisplayLayout.LayoutID == layoutId)
                            {
                                displayConfiguration.Layout = wrapper.DisplayLayout;

                                Logger.InfoFormat("VSDK: send 'SetDisplayConfiguration'; description:'{0}'; cameo count:'{1}'", displayConfiguration.Layout.Description, displayConfiguration.Layout.CameoCount);
                                vsdkVideoOutputWrapper.VideoOutput.SetDisplayConfiguration(displayConfiguration);
                                break;
                            }
                        }
                    }
                }
            }
        }

        #endregion SetDisplayConfiguration

        #region GetDecoderLayouts

        /// <summary>
        /// Returns a new list holding the same wrapper objects, so callers can iterate without
        /// holding the lock. The wrappers themselves are shared, not copied.
        /// </summary>
        public List<VsdkDisplayLayoutWrapper> GetDecoderLayouts()
        {
            List<VsdkDisplayLayoutWrapper> newDecoderLayouts = new List<VsdkDisplayLayoutWrapper>();

            lock (decoderLayouts)
            {
                foreach (VsdkDisplayLayoutWrapper wrapper in decoderLayouts)
                {
                    newDecoderLayouts.Add(wrapper);
                }
            }
            return newDecoderLayouts;
        }

        #endregion GetDecoderLayouts

        #region VideoOutputDisplayConfigurationChanged

        /// <summary>
        /// Video output trigger to signal that the layout has changed
        /// </summary>
        /// <param name="displayConfiguration">the current display configuration</param>
        /// <param name="videoOutputLocal">the video output</param>
        private void VideoOutputDisplayConfigurationChanged(DisplayConfiguration displayConfiguration, VideoOutput videoOutputLocal)
        {
            Logger.InfoFormat("VSDK event: _IVideoOutputEvents2_Event.DisplayConfigurationChanged");

            try
            {
                // The event is forwarded only while an output is attached and someone subscribes.
                // The reported layout ID is passed on unchanged, even if it is the layout already
                // shown.
                if (vsdkVideoOutputWrapper != null && vsdkVideoOutputWrapper.VideoOutput != null)
                {
                    if (displayConfiguration != null && SelectedLayoutChanged != null)
                    {
                        SelectedLayoutChanged(displayConfiguration.Layout.LayoutID);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to handle layout change event; {0}", ex);
            }
        }

        #endregion VideoOutputDisplayConfigurationChanged

        #region VideoOutputChannelConnection

        /// <summary>
        /// Video output channel trigger to signal that the camera has been connected
        /// </summary>
        /// <param name="mediaSession">the media session</param>
        /// <param name="cameo">The cameo.</param>
        internal void VideoOutputChannelConnection(CameoConnection cameo, MediaSession mediaSession)
        {
            try
            {
                int channelIndex = cameo.ChannelIndex;

                string ipAddressAndPortNo = string.Empty;
                uint cameraNo = 0;
                // Returns an empty address and camera number 0 when the session is null or cannot
                // be read. Those defaults are still passed on to UpdateChannel.
                GetCameraInfoFromMediaSession(mediaSession, out ipAddressAndPortNo, out cameraNo);

                Logger.InfoFormat("VSDK event: VideoOutputChannel.Connection channelIndex:{0}# URL:{1} / {2} ({3})", channelIndex, ipAddressAndPortNo, cameraNo, cameo.GetInfoString());

                // Records the new source against the channel in CameoMappingList. Its result tells
                // subscribers whether the channel content changed.
                bool channelChanged = UpdateChannel(channelIndex, ipAddressAndPortNo, cameraNo);

                if (ConnectionChangedInfo != null)
                {
                    // A non-null address marks this as a connect to subscribers, unlike the null
                    // sent on disconnect.
                    ConnectionChangedInfo(channelIndex, channelChanged, ipAddressAndPortNo);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to handle video channel CONNECT event; {0}", ex);
            }
        }

        #endregion VideoOutputChannelConnection

        #region VideoOutputChannelDisconnection

        /// <summary>
        /// Video output channel trigger to signal that the camera has been disconnected
        /// </summary>
        /// <param name="mediaSession">the media session</param>
        /// <param name="cameo">The cameo.</param>
        internal void VideoOutputChannelDisconnection(CameoConnection cameo, MediaSession mediaSession)
        {
            try
            {
                int channelIndex = cameo.ChannelIndex;

                Logger.InfoFormat("VSDK event: VideoOutputChannel.Disconnection channelIndex:{0}# URL:{1}", channelIndex, mediaSession != null ? mediaSession.SourceURL : null);

                string ipAddressAndPortNo = string.Empty;
                uint cameraNo = 0;
                GetCameraInfoFromMediaSession(mediaSession, out ipAddressAndPortNo, out cameraNo);
                
                // The hash key built from address and camera number identifies the source.
                // CameoMappingList decides from its state whether clearing the channel counts as a
                // change. A null session still yields a key, built from an empty address and 0.
                bool channelChanged = CameoMappingList.ClearChannelDependingOnState(Helper.CalculateHashKey(ipAddressAndPortNo, cameraNo), channelIndex);

                if (ConnectionChangedInfo != null)
                {
                    ConnectionChangedInfo(channelIndex, channelChanged, null);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to handle video channel DISCONNECT event; {0}", ex);
            }
        }
        #endregion VideoOutputChannelDisconnection

        #region ConnectTo

        /// <summary>
        /// Connect to a video output channel
        /// </summary>
        internal void ConnectTo(VsdkDataStreamWrapper vsdkDataStreamWrapper, AudioChannelFlags flags, int channelIndex, string infoString)
        {
            try
            {
                // Callers pass zero-based indexes, while the SDK's Channels collection is indexed
                // from 1, so index 0 becomes channel 1. The bounds check accepts 1 through
                // Channels.Count. With 4 channels, indexes 0 to 3 are sent and index 4 is ignored.
                int channelIndexPlusOne = channelIndex + 1;

                // Nothing is sent or logged when the stream, output or channel is missing.
                // Exceptions from the SDK are logged as warnings, so the caller gets no signal
                // either way.
                if ((vsdkDataStreamWrapper != null && vsdkDataStreamWrapper.MediaStream != null) && (vsdkVideoOutputWrapper != null && vsdkVideoOutputWrapper.VideoOutput != null))
                {
                    if (channelIndexPlusOne > 0 && channelIndexPlusOne <= vsdkVideoOutputWrapper.VideoOutput.Channels.Count && vsdkVideoOutputWrapper.VideoOutput.Channels[(short)channelIndexPlusOne] != null)
                    {
                        Logger.InfoFormat("VSDK: send 'ConnectTo' channelIndex:{0}# {1}", channelIndex, infoString);
                        vsdkVideoOutputWrapper.VideoOutput.Channels[(short)channelIndexPlusOne].ConnectTo(vsdkDataStreamWrapper.MediaStream, flags);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WarnFormat("Exception while trying to connect channel: {0}", ex);
            }
        }

        #endregion ConnectTo

        #region Disconnect

        /// <summary>
        /// Disconnect a video output channel
        /// </summary>
        internal bool Disconnect(int channelIndex)
        {
            // Returns true only when Disconnect was actually sent to the SDK channel. Returns
            // false for a skipped send, an invalid index or an exception.
            bool ret = false;
            try
            {
                int channelIndexPlusOne = channelIndex + 1;

                if (vsdkVideoOutputWrapper != null && vsdkVideoOutputWrapper.VideoOutput != null)
                {
                    if (channelIndexPlusOne > 0 && channelIndexPlusOne <= vsdkVideoOutputWrapper.VideoOutput.Channels.Count && vsdkVideoOutputWrapper.VideoOutput.Channels[(short)channelIndexPlusOne] != null)
                    {
                        // The send decision is taken before the state is moved to disconnecting or
                        // disconnected, so it reflects the state as it was when Disconnect was
                        // called.
                        bool shallSendDisconnect=CameoMappingList.ShallSendDisconnectDependingOnState(channelIndex);
                        // The state is updated even when no disconnect is sent.
                        CameoMappingList.SetStateDisconnectingOrDisconnectDependingOnState(channelIndex);

                        if (shallSendDisconnect) //only if cameo is "connected" or "connecting" we call "disconnect"
                        {
                            Logger.InfoFormat("VSDK: send 'Disconnect' channelIndex:{0}#", channelIndex);
                            vsdkVideoOutputWrapper.VideoOutput.Channels[(short)channelIndexPlusOne].Disconnect();
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WarnFormat("Exception while trying to disconnect channel: {0}", ex);
            }
            return ret;
        }

        #endregion Disconnect
        #region MediaSession is disposed by VSDK

        /// <summary>
        /// Update current connection status. 
        /// </summary>
        private readonly Object updateDecoderStatusLockObject = new Object();

        /// <summary>
        /// Polls every SDK channel in collection order. It refreshes CameoMappingList from each
        /// channel's media session, or clears the mapping when the channel entry is null.
        /// </summary>
        internal void UpdateStatus()
        {
            // TryEnter without a timeout returns false at once when another thread holds the lock,
            // so overlapping calls are dropped rather than queued. The finally block releases the
            // lock only on the path that acquired it.
            if (Monitor.TryEnter(updateDecoderStatusLockObject)) // already one thread is running this method; second thread cannot but also does not have to do anything
            {
                try
                {
                    if (vsdkVideoOutputWrapper != null && vsdkVideoOutputWrapper.VideoOutput != null)
                    {
                        int channelIndex = 0;
                        foreach (VideoOutputChannel videoOutputChannel in vsdkVideoOutputWrapper.VideoOutput.Channels)
                        {
                            bool channelChanged = false;
                            if (videoOutputChannel != null)
                            {
                                string ipAddressAndPortNo = string.Empty;
                                uint cameraNo = 0;
                                GetCameraInfoFromMediaSession(videoOutputChannel.MediaSession, out ipAddressAndPortNo, out cameraNo);

                                channelChanged = UpdateChannel(channelIndex, ipAddressAndPortNo, cameraNo);
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("UpdateStatus: called UpdateChannel for channelIndex:{0}#, channelChanged:{1}", channelIndex, channelChanged);
                                }
                            }
                            else // videoOutputChannel NULL
                            {
                                channelChanged = CameoMappingList.ClearChannel(channelIndex);
                            }
                            if (channelChanged && ConnectionChangedInfo != null)
                            {
                                // Raised once per changed channel, with -1 and a null address.
                                // Subscribers learn that something changed but not which channel.
                                ConnectionChangedInfo(-1, true, null);
                            }
                            // The counter advances for null entries too, which keeps it equal to
                            // the SDK's 1-based position minus one.
                            channelIndex++;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(updateDecoderStatusLockObject);
                }
            }
        }

        /// <summary>
        /// Both the connect event and the polling path go through this method, so both update the
        /// mapping the same way.
        /// </summary>
        private bool UpdateChannel(int channelIndex, string ipAddressAndPortNo, uint cameraNo)
        {
            return CameoMappingList.UpdateChannel(channelIndex, ipAddressAndPortNo, cameraNo);
        }

        /// <summary>
        /// Gets the camera info from media session.
        /// </summary>
        /// <param name="mediaSession">The media session.</param>
        /// <param name="ipAddressAndPortNo">The ip address.</param>
        /// <param name="cameraNo">The camera no.</param>
        private static void GetCameraInfoFromMediaSession(MediaSession mediaSession, out string ipAddressAndPortNo, out uint cameraNo)
        {
            // Defaults are assigned before the try block, so the out values hold an empty address
            // and 0 on every failing path.
            ipAddressAndPortNo = string.Empty;
            cameraNo = 0;
            try
            {
                if (mediaSession != null)
                {
                    // If parsing the source URL throws, the outer catch logs the error and the
                    // defaults remain.
                    ConnectionInfo connectionInfo = new ConnectionInfo(mediaSession.SourceURL);
                    ipAddressAndPortNo = connectionInfo.IpAddressAndPortNo;
                    try
                    {
                        // The explicit cast throws when the session lacks IMediaSession2. The
                        // inner catch then keeps the address already parsed and falls back to
                        // camera number 0.
                        IMediaSession2 mediaSession2 = (IMediaSession2)mediaSession;
                        cameraNo = (uint)mediaSession2.SourceID;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorFormat("Failed to access mediaSession2 interface; {0}", ex);
                        cameraNo = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed GetCameraInfoFromMediaSession; {0}", ex);
            }
        }

        #endregion
    }

    #region IMonitorWallController
    
    /// <summary>
    /// Lists the operations a monitor wall controller offers, mostly addressed by zero-based
    /// channel index. Implementers must also be disposable.
    /// </summary>
    internal interface IMonitorWallController : IDisposable
    {
        void AddCameraConfigurationIfNew(CameoInfo camera);

        void DoDisconnectChannel(int channelIndex);

        /// <summary>
        /// Mostly User-induced actions
        /// </summary>
        void SetStateToFailure(int channelIndex);

        /// <summary>
        /// Mostly User-induced actions
        /// </summary>
        void SetStateToDisconnected(int channelIndex);

        /// <summary>
        /// Check connection to the decoder and change layout accordingly.
        /// </summary>
        void CheckConnectionToDecoder();

        /// <summary>
        /// Check connection to the encoders and construct decoder model if connection was established.
        /// </summary>
        void CheckConnectionToEncoders();

        /// <summary>
        /// Update display of all cameos of the given list
        /// </summary>
        /// <param name="channelIdsToUpdate"></param>
        void DoUpdateCameos(List<int> channelIdsToUpdate);

        /// <summary>
        /// A getter and setter pair for a bool held per channel index.
        /// </summary>
        void SetSequence(int channelIndex, bool isSequence);
        bool IsSequence(int channelIndex);

        /// <summary>
        /// Unlike the other per-channel members, this takes a CameraToConnect rather than a channel
        /// index.
        /// </summary>
        void DoConnectCamera(CameraToConnect cameo);

    }

    #endregion
}
