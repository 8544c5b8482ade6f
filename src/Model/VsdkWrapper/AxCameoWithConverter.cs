namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using Ixdalin.VideoSDK.AxCameoLib;
    using Ixdalin.VideoSDK.CameoLib;
    using Ixdalin.VideoSDK.GCALib;
    using Ixdalin.VideoSDK.Live;

    /// <summary>
    ///   helper or wrapper class because it is not supported to set the value of a COM-object from a .NET 
    ///    dynamic property .NET; otherwise the GetXxx() function of the COM object property would not be triggered.
    ///    Thus IntPtrToPicture() converts from COM picture to .NET picture.
    /// </summary>
    internal sealed class AxCameoWithConverter : AxCameo
    {
        private bool videoStreamSet;
        private bool isInitialized;

        /// <summary>
        ///   converts from COM picture to .NET picture.
        /// </summary>
        /// <returns>
        ///   a converted .NET image
        /// </returns>
        internal Image GetImage()
        {
            Image image = null;
            CameoImageObject imgObj = this.ImageObject;
            // Each COM object taken here is released once it has been used, innermost first, so
            // none is left to the finalizer.
            if (imgObj != null)
            {
                CameoInformation info = imgObj.Information;
                if (info != null)
                {
                    var pictureDisp = imgObj.Image;
                    if (pictureDisp != null)
                    {
                        image = GetPictureFromIPicture(pictureDisp);
                        Marshal.ReleaseComObject(pictureDisp);
                    }

                    Marshal.ReleaseComObject(info);
                }

                Marshal.ReleaseComObject(imgObj);
            }

            return image;
        }

        /// <summary>
        ///   This function actually sets the video stream.
        /// </summary>
        /// <param name="pDataStream">
        ///   The stream to display
        /// </param>
        public override void SetVideoStream(object pDataStream)
        {
            // A null stream before any stream was set is ignored, so an initial clear never
            // reaches the base control.
            if (!this.videoStreamSet && pDataStream == null)
            {
                return;
            }

            // The VCA plugin setup runs once, on the first non-null stream; later streams reuse
            // it.
            if (!this.isInitialized && (pDataStream != null))
            {
                // The entry assembly is null when hosted from unmanaged code, so the executing
                // assembly's folder is used instead.
                string path = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                path = Path.Combine(path, @"Ixdalin.VideoSDK5.Core\vca_plugins");
                Vcs.VidosLite.VcaConfig.SetPluginPath(path);
                Vcs.VidosLite.VcaConfig.VUPL_setPluginDirectory(path);

                this.VcaConfig.Initialize();
                // The overlay text follows the culture of the thread that sets the first stream.
                this.VcaConfig.AttachPlugin(983041u, 0, 2, Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName);
                this.VcaConfig.DisplayMode = VcaDisplayModes.VcaDM_Metadata;
                this.isInitialized = true;
            }

            // Recorded before the base call so a later null stream is forwarded as a real clear.
            this.videoStreamSet = (pDataStream != null);

            base.SetVideoStream(pDataStream);
        }
    }
}
