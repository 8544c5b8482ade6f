// Stand-in for the outside video SDK (Ixdalin.VideoSDK.AxCameoLib), written for this project
// because the real SDK can't be had here. The cameo control hosts no ActiveX control: it draws a
// picture from the stream it is given. It overrides what Mono's AxHost does not support.

using System;
using System.Drawing;
using System.Windows.Forms;
using Ixdalin.VideoSDK.CameoLib;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.VideoSDK.AxCameoLib
{
    public class AxCameo : AxHost
    {
        /// <summary>
        /// Time from SetVideoStream until the first picture is there.
        /// </summary>
        private static readonly TimeSpan PictureDelay = TimeSpan.FromMilliseconds(200);

        private readonly object pictureLock = new object();
        private DataStream stream;
        private DateTime streamSetAt;
        private CameoImageObject imageObject;

        public AxCameo()
            : base("00000000-0000-0000-0000-000000000000")
        {
        }

        public bool EnableContextMenu { get; set; }

        public bool EnableOverlay { get; set; }

        public bool EnableInWinPTZ { get; set; }

        public OverlayModeEnum OverlayMode { get; set; }

        /// <summary>
        /// Null until a stream has been set for a little while and while its device does not
        /// answer; then a picture drawn from the stream's address, input and stream number.
        /// </summary>
        public ICameoImageObject ImageObject
        {
            get
            {
                lock (pictureLock)
                {
                    if (stream == null || DateTime.UtcNow - streamSetAt < PictureDelay)
                    {
                        return null;
                    }

                    lock (SimulatedDevice.Sync)
                    {
                        if (!stream.Device.Reachable)
                        {
                            return null;
                        }
                    }

                    if (imageObject == null)
                    {
                        imageObject = new CameoImageObject(stream);
                    }

                    return imageObject;
                }
            }
        }

        /// <summary>
        /// Shows the given stream, or nothing when it is null.
        /// </summary>
        public virtual void SetVideoStream(object dataStream)
        {
            DataStream newStream = null;
            if (dataStream != null)
            {
                newStream = dataStream as DataStream;
                if (newStream == null)
                {
                    throw new ArgumentException("The stream does not come from this SDK.", "dataStream");
                }
            }

            lock (pictureLock)
            {
                ClearPicture();
                stream = newStream;
                streamSetAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Turns a picture handed out by ImageObject into an Image the caller owns. Hides AxHost's
        /// method, which throws under Mono.
        /// </summary>
        protected static new Image GetPictureFromIPicture(object picture)
        {
            Image image = picture as Image;
            if (image == null)
            {
                return null;
            }

            return new Bitmap(image);
        }

        /// <summary>
        /// Mono's AxHost throws here off Windows; the stand-in needs no window.
        /// </summary>
        protected override void CreateHandle()
        {
        }

        /// <summary>
        /// Mono's AxHost throws here; the stand-in is never shown.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
        }

        /// <summary>
        /// Mono's AxHost throws here; the containing form asks every child when a key is typed.
        /// </summary>
        protected override bool ProcessMnemonic(char charCode)
        {
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (pictureLock)
                {
                    ClearPicture();
                    stream = null;
                }
            }

            base.Dispose(disposing);
        }

        private void ClearPicture()
        {
            if (imageObject != null)
            {
                imageObject.Dispose();
                imageObject = null;
            }
        }

        private sealed class CameoImageObject : ICameoImageObject, IDisposable
        {
            private readonly Bitmap bitmap;

            internal CameoImageObject(DataStream stream)
            {
                string address = SimulatedDevice.ReduceConnectionString(stream.ConnectionString);
                Information = string.Format("{0} input {1} stream {2}", address, stream.Input, stream.Encoder);
                bitmap = Draw(address, stream.Input, stream.Encoder, (string)Information);
            }

            public object Image
            {
                get
                {
                    return bitmap;
                }
            }

            public object Information { get; private set; }

            public void Dispose()
            {
                bitmap.Dispose();
            }

            /// <summary>
            /// The background colour comes from the address; one bar per input number and one
            /// square per stream number; the text names all three where fonts are available.
            /// </summary>
            private static Bitmap Draw(string address, uint input, int streamNumber, string text)
            {
                uint hash = 2166136261;
                foreach (char c in address)
                {
                    hash = (hash ^ c) * 16777619;
                }

                var picture = new Bitmap(320, 180);
                using (Graphics graphics = Graphics.FromImage(picture))
                {
                    graphics.Clear(Color.FromArgb((int)(hash & 0x7f), (int)((hash >> 8) & 0x7f), (int)((hash >> 16) & 0x7f)));
                    for (int i = 0; i < input && i < 16; i++)
                    {
                        graphics.FillRectangle(Brushes.White, 10 + i * 18, 40, 10, 100);
                    }

                    for (int i = 0; i < streamNumber && i < 16; i++)
                    {
                        graphics.FillRectangle(Brushes.Yellow, 10 + i * 18, 150, 10, 10);
                    }

                    try
                    {
                        using (var font = new Font(FontFamily.GenericSansSerif, 10))
                        {
                            graphics.DrawString(text, font, Brushes.White, 10, 10);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // No font on this machine: the bars and squares still tell the picture apart.
                    }
                }

                return picture;
            }
        }
    }
}
