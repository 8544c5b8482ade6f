// Stand-in for the outside video SDK (Ixdalin.VideoSDK.Live), written for this project because the
// real SDK can't be had here. Outputs, layouts and channels of a simulated decoder (see
// Simulator.cs); their state lives in the simulated device and their events come on the
// stand-in's dispatcher thread.

using System;
using System.Collections.Generic;
using Ixdalin.VideoSDK.Device;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.Live
{
    public enum AudioChannelFlags
    {
        None = 0
    }

    public delegate void _IVideoOutputEvents2_DisplayConfigurationChangedEventHandler(DisplayConfiguration displayConfiguration, VideoOutput videoOutput);

    public delegate void _IVideoOutputChannelEvents_ConnectionEventHandler(MediaSession mediaSession);

    public delegate void _IVideoOutputChannelEvents_DisconnectionEventHandler(MediaSession mediaSession, short status);

    public interface _IVideoOutputEvents2_Event
    {
        event _IVideoOutputEvents2_DisplayConfigurationChangedEventHandler DisplayConfigurationChanged;
    }

    /// <summary>
    /// A layout a decoder output can show. The LayoutID packs four 4-bit fields: bits 0-3 rows,
    /// 4-7 thumbnail count, 8-11 thumbnail corner (0 top left, 1 bottom left, 2 bottom right,
    /// 3 top right), 12-15 extra columns.
    /// </summary>
    public class DisplayLayout
    {
        private static readonly string[] CornerNames = { "top left", "bottom left", "bottom right", "top right" };

        /// <summary>
        /// The layouts every simulated output offers: plain grids, and one big cameo (rows field 1)
        /// with 7 thumbnails at the bottom right or at the top left.
        /// </summary>
        internal static readonly DisplayLayout[] All = new DisplayLayout[]
        {
            new DisplayLayout(0x0001),
            new DisplayLayout(0x0002),
            new DisplayLayout(0x0003),
            new DisplayLayout(0x0004),
            new DisplayLayout(0x0271),
            new DisplayLayout(0x0071)
        };

        private DisplayLayout(int layoutId)
        {
            LayoutID = layoutId;

            int rows = layoutId & 0x0f;
            int thumbs = (layoutId >> 4) & 0x0f;
            int corner = (layoutId >> 8) & 0x0f;
            int extraColumns = (layoutId >> 12) & 0x0f;
            int columns = rows;
            int cameoCount;
            if (thumbs == 0)
            {
                columns += extraColumns;
                cameoCount = rows * columns;
                Description = string.Format("{0} x {1}", columns, rows);
            }
            else
            {
                cameoCount = rows * columns + thumbs + ((thumbs + 1) / 2) * extraColumns;
                string cornerName = corner < CornerNames.Length ? CornerNames[corner] : "hidden";
                Description = string.Format("{0} x {1} + {2} ({3})", columns, rows, thumbs, cornerName);
            }

            CameoCount = cameoCount;
        }

        public int LayoutID { get; private set; }

        public string Description { get; private set; }

        public int CameoCount { get; private set; }

        internal static DisplayLayout Find(int layoutId)
        {
            foreach (DisplayLayout layout in All)
            {
                if (layout.LayoutID == layoutId)
                {
                    return layout;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The layouts of a decoder output.
    /// </summary>
    public class DisplayLayouts : NumberedItems<DisplayLayout>
    {
        internal DisplayLayouts() : base(new List<DisplayLayout>(DisplayLayout.All))
        {
        }
    }

    public class DisplayConfiguration
    {
        internal DisplayConfiguration(DisplayLayout layout)
        {
            Layout = layout;
        }

        public DisplayLayout Layout { get; set; }
    }

    /// <summary>
    /// One output (monitor) of a decoder, as seen through one device proxy.
    /// </summary>
    public class VideoOutput : _IVideoOutputEvents2_Event
    {
        private readonly DeviceProxy deviceProxy;
        private readonly int outputIndex;

        internal VideoOutput(DeviceProxy deviceProxy, int outputIndex)
        {
            this.deviceProxy = deviceProxy;
            this.outputIndex = outputIndex;

            var channels = new List<VideoOutputChannel>();
            for (int i = 0; i < SimulatedDevice.ChannelCount; i++)
            {
                channels.Add(new VideoOutputChannel(deviceProxy, outputIndex, i));
            }

            Channels = new VideoOutputChannels(channels);
            DisplayLayouts = new DisplayLayouts();
        }

        public event _IVideoOutputEvents2_DisplayConfigurationChangedEventHandler DisplayConfigurationChanged;

        public VideoOutputChannels Channels { get; private set; }

        public DisplayLayouts DisplayLayouts { get; private set; }

        /// <summary>
        /// A new configuration holding the layout the device shows now.
        /// </summary>
        public DisplayConfiguration GetDisplayConfiguration()
        {
            lock (SimulatedDevice.Sync)
            {
                int layoutId = deviceProxy.Device.CurrentLayoutIds[outputIndex];
                return new DisplayConfiguration(DisplayLayout.Find(layoutId));
            }
        }

        /// <summary>
        /// Shows the configuration's layout, which must be one of DisplayLayouts. A change raises
        /// DisplayConfigurationChanged on this output of every connected proxy.
        /// </summary>
        public void SetDisplayConfiguration(DisplayConfiguration displayConfiguration)
        {
            if (displayConfiguration == null || displayConfiguration.Layout == null)
            {
                throw new ArgumentNullException("displayConfiguration");
            }

            lock (SimulatedDevice.Sync)
            {
                SimulatedDevice device = deviceProxy.CheckUsable();
                DisplayLayout layout = DisplayLayout.Find(displayConfiguration.Layout.LayoutID);
                if (layout == null)
                {
                    throw new ArgumentException(string.Format("Layout 0x{0:X} is not offered by this output.", displayConfiguration.Layout.LayoutID));
                }

                if (device.CurrentLayoutIds[outputIndex] == layout.LayoutID)
                {
                    return;
                }

                device.CurrentLayoutIds[outputIndex] = layout.LayoutID;
                foreach (DeviceProxy proxy in device.GetProxies())
                {
                    VideoOutput output = proxy.VideoOutputs[outputIndex + 1];
                    EventDispatcher.Post(() => output.RaiseDisplayConfigurationChanged(new DisplayConfiguration(layout)));
                }
            }
        }

        private void RaiseDisplayConfigurationChanged(DisplayConfiguration displayConfiguration)
        {
            _IVideoOutputEvents2_DisplayConfigurationChangedEventHandler handler = DisplayConfigurationChanged;
            if (handler != null)
            {
                handler(displayConfiguration, this);
            }
        }
    }

    /// <summary>
    /// The channels of an output, indexed from 1; enumeration gives them from 1 to Count.
    /// </summary>
    public class VideoOutputChannels : NumberedItems<VideoOutputChannel>
    {
        internal VideoOutputChannels(List<VideoOutputChannel> items) : base(items)
        {
        }

        public VideoOutputChannel this[short index]
        {
            get
            {
                return At(index);
            }
        }
    }

    /// <summary>
    /// One channel (cameo) of an output, as seen through one device proxy.
    /// </summary>
    public class VideoOutputChannel
    {
        private readonly DeviceProxy deviceProxy;
        private readonly int outputIndex;
        private readonly int channelIndex;

        internal VideoOutputChannel(DeviceProxy deviceProxy, int outputIndex, int channelIndex)
        {
            this.deviceProxy = deviceProxy;
            this.outputIndex = outputIndex;
            this.channelIndex = channelIndex;
        }

        public event _IVideoOutputChannelEvents_ConnectionEventHandler Connection;

        public event _IVideoOutputChannelEvents_DisconnectionEventHandler Disconnection;

        /// <summary>
        /// The session the device shows on this channel, or null.
        /// </summary>
        public MediaSession MediaSession
        {
            get
            {
                lock (SimulatedDevice.Sync)
                {
                    return deviceProxy.Device.Sessions[outputIndex, channelIndex];
                }
            }
        }

        /// <summary>
        /// Shows the stream on this channel: raises Disconnection of the old session, if any, then
        /// Connection with a session whose SourceURL is the encoder connection string and whose
        /// SourceID is the input.
        /// </summary>
        public void ConnectTo(IDataStream dataStream, AudioChannelFlags flags)
        {
            DataStream stream = dataStream as DataStream;
            if (stream == null)
            {
                throw new ArgumentException("The stream does not come from this SDK.", "dataStream");
            }

            lock (SimulatedDevice.Sync)
            {
                SimulatedDevice device = deviceProxy.CheckUsable();
                MediaSession oldSession = device.Sessions[outputIndex, channelIndex];
                MediaSession newSession = new MediaSession(stream.ConnectionString, (int)stream.Input, stream.Encoder);
                device.Sessions[outputIndex, channelIndex] = newSession;
                foreach (VideoOutputChannel channel in SameChannelOfEachProxy(device))
                {
                    if (oldSession != null)
                    {
                        EventDispatcher.Post(() => channel.RaiseDisconnection(oldSession, 0));
                    }

                    EventDispatcher.Post(() => channel.RaiseConnection(newSession));
                }
            }
        }

        /// <summary>
        /// Clears this channel and raises Disconnection with the old session; an empty channel
        /// raises nothing.
        /// </summary>
        public void Disconnect()
        {
            lock (SimulatedDevice.Sync)
            {
                SimulatedDevice device = deviceProxy.CheckUsable();
                MediaSession oldSession = device.Sessions[outputIndex, channelIndex];
                if (oldSession == null)
                {
                    // An empty channel has nothing to disconnect and raises no event.
                    return;
                }

                device.Sessions[outputIndex, channelIndex] = null;
                foreach (VideoOutputChannel channel in SameChannelOfEachProxy(device))
                {
                    EventDispatcher.Post(() => channel.RaiseDisconnection(oldSession, 0));
                }
            }
        }

        /// <summary>
        /// This channel as seen through each connected proxy of the device. Call under Sync.
        /// </summary>
        private List<VideoOutputChannel> SameChannelOfEachProxy(SimulatedDevice device)
        {
            var channels = new List<VideoOutputChannel>();
            foreach (DeviceProxy proxy in device.GetProxies())
            {
                channels.Add(proxy.VideoOutputs[outputIndex + 1].Channels[(short)(channelIndex + 1)]);
            }

            return channels;
        }

        private void RaiseConnection(MediaSession mediaSession)
        {
            _IVideoOutputChannelEvents_ConnectionEventHandler handler = Connection;
            if (handler != null)
            {
                handler(mediaSession);
            }
        }

        private void RaiseDisconnection(MediaSession mediaSession, short status)
        {
            _IVideoOutputChannelEvents_DisconnectionEventHandler handler = Disconnection;
            if (handler != null)
            {
                handler(mediaSession, status);
            }
        }
    }
}
