/*
 * Wraps a Video SDK decoder output. It reads and switches display layouts, connects and
 * disconnects output channels, and turns SDK channel events and periodic status polls into updates
 * of CameoMappingList. Callers use zero-based channel indexes; ConnectTo and Disconnect add 1
 * before addressing SDK channels, because channel 0 is reserved. Each handler of an SDK event or
 * callback catches and logs its own exceptions, so failures never propagate back into the SDK.
 * Results are passed on through the ConnectionStateChangedDecoder, SelectedLayoutChanged and
 * ConnectionChangedInfo events. The layout list and the status poll are each guarded by their own
 * lock.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    using Ixdalin.VideoSDK;
    using Ixdalin.VideoSDK.Device;
    using Ixdalin.VideoSDK.GCALib;
    using Ixdalin.VideoSDK.Live;
    using Ixdalin.Vms.Client.MonitorWallControl.Application;
    using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    internal sealed partial class VideoOutputManager : IDisposable
    {
        #region Logger

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(
           System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion

        #region Fields

        private DeviceProxy deviceProxyDecoder;

        private VideoOutput videoOutput;

        private _IVideoOutputEvents2_Event videoOutputEvents2;

        /// <summary>
        /// Also serves as its own lock object, shared by SetDisplayConfiguration and
        /// GetDecoderLayouts.
        /// </summary>
        private readonly List<DisplayLayout> decoderLayouts;

        /// <summary>
        /// Shared map between output channels and cameras. The SDK event handlers, UpdateStatus and
        /// Disconnect all read or change it.
        /// </summary>
        internal readonly CameoMappingList CameoMappingList;

        /// <summary>
        /// Used only with Monitor.TryEnter, so overlapping status polls are skipped rather than
        /// queued.
        /// </summary>
        private readonly object updateDecoderStatusLockObject;

        #endregion

        internal event DelegateConnectionStateChangedDecoder ConnectionStateChangedDecoder;

        internal delegate void DelegateConnectionStateChangedDecoder(DeviceProxy deviceProxy);

        internal event DelegateSelectedLayoutChanged SelectedLayoutChanged;

        internal delegate void DelegateSelectedLayoutChanged(int newLayoutId);

        internal event DelegateDisplayedCameosChanged ConnectionChangedInfo;

        /// <summary>
        /// channelIndex is -1 when the notification comes from an UpdateStatus pass rather than
        /// from a single channel event. ipAddressWhenConnectionEstablished is non-null only for
        /// connect events.
        /// </summary>
        internal delegate void DelegateDisplayedCameosChanged(int channelIndex, bool channelChanged, string ipAddressWhenConnectionEstablished);

        private bool Disposed { get; set; }

        #region Video SDK API: Methods

        /// <summary>
        /// Returns -1 when the SDK returns no configuration or throws. A null videoOutput throws on
        /// the call and is caught, so it also yields -1.
        /// </summary>
        internal int GetCurrentLayoutId()
        {
            var layoutIndex = -1;

            try
            {
                Logger.Info("VSDK: send 'GetDisplayConfiguration'");
                var displayConfiguration = this.videoOutput.GetDisplayConfiguration();

                if (displayConfiguration != null)
                {
                    layoutIndex = displayConfiguration.Layout.LayoutID;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to get display configuration; {0}", ex);
            }

            return layoutIndex;
        }

        /// <summary>
        /// The cast to DeviceProxy throws for any other source type; that exception is caught and
        /// logged together with any exception from subscribers.
        /// </summary>
        private void OnConnectionStateChangedDecoder(object eventSource, ConnectResultEnum state)
        {
            Logger.InfoFormat("VSDK event: DeviceProxy.ConnectionStateChanged (Decoder) state {0}", state);

            try
            {
                if (this.ConnectionStateChangedDecoder != null)
                {
                    this.ConnectionStateChangedDecoder((DeviceProxy)eventSource);
                }
            }
            catch (Exception exc)
            {
                Logger.ErrorFormat("Failed to handle device connection state event; {0}", exc);
            }
        }

        /// <summary>
        /// Does nothing when the output has no configuration, or the requested layout is already
        /// active or is not among the known decoder layouts.
        /// </summary>
        internal void SetDisplayConfiguration(int layoutIndex)
        {
            if (this.videoOutput != null)
            {
                Logger.Info("VSDK: send 'GetDisplayConfiguration'");
                // Unlike the other SDK calls here, this method has no try/catch, so SDK exceptions
                // reach the caller.
                DisplayConfiguration displayConfiguration = this.videoOutput.GetDisplayConfiguration();
                if (displayConfiguration != null && displayConfiguration.Layout.LayoutID != layoutIndex)
                {
                    lock (this.decoderLayouts)
                    {
                        foreach (DisplayLayout item in this.decoderLayouts)
                        {
                            if (item.LayoutID == layoutIndex)
                            {
                                displayConfiguration.Layout = item;
                                Logger.InfoFormat(
                                    "VSDK: send 'SetDisplayConfiguration'; description:'{0}'; cameo count:'{1}'", 
                                    displayConfiguration.Layout.Description, displayConfiguration.Layout.CameoCount);

                                // Only the first layout with a matching ID is applied; break stops
                                // the search.
                                this.videoOutput.SetDisplayConfiguration(displayConfiguration);
                                break;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Video SDK API: Properties

        /// <summary>
        /// Copies the list under the lock, so callers can iterate the result while the shared list
        /// changes. Only the list is new; its items are the same objects.
        /// </summary>
        public List<DisplayLayout> GetDecoderLayouts()
        {
            List<DisplayLayout> result = new List<DisplayLayout>();
            lock (this.decoderLayouts)
            {
                foreach (DisplayLayout item in this.decoderLayouts)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        #endregion

        #region Video SDK API: Events

        private void VideoOutputDisplayConfigurationChanged(DisplayConfiguration displayConfiguration, VideoOutput videoOutputLocal)
        {
            Logger.InfoFormat("VSDK event: _IVideoOutputEvents2_Event.DisplayConfigurationChanged");

            try
            {
                // Events that arrive after videoOutput has been cleared, or that carry no
                // configuration, are ignored.
                if (this.videoOutput != null && displayConfiguration != null && this.SelectedLayoutChanged != null)
                {
                    this.SelectedLayoutChanged(displayConfiguration.Layout.LayoutID);
                }
            }
            catch (Exception exc)
            {
                Logger.ErrorFormat("Failed to handle layout change event; {0}", exc);
            }
        }

        internal void VideoOutputChannelConnection(CameoConnection cameo, MediaSession mediaSession)
        {
            try
            {
                var channelIndex = cameo.ChannelIndex;

                string ipAddress = string.Empty;
                uint cameraNo = 0;
                // On a null or unreadable session, the defaults are an empty address and camera 0.
                VideoOutputManager.GetCameraInfoFromMedisSession(mediaSession, out ipAddress, out cameraNo);

                Logger.InfoFormat("VSDK event: VideoOutputChannel.Connection channelIndex:{0}# URL:{1} / {2} ({3})", 
                    channelIndex, ipAddress, cameraNo, cameo.GetInfoString());
                // channelIndex is used as the cameo reports it, with no offset, when the mapping
                // list is updated.
                bool channelChanged = this.UpdateChannel(channelIndex, ipAddress, cameraNo);
                if (this.ConnectionChangedInfo != null)
                {
                    this.ConnectionChangedInfo(channelIndex, channelChanged, ipAddress);
                }
            }
            catch (Exception exc)
            {
                Logger.ErrorFormat("Failed to handle video channel CONNECT event; {0}", exc);
            }
        }

        internal void VideoOutputChannelDisconnection(CameoConnection cameo, MediaSession mediaSession)
        {
            try
            {
                int channelIndex = cameo.ChannelIndex;
                Logger.InfoFormat("VSDK event: VideoOutputChannel.Disconnection channelIndex:{0}# URL:{1}", channelIndex, mediaSession != null ? mediaSession.SourceURL : null);

                string ipAddress = string.Empty;
                uint cameraNo = 0;
                VideoOutputManager.GetCameraInfoFromMedisSession(mediaSession, out ipAddress, out cameraNo);
                // The mapping entry is looked up by a hash of the address and camera number. The
                // ClearChannelDependingOnState name indicates that whether the channel is cleared
                // depends on its recorded state.
                var channelChanged = this.CameoMappingList.ClearChannelDependingOnState(
                    Helper.CalculateHashKey(ipAddress, cameraNo), channelIndex);

                if (this.ConnectionChangedInfo != null)
                {
                    // A null address tells subscribers that this is a disconnect.
                    this.ConnectionChangedInfo(channelIndex, channelChanged, null);
                }
            }
            catch (Exception exc)
            {
                Logger.ErrorFormat("Failed to handle video channel DISCONNECT event; {0}", exc);
            }
        }

        internal void ConnectTo(DataStream dataStream, AudioChannelFlags flags, int channelIndex, string infoString)
        {
            try
            {
                //all channel indexes are incremented because index=0 is reserved for decoder main process
                var localChannel = channelIndex + 1;

                if (this.videoOutput != null)
                {
                    // The cast to short truncates large values. For example, channelIndex 2
                    // becomes SDK index 3, which is accepted only if Channels.Count is at least 3.
                    short index = (short)localChannel;
                    if (index > 0 && index <= this.videoOutput.Channels.Count
                        && this.videoOutput.Channels[index] != null)
                    {
                        Logger.InfoFormat("VSDK: send 'ConnectTo' channelIndex:{0}# {1}", channelIndex, infoString);
                        // Connection results arrive later through VideoOutputChannelConnection,
                        // not as a return value here.
                        this.videoOutput.Channels[index].ConnectTo(dataStream, flags);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.WarnFormat("Exception while trying to connect channel: {0}", exc);
            }
        }

        internal bool Disconnect(int channelIndex)
        {
            var disconnectSent = false;
            try
            {
                //all channel indexes are incremented because index=0 is reserved for decoder main process
                var localChannel = channelIndex + 1;

                if (this.videoOutput != null)
                {
                    short index = (short)localChannel;
                    if (index > 0 && index <= this.videoOutput.Channels.Count
                        && this.videoOutput.Channels[index] != null)
                    {				
                        // The decision to send is read before the state is changed on the next
                        // line, since that change can alter the answer.
                        var shallSendDisconnect = this.CameoMappingList.ShallSendDisconnectDependingOnState(channelIndex);
                        this.CameoMappingList.SetStateDisconnectingOrDisconnectDependingOnState(channelIndex);
                        if (shallSendDisconnect)
                        {
                            Logger.InfoFormat("VSDK: send 'Disconnect' channelIndex:{0}#", channelIndex);
                            this.videoOutput.Channels[index].Disconnect();
                            // Set only after the SDK call returns, so the result is false if
                            // Disconnect throws or was not needed.
                            disconnectSent = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.WarnFormat("Exception while trying to disconnect channel: {0}", exc);
            }

            return disconnectSent;
        }

        internal void UpdateStatus()
        {
            // If another thread is already polling, this call returns at once without doing
            // anything.
            if(Monitor.TryEnter(this.updateDecoderStatusLockObject))
            {
                try
                {
                    if (this.videoOutput != null)
                    {
                        // This counter starts at 0 for the first enumerated channel and is passed
                        // to the mapping list as is, with no +1 offset.
                        var index = 0;

                        foreach (VideoOutputChannel channel in this.videoOutput.Channels)
                        {
                            var channelChanged = false;
                            if (channel != null)
                            {
                                string ipAddress = string.Empty;
                                uint cameraNo = 0;
                                VideoOutputManager.GetCameraInfoFromMedisSession(channel.MediaSession, out ipAddress, out cameraNo);
                                channelChanged = this.UpdateChannel(index, ipAddress, cameraNo);
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("UpdateStatus: called UpdateChannel for channelIndex:{0}#, channelChanged:{1}", index, channelChanged);
                                }
                            }
                            else
                            {
                                // A null channel clears any mapping held at this position.
                                channelChanged = this.CameoMappingList.ClearChannel(index);
                            }
                            
                            if(channelChanged && this.ConnectionChangedInfo != null)
                            {
                                // Fires once for each changed channel, so one pass can raise
                                // several events, all with -1.
                                this.ConnectionChangedInfo(-1, true, null);
                            }
                            index = index + 1;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this.updateDecoderStatusLockObject);
                }
            }
        }

        #endregion //Video SDK API: Events

        /// <summary>
        /// Thin wrapper; the mapping list returns whether the channel's entry changed.
        /// </summary>
        private bool UpdateChannel(int channelIndex, string ipAddress, uint cameraNo)
        {
            return this.CameoMappingList.UpdateChannel(channelIndex, ipAddress, cameraNo);
        }

        #region  Helpers

        /// <summary>
        /// Both outputs start at their defaults, so callers always receive values, even on failure.
        /// </summary>
        private static void GetCameraInfoFromMedisSession(MediaSession mediaSession, out string ipAddress, out uint cameraNo)
        {
            ipAddress = string.Empty;
            cameraNo = 0;

            try
            {
                if (mediaSession != null)
                {
                    ipAddress = Helper.GetDeviceNameOrIpAddressFromConnectionString(mediaSession.SourceURL);

                    try
                    {
                        // A session that does not implement IMediaSession2 throws here. Camera 0
                        // is then used, but the address already read is kept.
                        IMediaSession2 mediaSessionExtended = (IMediaSession2)mediaSession;
                        cameraNo = (uint)mediaSessionExtended.SourceID;
                    }
                    catch (Exception exc)
                    {
                        Logger.ErrorFormat("Failed to access mediaSession2 interface; {0}", exc);
                        cameraNo = 0;
                    }
                }
            }
            catch (Exception exc)
            {
                // If the address itself cannot be parsed, both outputs keep their defaults.
                Logger.ErrorFormat("Failed GetCameraInfoFromMedisSession; {0}", exc);
            }
        }
        #endregion //Helpers
    }
}
