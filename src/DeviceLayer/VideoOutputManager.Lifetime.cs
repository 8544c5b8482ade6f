/*
 * Builds a manager around one decoder output and undoes the setup in reverse on Dispose. The
 * constructor subscribes to the decoder's connection state and the output's display configuration
 * changes, copies the offered layouts and maps the channels. Those mappings subscribe back to this
 * manager. Dispose unsubscribes, has the mappings detach from this manager, clears the layouts and
 * drops the references.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    using System.Collections.Generic;
    using Ixdalin.VideoSDK.Device;
    using Ixdalin.VideoSDK.Live;

    /// <summary>
    /// Creation and teardown of the video output manager.
    /// </summary>
    internal sealed partial class VideoOutputManager
    {
        /// <summary>
        /// Attaches to the decoder proxy and its video output and maps the output's channels,
        /// at most maxChannelCount of them (-1 means all).
        /// </summary>
        internal VideoOutputManager(DeviceProxy deviceProxy, VideoOutput videoOutput, int maxChannelCount)
        {
            this.deviceProxyDecoder = deviceProxy;
            this.videoOutput = videoOutput;
            this.updateDecoderStatusLockObject = new object();

            this.deviceProxyDecoder.ConnectionStateChanged += this.OnConnectionStateChangedDecoder;
            // The cast throws InvalidCastException if the output does not implement
            // _IVideoOutputEvents2_Event.
            this.videoOutputEvents2 = (_IVideoOutputEvents2_Event)videoOutput;
            this.videoOutputEvents2.DisplayConfigurationChanged += this.VideoOutputDisplayConfigurationChanged;

            // The layouts are a copy taken now, so later changes to videoOutput.DisplayLayouts are
            // not seen here.
            this.decoderLayouts = new List<DisplayLayout>(videoOutput.DisplayLayouts);
            // The mapping list subscribes each cameo to this manager's channel handlers while this
            // object is still being constructed.
            this.CameoMappingList = new CameoMappingList(videoOutput.Channels, maxChannelCount, this);
        }

        public void Dispose()
        {
            try
            {
                if (!this.Disposed)
                {
                    this.deviceProxyDecoder.ConnectionStateChanged -= this.OnConnectionStateChangedDecoder;
                    this.videoOutputEvents2.DisplayConfigurationChanged -= this.VideoOutputDisplayConfigurationChanged;

                    // Passing this removes the cameos' handlers that point at this manager before
                    // the list is disposed.
                    this.CameoMappingList.Cleanup(this);
                    this.CameoMappingList.Dispose();

                    lock (this.decoderLayouts)
                    {
                        this.decoderLayouts.Clear();
                    }

                    this.videoOutputEvents2 = null;
                    this.videoOutput = null;
                    this.deviceProxyDecoder = null;
                }
            }
            finally
            {
                // Disposed is set even if a step throws, so a second Dispose does nothing.
                this.Disposed = true;
            }
        }
    }
}
