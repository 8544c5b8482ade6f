/*
 * Draws the parts of one monitor-wall cell with GDI+. These are a title bar with a two-colour
 * frame, an optional title icon and title text, a content area filled by connection state with the
 * video image, overlay and wait symbol on top, and a logical number in the largest font that fits.
 * Brushes, pens, fonts and string formats are created once and shared by every draw call. The
 * three gradient brushes are built lazily and rebuilt when the cell height changes enough.
 * DrawCameoTitleIcon returns the x offset that DrawCameoTitleText expects, so the icon is placed
 * before the text. Dispose releases the GDI objects, so the instance cannot draw afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using CameraInfo = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.Application.UI
{
    internal sealed class MonitorWallCameoDisplay : IDisposable
    {
#region Data Members

        /// <summary>
        /// Size the current gradient brushes were built for. At 1x1 a first call with height 0 or 1
        /// builds no brush, and DrawCameoContent then skips the fill.
        /// </summary>
        private Point gradientDimension = new Point(1, 1);
        private LinearGradientBrush brushCameoConnected;
        private LinearGradientBrush brushCameoDisconnected;
        private LinearGradientBrush brushCameoDisconnectedOnFailure;
        private SolidBrush brushCameoTitle;
        private SolidBrush brushLogicalNoBackground;
        private Pen penCameoBorder1;
        private Pen penCameoBorder2;

        private Brush brushTextTitle;
        private readonly Font fontTextTitle;
        private StringFormat strFormatTitle;
        private SolidBrush brushBlack;
        private Brush brushTextLogicalNo;
        private Brush brushTextLogicalNoShaddow;
        private Font[] fontTextLogicalNo;
        private StringFormat strFormatLogicalNo;

        #endregion

        #region Constructor / Dispose

        internal MonitorWallCameoDisplay()
        {
            // Created by CalculateGradientBrush on the first DrawCameoContent call, because they
            // depend on the cell size.
            brushCameoConnected = null;
            brushCameoDisconnected = null;
            brushCameoDisconnectedOnFailure = null;
            brushCameoTitle = new SolidBrush(Color.FromArgb(MonitorWallConstants.ColorCameoTitleRed, MonitorWallConstants.ColorCameoTitleGreen, MonitorWallConstants.ColorCameoTitleBlue));
            // Alpha 50 of 255 gives the translucent grey box behind the logical number.
            brushLogicalNoBackground = new SolidBrush(Color.FromArgb(50, Color.Gray));
            brushBlack = new SolidBrush(Color.Black);

            penCameoBorder1 = new Pen(Color.FromArgb(MonitorWallConstants.Color1CameoBorderRed, MonitorWallConstants.Color1CameoBorderGreen, MonitorWallConstants.Color1CameoBorderBlue), 1);
            penCameoBorder2 = new Pen(Color.FromArgb(MonitorWallConstants.Color2CameoBorderRed, MonitorWallConstants.Color2CameoBorderGreen, MonitorWallConstants.Color2CameoBorderBlue), 1);

            brushTextTitle = new SolidBrush(Color.Black);
            // NoWrap keeps the title on one line. Near/Center left-aligns it and centres it
            // vertically in the 14-pixel title rectangle.
            strFormatTitle = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            fontTextTitle = SystemFonts.DefaultFont;

            brushTextLogicalNo = new SolidBrush(Color.LightGray);
            brushTextLogicalNoShaddow = new SolidBrush(Color.Black);
            // Ordered from largest to smallest. DrawCameoLogicalNumber uses the first font that
            // fits, so this order decides the chosen size. If even 5pt is too big, no number is
            // drawn.
            fontTextLogicalNo = new Font[] {
                    new Font(FontFamily.GenericSansSerif, 70f),
                    new Font(FontFamily.GenericSansSerif, 60f),
                    new Font(FontFamily.GenericSansSerif, 50f),
                    new Font(FontFamily.GenericSansSerif, 40f),
                    new Font(FontFamily.GenericSansSerif, 30f),
                    new Font(FontFamily.GenericSansSerif, 25f),
                    new Font(FontFamily.GenericSansSerif, 20f),
                    new Font(FontFamily.GenericSansSerif, 15f),
                    new Font(FontFamily.GenericSansSerif, 12f),
                    new Font(FontFamily.GenericSansSerif, 11f),
                    new Font(FontFamily.GenericSansSerif, 10f),
                    new Font(FontFamily.GenericSansSerif, 9f),
                    new Font(FontFamily.GenericSansSerif, 8f),
                    new Font(FontFamily.GenericSansSerif, 7f),
                    new Font(FontFamily.GenericSansSerif, 6f),
                    new Font(FontFamily.GenericSansSerif, 5f) };
            // Centred both ways, so drawing at a point puts the text's centre on that point. This
            // is what the shadow offset relies on.
            strFormatLogicalNo = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        }

        private bool Disposed { get; set; }

        /// <summary>
        /// Disposes and nulls each owned GDI object. The flag is set in finally even if a Dispose
        /// call throws, so later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    if (brushCameoDisconnected != null)
                    {
                        brushCameoDisconnected.Dispose();
                        brushCameoDisconnected = null;
                    }

                    if (brushCameoDisconnectedOnFailure != null)
                    {
                        brushCameoDisconnectedOnFailure.Dispose();
                        brushCameoDisconnectedOnFailure = null;
                    }

                    if (brushCameoTitle != null)
                    {
                        brushCameoTitle.Dispose();
                        brushCameoTitle = null;
                    }

                    if (brushLogicalNoBackground != null)
                    {
                        brushLogicalNoBackground.Dispose();
                        brushLogicalNoBackground = null;
                    }

                    if (brushBlack != null)
                    {
                        brushBlack.Dispose();
                        brushBlack = null;
                    }

                    if (penCameoBorder1 != null)
                    {
                        penCameoBorder1.Dispose();
                        penCameoBorder1 = null;
                    }

                    if (penCameoBorder2 != null)
                    {
                        penCameoBorder2.Dispose();
                        penCameoBorder2 = null;
                    }

                    if (brushCameoConnected != null)
                    {
                        brushCameoConnected.Dispose();
                        brushCameoConnected = null;
                    }

                    if (brushTextTitle != null)
                    {
                        brushTextTitle.Dispose();
                        brushTextTitle = null;
                    }

                    if (brushTextLogicalNo != null)
                    {
                        brushTextLogicalNo.Dispose();
                        brushTextLogicalNo = null;
                    }

                    if (brushTextLogicalNoShaddow != null)
                    {
                        brushTextLogicalNoShaddow.Dispose();
                        brushTextLogicalNoShaddow = null;
                    }

                    if (strFormatTitle != null)
                    {
                        strFormatTitle.Dispose();
                        strFormatTitle = null;
                    }

                    if (strFormatLogicalNo != null)
                    {
                        strFormatLogicalNo.Dispose();
                        strFormatLogicalNo = null;
                    }

                    if (fontTextLogicalNo != null)
                    {
                        // Each font in the array is released before the array is dropped.
                        foreach (var item in fontTextLogicalNo)
                        {
                            item.Dispose();
                        }
                        fontTextLogicalNo = null;
                    }
                }
            }
            finally
            {
                Disposed = true;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds all three gradient brushes together when the height grows, or when it shrinks
        /// by two or more. A width change alone does not trigger a rebuild.
        /// </summary>
        private void CalculateGradientBrush(Point currentGradientDimension)
        {
            // Example: brushes built for height 100. Height 99 keeps them, 98 rebuilds, and 101
            // rebuilds.
            if (currentGradientDimension.Y > gradientDimension.Y ||
                currentGradientDimension.Y < gradientDimension.Y - 1)
            {
                gradientDimension.X = currentGradientDimension.X;
                gradientDimension.Y = currentGradientDimension.Y;

                // Old brushes are disposed before replacement, since each holds a native GDI+
                // handle.
                if (brushCameoConnected != null)
                {
                    brushCameoConnected.Dispose();
                    brushCameoConnected = null;
                }

                if (brushCameoDisconnected != null)
                {
                    brushCameoDisconnected.Dispose();
                    brushCameoDisconnected = null;
                }

                if (brushCameoDisconnectedOnFailure != null)
                {
                    brushCameoDisconnectedOnFailure.Dispose();
                    brushCameoDisconnectedOnFailure = null;
                }

                // Start and end share x = width/2, so the colour varies only with y. It runs from
                // the first colour at y 0 to the second at y = height.
                brushCameoConnected = new LinearGradientBrush(new Point(gradientDimension.X / 2, 0),
                                                              new Point(gradientDimension.X / 2, gradientDimension.Y),
                                                              Color.FromArgb(MonitorWallConstants.ColorCameoConnected1Red, MonitorWallConstants.ColorCameoConnected1Green, MonitorWallConstants.ColorCameoConnected1Blue),
                                                              Color.FromArgb(MonitorWallConstants.ColorCameoConnected2Red, MonitorWallConstants.ColorCameoConnected2Green, MonitorWallConstants.ColorCameoConnected2Blue));

                brushCameoDisconnected = new LinearGradientBrush(new Point(gradientDimension.X / 2, 0),
                                                                 new Point(gradientDimension.X / 2, gradientDimension.Y),
                                                                 Color.FromArgb(MonitorWallConstants.ColorCameoDisconnected1Red, MonitorWallConstants.ColorCameoDisconnected1Green, MonitorWallConstants.ColorCameoDisconnected1Blue),
                                                                 Color.FromArgb(MonitorWallConstants.ColorCameoDisconnected2Red, MonitorWallConstants.ColorCameoDisconnected2Green, MonitorWallConstants.ColorCameoDisconnected2Blue));

                brushCameoDisconnectedOnFailure = new LinearGradientBrush(new Point(gradientDimension.X / 2, 0),
                                                                          new Point(gradientDimension.X / 2, gradientDimension.Y),
                                                                          Color.FromArgb(MonitorWallConstants.ColorCameoDisconnectedOnFailure1Red, MonitorWallConstants.ColorCameoDisconnectedOnFailure1Green, MonitorWallConstants.ColorCameoDisconnectedOnFailure1Blue),
                                                                          Color.FromArgb(MonitorWallConstants.ColorCameoDisconnectedOnFailure2Red, MonitorWallConstants.ColorCameoDisconnectedOnFailure2Green, MonitorWallConstants.ColorCameoDisconnectedOnFailure2Blue));
            }
        }
        #endregion


        /// <summary>
        /// Uses the shared title font, black brush and format.
        /// </summary>
        internal void DrawCameoTitleText(Graphics graphics, Rectangle rectCameo, int offsetX, string outputText)
        {
            DrawCameoTitleText(graphics, rectCameo, offsetX, outputText, fontTextTitle, brushTextTitle, strFormatTitle);
        }

        private static void DrawCameoTitleText(Graphics graphics, Rectangle rectCameo, int offsetX, string outputText, Font textFont, Brush textBrush, StringFormat strFormat)
        {
            if (!String.IsNullOrEmpty(outputText))
            {
                // Text starts 1 pixel inside the cell plus offsetX and keeps a 1-pixel right
                // margin. Its height of 14 fits inside the 15-pixel bar filled by DrawCameoBorder.
                // Example: cell at (10,20), width 200, offset 3 gives a rectangle of
                // (14,21,195,14). Null or empty text draws nothing.
                var rect = new Rectangle(rectCameo.X + offsetX + 1,
                                         rectCameo.Y + 1,
                                         rectCameo.Width - offsetX - 2,
                                         14);

                graphics.DrawString(outputText, textFont, textBrush, rect, strFormat);
            }
        }

        /// <summary>
        /// Rebuilds the gradients for this cell size first, then picks the background. Connecting
        /// and Disconnecting use the connected gradient. Connected uses black when a video image
        /// covers the area, and the connected gradient otherwise. DisconnectedOnFailure has its own
        /// gradient. Disconnected and any unlisted state keep the disconnected gradient set below.
        /// </summary>
        internal void DrawCameoContent(Graphics graphics, Rectangle rectCameo, CameraInfo.CameoConnection.ConnectionState state, Image image, Image overlayImage, Image waitSymbol)
        {
            CalculateGradientBrush(new Point(rectCameo.Width, rectCameo.Height));

            Brush brush = brushCameoDisconnected;
            switch (state)
            {
                case CameraInfo.CameoConnection.ConnectionState.Connecting:
                    brush = brushCameoConnected;
                    break;
                case CameraInfo.CameoConnection.ConnectionState.Disconnecting:
                    brush = brushCameoConnected;
                    break;
                case CameraInfo.CameoConnection.ConnectionState.Connected:
                    brush = (image != null) ? brushBlack : brushCameoConnected;
                    break;
                case CameraInfo.CameoConnection.ConnectionState.Disconnected:
                    brush = brushCameoDisconnected;
                    break;
                case CameraInfo.CameoConnection.ConnectionState.DisconnectedOnFailure:
                    brush = brushCameoDisconnectedOnFailure;
                    break;
            }
            // Layers are drawn in order, each over the last: background with image, then overlay,
            // then wait symbol.
            DrawCameoContent(graphics, rectCameo, brush, image, true, true);

            if (overlayImage != null)
            {
                // A null brush keeps the background and image already drawn from being painted
                // over.
                DrawCameoContent(graphics, rectCameo, null, overlayImage, true, true);
            }

            if (waitSymbol != null)
            {
                // No stretch and no centring: the symbol keeps its natural size at the top-left of
                // the content area. It is scaled down only if it is larger than the area.
                DrawCameoContent(graphics, rectCameo, null, waitSymbol, false, false);
            }
        }

        private static void DrawCameoContent(Graphics graphics, Rectangle rectCameo, Brush brush, Image image, bool stretchImage, bool centerImage)
        {
            // Content area excludes CellBorder on the left, right and bottom, and CellTopBorder at
            // the top, where the title bar sits.
            var rect = new Rectangle(rectCameo.X + MonitorWallConstants.CellBorder,
                                     rectCameo.Y + MonitorWallConstants.CellTopBorder,
                                     rectCameo.Width - MonitorWallConstants.CellBorder - MonitorWallConstants.CellBorder,
                                     rectCameo.Height - MonitorWallConstants.CellTopBorder - MonitorWallConstants.CellBorder);

            if (brush != null)
            {
                graphics.FillRectangle(brush, rect);
            }

            // Zero-sized images are skipped, which also keeps the width used as a divisor below
            // nonzero.
            if (image != null && image.Width > 0 && image.Height > 0)
            {
                var rectImage = new Rectangle(rect.X, rect.Y, image.Width, image.Height);

                // Scaling happens when the image does not fit or stretching is asked for;
                // otherwise it keeps its natural size. The condition that follows compares aspect
                // ratios by cross-multiplying, with no division. An image relatively taller than
                // the area is fitted to the height, otherwise to the width.
                if (image.Width > rect.Width || image.Height > rect.Height || stretchImage)
                {
                    // Calculate drawing dimension
                    if ((image.Height * rect.Width) > (image.Width * rect.Height))
                    {
                        // Example: image 400x300 in area 200x100. 300*200 > 400*100, so factor =
                        // 0.75, height = 100 and width = 133. After centring, the image is offset
                        // 33 pixels in x.
                        float factor = rectImage.Height / (float)rectImage.Width;
                        rectImage.Height = rect.Height;
                        rectImage.Width = (int)(rect.Height / factor);
                        // A width within 2 pixels of the area, or above it after rounding, snaps
                        // to the full width. This fills the area at the cost of a slight
                        // distortion.
                        if (rectImage.Width > rect.Width - 2)
                        {
                            rectImage.Width = rect.Width;
                        }
                    }
                    else
                    {
                        // Example: image 400x100 in area 200x100. Factor = 0.25, so width = 200
                        // and height = 50, and centring offsets it by 25 in y.
                        float factor = rectImage.Height / (float)rectImage.Width;
                        rectImage.Width = rect.Width;
                        rectImage.Height = (int)(rect.Width * factor);
                    }

                    // Same snapping for height, applied after either branch.
                    if (rectImage.Height > rect.Height - 2)
                    {
                        rectImage.Height = rect.Height;
                    }
                }

                if (!centerImage)
                {
                    rectImage.X = rect.X;
                    rectImage.Y = rect.Y;
                }
                else
                {
                    rectImage.X = rect.X + (rect.Width - rectImage.Width) / 2;
                    rectImage.Y = rect.Y + (rect.Height - rectImage.Height) / 2;

                    // Keeps the top-left corner inside the area when the image is wider or taller
                    // than it; the overflow then extends right and down.
                    if (rectImage.X < rect.X)
                    {
                        rectImage.X = rect.X;
                    }

                    if (rectImage.Y < rect.Y)
                    {
                        rectImage.Y = rect.Y;
                    }
                }

                // DrawImage scales the image into rectImage.
                graphics.DrawImage(image, rectImage);
            }
        }

        internal void DrawCameoBorder(Graphics graphics, Rectangle rectCameo)
        {
            DrawCameoBorder(graphics, rectCameo, brushCameoTitle, penCameoBorder1, penCameoBorder2);
        }

        private static void DrawCameoBorder(Graphics graphics, Rectangle rectCameo, SolidBrush brushTitle, Pen penBorder1, Pen penBorder2)
        {
            // Title bar is 15 pixels tall, inset 1 pixel from the left, right and top edges.
            graphics.FillRectangle(brushTitle, rectCameo.X + 1, rectCameo.Y + 1, rectCameo.Width - 2, 15);

            // The first pen draws the left and top edges, from the bottom-left up and across. The
            // second pen draws the bottom and right edges. The -1 offsets keep 1-pixel lines
            // inside the rectangle.
            graphics.DrawLines(penBorder1, new Point[] { new Point(rectCameo.X, rectCameo.Y + rectCameo.Height - 1),
                                                            new Point(rectCameo.X, rectCameo.Y),
                                                            new Point(rectCameo.X + rectCameo.Width - 2, rectCameo.Y) });

            graphics.DrawLines(penBorder2, new Point[] { new Point(rectCameo.X+1, rectCameo.Y + rectCameo.Height - 1),
                                                            new Point(rectCameo.X + rectCameo.Width - 1, rectCameo.Y + rectCameo.Height - 1),
                                                            new Point(rectCameo.X + rectCameo.Width - 1,rectCameo.Y) });
        }

        /// <summary>
        /// Draws the icon at natural size 2 pixels in from the left, at the cell top. It returns
        /// the title-text offset: 3 without an icon, or 3 plus the icon width. Example: a 16-pixel
        /// icon returns 19, so the text starts at X+20.
        /// </summary>
        internal static int DrawCameoTitleIcon(Graphics graphics, Rectangle rectCameo, Image imageIcon)
        {
            int outputTextOffsetX = 3;

            if (imageIcon != null)
            {
                var x = rectCameo.X + 1 + 1;
                var y = rectCameo.Y;
                graphics.DrawImage(imageIcon, x, y, imageIcon.Width, imageIcon.Height);

                outputTextOffsetX += imageIcon.Width;
            }

            return outputTextOffsetX;
        }

        internal void DrawCameoLogicalNumber(Graphics graphics, Rectangle rectCameo, String outputText)
        {
            if (!String.IsNullOrEmpty(outputText))
            {
                var rectCameoContent = new Rectangle(rectCameo.X + MonitorWallConstants.CellBorder,
                                         rectCameo.Y + MonitorWallConstants.CellTopBorder,
                                         rectCameo.Width - MonitorWallConstants.CellBorder - MonitorWallConstants.CellBorder,
                                         rectCameo.Height - MonitorWallConstants.CellTopBorder - MonitorWallConstants.CellBorder);

                // The number's band starts at LogicalNumberYPosPercentages of the content height
                // and is LogicalNumberHeightPercentages tall, inset 1 pixel on each side.
                var rect = new Rectangle(rectCameoContent.X + 1,
                                         rectCameoContent.Y + (int)(rectCameoContent.Height * MonitorWallConstants.LogicalNumberYPosPercentages),
                                         rectCameoContent.Width - 2,
                                         (int)(rectCameoContent.Height * MonitorWallConstants.LogicalNumberHeightPercentages));

                // Integer division places the centre on a whole pixel.
                var pointCenter = new PointF(rect.X + rect.Width / 2,
                                             rect.Y + rect.Height / 2);

                // try every font
                foreach (var font in fontTextLogicalNo)
                {
                    // Measures the text in this font and builds its box centred on pointCenter.
                    // The first font whose box fits the band in both width and height is used.
                    SizeF size = graphics.MeasureString(outputText, font, new PointF(rect.X, rect.Y), strFormatLogicalNo);
                    var textRect = new Rectangle((int)(pointCenter.X - size.Width / 2), (int)(pointCenter.Y - size.Height / 2), (int)size.Width, (int)size.Height);
                    if (textRect.Width <= rect.Width && textRect.Height <= rect.Height)
                    {
                        // Draws a translucent box sized to the text, then a black copy offset 1
                        // pixel right and down as a shadow, then the light grey text on top.
                        graphics.FillRectangle(brushLogicalNoBackground, textRect);

                        var pointShaddow = new PointF((pointCenter.X + 1), (pointCenter.Y + 1));
                        graphics.DrawString(outputText, font, brushTextLogicalNoShaddow, pointShaddow, strFormatLogicalNo);
                        graphics.DrawString(outputText, font, brushTextLogicalNo, pointCenter, strFormatLogicalNo);
                        // Stops at the first fitting font, so smaller fonts are never tried.
                        return;
                    }
                }
            }
        }
    }
}
