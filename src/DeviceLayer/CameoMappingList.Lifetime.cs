using System;
using Ixdalin.VideoSDK.Live;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    /// <summary>
    /// Filling and clearing the list of cameo mappings.
    /// </summary>
    internal sealed partial class CameoMappingList
    {
        /// <summary>
        /// Reads the camera file and maps one cameo to each of the first channels of the output,
        /// at most maxChannelCount of them (-1 means all); the channels' connection events reach
        /// the video output manager through the cameo.
        /// </summary>
        internal CameoMappingList(VideoOutputChannels channels, int maxChannelCount, VideoOutputManager videoOutputManager)
        {
            configuredCameras.InitFromFile();

            int channelCount = channels.Count;
            if (maxChannelCount > -1 && maxChannelCount < channelCount)
            {
                channelCount = maxChannelCount;
            }

            lock (cameoMappingListLockObject)
            {
                for (int i = 0; i < channelCount; i++)
                {
                    // SDK channels count from 1.
                    VideoOutputChannel channel = channels[(short)(i + 1)];
                    CameoConnection cameo = new CameoConnection(i);
                    channel.Connection += cameo.VideoOutputChannelConnection;
                    channel.Disconnection += cameo.VideoOutputChannelDisconnection;
                    cameo.OnConnected += videoOutputManager.VideoOutputChannelConnection;
                    cameo.OnDisconnected += videoOutputManager.VideoOutputChannelDisconnection;
                    cameoMappingList.Add(new CameoMapping(cameo, channel, i));
                }
            }
        }

        /// <summary>
        /// Detaches every mapping from its channel, and from the video output manager when one is
        /// given, and empties the list.
        /// </summary>
        internal void Cleanup(VideoOutputManager videoOutputManager)
        {
            lock (cameoMappingListLockObject)
            {
                foreach (CameoMapping mapping in cameoMappingList)
                {
                    try
                    {
                        mapping.Channel.Connection -= mapping.Cameo.VideoOutputChannelConnection;
                        mapping.Channel.Disconnection -= mapping.Cameo.VideoOutputChannelDisconnection;
                        if (videoOutputManager != null)
                        {
                            mapping.Cameo.OnConnected -= videoOutputManager.VideoOutputChannelConnection;
                            mapping.Cameo.OnDisconnected -= videoOutputManager.VideoOutputChannelDisconnection;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.ErrorFormat("Failed to detach channelIndex:{0}#; {1}", mapping.ChannelIndex, e);
                    }

                    mapping.Dispose();
                }

                cameoMappingList.Clear();
            }
        }
    }
}
