/*
 * Adds the output channel index to the camera info; CopyFrom copies the index and the base data,
 * and does nothing for null.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    internal sealed class CameraToConnect : CameoInfo
    {
        internal int ChannelIndex { get; set; }

        internal void CopyFrom(CameraToConnect cameo)
        {
            if (cameo != null)
            {
                this.ChannelIndex = cameo.ChannelIndex;
                base.CopyFrom(cameo);
            }
        }
    }
}
