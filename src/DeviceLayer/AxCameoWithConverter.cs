/*
 * Extends the video SDK cameo control with GetImage. It converts the current image object to a
 * System.Drawing.Image, or returns null when the object, its image or its information is missing.
 */
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.VideoSDK.AxCameoLib;
using Ixdalin.VideoSDK.CameoLib;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    internal sealed class AxCameoWithConverter : AxCameo
    {
        internal Image GetImage()
        {
            ICameoImageObject image = base.ImageObject;
            if (image != null && image.Image != null && image.Information != null)
            {
                return GetPictureFromIPicture(image.Image);
            }
            return null;
        }
    }
}
