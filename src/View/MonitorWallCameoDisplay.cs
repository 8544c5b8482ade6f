/*
 * Paints the parts of one camera cell with GDI+: a two-colour border and title bar, a title icon
 * and text, a background chosen from the connection state with the video image, overlay and wait
 * symbol drawn over it, and a large centred logical number. The instance owns every brush, pen,
 * font and string format it creates and frees them in Dispose. The three gradient brushes are not
 * made in the constructor. CalculateGradientBrush builds them on the first DrawCameoContent call
 * and rebuilds them when the cell height changes, so they are state shared between calls. The
 * internal wrappers pass the cached objects to static drawing routines that hold no state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using CameraInfo = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.View
{
    /// <summary>
    /// Container class to hold image drawing helpers
    /// </summary>
    internal sealed class MonitorWallCameoDisplay : IDisposable
    {
        #region Private Fields

        // Cameo graphics
        private LinearGradientBrush brushCameoConnected;
        private LinearGradientBrush brushCameoDisconnected;
        private LinearGradientBrush brushCameoDisconnectedOnFailure;
        /// <summary>
        /// Fills the 15-pixel title bar in DrawCameoBorder.
        /// </summary>
        private SolidBrush brushCameoTitle;
        /// <summary>
        /// penCameoBorder1 draws the left and top edges, and penCameoBorder2 draws the bottom and
        /// right edges.
        /// </summary>
        private Pen penCameoBorder1;
        private Pen penCameoBorder2;

        /// <summary>
        /// Width and height the gradient brushes were last built for. Because it starts at (1, 1),
        /// the first cell taller than one pixel triggers the first build.
        /// </summary>
        private Point gradientDimension = new Point(1, 1);

        // Cameo text graphics
        private Brush brushTextTitle;
        /// <summary>
        /// Set once in the constructor from SystemFonts.DefaultFont and used for every title.
        /// </summary>
        private readonly Font fontTextTitle;
        private StringFormat strFormatTitle;

        // Logical cameo text graphics
        private SolidBrush brushLogicalNoBackground;
        /// <summary>
        /// Fills the content area of a connected cell that has an image, so any area the centred
        /// image leaves uncovered is black.
        /// </summary>
        private SolidBrush brushBlack;
        private Brush brushTextLogicalNo;
        private Brush brushTextLogicalNoShaddow;
        /// <summary>
        /// Candidate sizes for the logical number, from largest to smallest. DrawCameoLogicalNumber
        /// draws with the first size that fits, so this order decides which size is used.
        /// </summary>
        private Font[] fontTextLogicalNo;
        private StringFormat strFormatLogicalNo;

        #endregion

        #region Internal Constructors

        /// <summary>
        /// Creates every fixed brush, pen, font and format up front; the gradient brushes stay null
        /// until a cell size is known.
        /// </summary>
        internal MonitorWallCameoDisplay()
        {
            // Static cameo graphics
            this.brushCameoConnected = null;
            this.brushCameoDisconnected = null;
            this.brushCameoDisconnectedOnFailure = null;
            this.brushCameoTitle = new SolidBrush(Color.FromArgb(MonitorWallConstants.ColorCameoTitleRed, MonitorWallConstants.ColorCameoTitleGreen, MonitorWallConstants.ColorCameoTitleBlue));
            // Gray with alpha 50, filled as a translucent box behind the logical number text.
            this.brushLogicalNoBackground = new SolidBrush(Color.FromArgb(50, Color.Gray));
            this.brushBlack = new SolidBrush(Color.Black);
            this.penCameoBorder1 = new Pen(Color.FromArgb(MonitorWallConstants.Color1CameoBorderRed, MonitorWallConstants.Color1CameoBorderGreen, MonitorWallConstants.Color1CameoBorderBlue), 1.0F);
            this.penCameoBorder2 = new Pen(Color.FromArgb(MonitorWallConstants.Color2CameoBorderRed, MonitorWallConstants.Color2CameoBorderGreen, MonitorWallConstants.Color2CameoBorderBlue), 1.0F);

            // Static cameo text graphics
            this.brushTextTitle = new SolidBrush(Color.Black);
            this.brushTextLogicalNo = new SolidBrush(Color.LightGray);
            this.brushTextLogicalNoShaddow = new SolidBrush(Color.Black);
            // NoWrap keeps a long title on one line. Near alignment starts it at the box's left
            // edge, and Center aligns it vertically within the 14-pixel text box.
            this.strFormatTitle = new StringFormat(StringFormatFlags.NoWrap)
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center
            };
            this.fontTextTitle = SystemFonts.DefaultFont;
            this.fontTextLogicalNo = new[]
            {
                new Font(FontFamily.GenericSansSerif, 70.0F),
                new Font(FontFamily.GenericSansSerif, 60.0F),
                new Font(FontFamily.GenericSansSerif, 50.0F),
                new Font(FontFamily.GenericSansSerif, 40.0F),
                new Font(FontFamily.GenericSansSerif, 30.0F),
                new Font(FontFamily.GenericSansSerif, 25.0F),
                new Font(FontFamily.GenericSansSerif, 20.0F),
                new Font(FontFamily.GenericSansSerif, 15.0F),
                new Font(FontFamily.GenericSansSerif, 12.0F),
                new Font(FontFamily.GenericSansSerif, 11.0F),
                new Font(FontFamily.GenericSansSerif, 10.0F),
                new Font(FontFamily.GenericSansSerif, 9.0F),
                new Font(FontFamily.GenericSansSerif, 8.0F),
                new Font(FontFamily.GenericSansSerif, 7.0F),
                new Font(FontFamily.GenericSansSerif, 6.0F),
                new Font(FontFamily.GenericSansSerif, 5.0F),
            };
            // Centre alignment on both axes makes the DrawString calls that pass the point mid
            // centre the text on that point rather than start it there.
            this.strFormatLogicalNo = new StringFormat(StringFormatFlags.NoWrap)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
        }

        #endregion

        /// <summary>
        /// true if the instance has aleady been disposed of
        /// </summary>
        private bool Disposed { get; set; }

        #region IDisposable Members

        /// <summary>       
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            // Disposed is set in the finally block, so it is set whether or not one of the Dispose
            // calls throws, and any later call skips the whole block.
            try
            {
                if (!this.Disposed)
                {
                    // Each object is disposed once and its field set to null. The null checks also
                    // cover objects never created, such as the gradient brushes before the first
                    // draw.
                    if (this.brushCameoDisconnected != null)
                    {
                        this.brushCameoDisconnected.Dispose();
                        this.brushCameoDisconnected = null;
                    }
                    if (this.brushCameoDisconnectedOnFailure != null)
                    {
                        this.brushCameoDisconnectedOnFailure.Dispose();
                        this.brushCameoDisconnectedOnFailure = null;
                    }
                    if (this.brushCameoTitle != null)
                    {
                        this.brushCameoTitle.Dispose();
                        this.brushCameoTitle = null;
                    }
                    if (this.brushLogicalNoBackground != null)
                    {
                        this.brushLogicalNoBackground.Dispose();
                        this.brushLogicalNoBackground = null;
                    }
                    if (this.brushBlack != null)
                    {
                        this.brushBlack.Dispose();
                        this.brushBlack = null;
                    }
                    if (penCameoBorder1 != null) 
                    {
                        penCameoBorder1.Dispose();
                        this.penCameoBorder1 = null;
                    }
                    if (penCameoBorder2 != null) 
                    {
                        penCameoBorder2.Dispose();
                        this.penCameoBorder2 = null;
                    }
                    if (brushCameoConnected != null)
                    {
                        this.brushCameoConnected.Dispose();
                        this.brushCameoConnected = null;
                    }
                    if (this.brushTextTitle != null)
                    {
                        this.brushTextTitle.Dispose();
                        this.brushTextTitle = null;
                    }
                    if (this.brushTextLogicalNo != null)
                    {
                        this.brushTextLogicalNo.Dispose();
                        this.brushTextLogicalNo = null;
                    }
                    if (this.brushTextLogicalNoShaddow != null)
                    {
                        this.brushTextLogicalNoShaddow.Dispose();
                        this.brushTextLogicalNoShaddow = null;
                    }
                    if (this.strFormatTitle != null)
                    {
                        this.strFormatTitle.Dispose();
                        this.strFormatTitle = null;
                    }
                    if (this.strFormatLogicalNo != null)
                    {
                        this.strFormatLogicalNo.Dispose();
                        this.strFormatLogicalNo = null;
                    }
                    // Disposes every font in the size list before dropping the array.
                    if (this.fontTextLogicalNo != null)
                    {
                        foreach (Font f in this.fontTextLogicalNo)
                        {
                            f.Dispose();
                        }
                        this.fontTextLogicalNo = null;
                    }
                }
            }
            finally
            {
                this.Disposed = true;
            }
        }

        #endregion

        #region Internal Methods

        #region General

        /// <summary>
        /// Calculate sizes of brushes
        /// </summary>
        /// <param name="currentGradientDimension">dimensions</param>
        private void CalculateGradientBrush(Point currentGradientDimension)
        {
            // Rebuilds only when the new height is larger than the stored one or at least two
            // pixels smaller. For a stored height of 100, a height of 99 keeps the brushes, while
            // 98 or 101 rebuilds them. A change of width alone never triggers a rebuild, so X
            // keeps the value from the last rebuild.
            if (currentGradientDimension.Y > this.gradientDimension.Y ||
                    currentGradientDimension.Y < this.gradientDimension.Y - 1)
            {
                this.gradientDimension.X = currentGradientDimension.X;
                this.gradientDimension.Y = currentGradientDimension.Y;

                // Each old brush is disposed before it is replaced, so its GDI+ resources are
                // released right away.
                if (this.brushCameoConnected != null)
                {
                    this.brushCameoConnected.Dispose();
                    this.brushCameoConnected = null;
                }
                if (this.brushCameoDisconnected != null)
                {
                    this.brushCameoDisconnected.Dispose();
                    this.brushCameoDisconnected = null;
                }
                if (this.brushCameoDisconnectedOnFailure != null)
                {
                    this.brushCameoDisconnectedOnFailure.Dispose();
                    this.brushCameoDisconnectedOnFailure = null;
                }

                // Each gradient runs vertically at the horizontal middle from y = 0 to y = height
                // and blends the two colours of its state. The brush coordinates start at zero and
                // do not include the cell's position.
                this.brushCameoConnected = new LinearGradientBrush(new Point(this.gradientDimension.X / 2, 0), 
                    new Point(this.gradientDimension.X / 2, this.gradientDimension.Y), Color.FromArgb(MonitorWallConstants.ColorCameoConnected1Red, MonitorWallConstants.ColorCameoConnected1Green, MonitorWallConstants.ColorCameoConnected1Blue), 
                    Color.FromArgb(MonitorWallConstants.ColorCameoConnected2Red, MonitorWallConstants.ColorCameoConnected2Green, MonitorWallConstants.ColorCameoConnected2Blue));
                this.brushCameoDisconnected = new LinearGradientBrush(new Point(this.gradientDimension.X / 2, 0), 
                    new Point(this.gradientDimension.X / 2, this.gradientDimension.Y), Color.FromArgb(MonitorWallConstants.ColorCameoDisconnected1Red, MonitorWallConstants.ColorCameoDisconnected1Green, MonitorWallConstants.ColorCameoDisconnected1Blue),
                    Color.FromArgb(MonitorWallConstants.ColorCameoDisconnected2Red, MonitorWallConstants.ColorCameoDisconnected2Green, MonitorWallConstants.ColorCameoDisconnected2Blue));
                this.brushCameoDisconnectedOnFailure = new LinearGradientBrush(new Point(this.gradientDimension.X / 2, 0),
                    new Point(this.gradientDimension.X/ 2, this.gradientDimension.Y), Color.FromArgb(MonitorWallConstants.ColorCameoDisconnectedOnFailure1Red, MonitorWallConstants.ColorCameoDisconnectedOnFailure1Green, MonitorWallConstants.ColorCameoDisconnectedOnFailure1Blue), 
                    Color.FromArgb(MonitorWallConstants.ColorCameoDisconnectedOnFailure2Red, MonitorWallConstants.ColorCameoDisconnectedOnFailure2Green, MonitorWallConstants.ColorCameoDisconnectedOnFailure2Blue));
            }
        }

        #endregion

        #region Title Text

        /// <summary>
        /// Draws the cameo title text to cameo_display using gdi
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">drawing area</param>
        /// <param name="offsetX">title x offset</param>
        /// <param name="outputText">text to be drawn</param>
        internal void DrawCameoTitleText(Graphics graphics, Rectangle rectCameo, int offsetX, string outputText) 
        {
            // Uses the cached default font, the black brush and the left-aligned no-wrap format.
            DrawCameoTitleText(graphics, rectCameo, offsetX, outputText, this.fontTextTitle,
                this.brushTextTitle, this.strFormatTitle);
        }

        /// <summary>
        /// Draws the cameo title text to cameo_display using gdi
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">drawing area</param>
        /// <param name="offsetX">title x offset</param>
        /// <param name="outputText">text to be drawn</param>
        /// <param name="textFont">text font</param>
        /// <param name="textBrush">brush to draw the text</param>
        /// <param name="strFormat">text alignment</param>
        private static void DrawCameoTitleText(Graphics graphics, Rectangle rectCameo, int offsetX, string outputText, 
            Font textFont, Brush textBrush, StringFormat strFormat)
        {
            // Null or empty text draws nothing.
            if (!string.IsNullOrEmpty(outputText))
            {
                // The box starts one pixel inside the cell plus offsetX, so it loses offsetX + 2
                // pixels of width. It is 14 pixels high, which lies within the 15-pixel bar filled
                // by DrawCameoBorder. Example: a cell at x 10 with width 200 and offsetX 19 gives
                // a box at x 30 with width 179.
                var r = new Rectangle(rectCameo.X + offsetX + 1, rectCameo.Y + 1, rectCameo.Width - offsetX - 2, 
                    14);
                graphics.DrawString(outputText, textFont, textBrush, r, strFormat);
            }
        }

        #endregion

        #region Content

        /// <summary>
        /// Draw the cameo content to the cameo_display using gdi
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">Cameo rect</param>
        /// <param name="state">camera state</param>
        /// <param name="image">video content image</param>
        /// <param name="overlayImage">overlayimage</param>
        /// <param name="waitSymbol">symbol visualizing connection time </param>
        internal void DrawCameoContent(Graphics graphics, Rectangle rectCameo, CameraInfo.CameoConnection.ConnectionState state,
            Image image, Image overlayImage, Image waitSymbol)
        {
            // Recalculate gradient fill rect
            this.CalculateGradientBrush(new Point(rectCameo.Width, rectCameo.Height));

            // Disconnected is the fallback for any state not listed below. If no cell taller than
            // one pixel has been drawn yet, the gradient brushes are still null and no background
            // is filled.
            Brush brush = this.brushCameoDisconnected;

            switch (state)
            {
                // Both transitional states share the connected gradient.
                case CameraInfo.CameoConnection.ConnectionState.Connecting:
                case CameraInfo.CameoConnection.ConnectionState.Disconnecting:
                    brush = this.brushCameoConnected;
                    break;

                case CameraInfo.CameoConnection.ConnectionState.Connected:
                    // With a frame to show, the background is solid black; without a frame, the
                    // connected gradient is shown.
                    brush = (image != null) ? this.brushBlack : this.brushCameoConnected;
                    break;

                case CameraInfo.CameoConnection.ConnectionState.Disconnected:
                    brush = this.brushCameoDisconnected;
                    break;

                case CameraInfo.CameoConnection.ConnectionState.DisconnectedOnFailure:
                    brush = this.brushCameoDisconnectedOnFailure;
                    break;
            }

            // Draw background
            DrawCameoContent(graphics, rectCameo, brush, image, true, true);
            
            // Draw overlay
            if (overlayImage != null)
            {
                // The overlay gets no background fill and is stretched and centred like the video
                // image, so both get the same size and position when their aspect ratios match.
                DrawCameoContent(graphics, rectCameo, null, overlayImage, true, true);
            }

            // Draw waitsymbol
            if (waitSymbol != null)
            {
                // The wait symbol keeps its own size unless it is larger than the content area,
                // and it sits at the content area's top-left corner.
                DrawCameoContent(graphics, rectCameo, null, waitSymbol, false, false);
            }
        }

        /// <summary>
        /// Draw the cameo content to the cameo_display using gdi
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">Cameo rect</param>
        /// <param name="brush">Brush to paint backround</param>
        /// <param name="image">Cameo image</param>
        /// <param name="stretchImage">Resize image to fit</param>
        /// <param name="centerImage">Center image</param>
        private static void DrawCameoContent(Graphics graphics, Rectangle rectCameo, Brush brush, Image image,
            bool stretchImage, bool centerImage)
        {
            // The content area is the cell inset by CellBorder on the left, right and bottom, and
            // by CellTopBorder at the top.
            var rect = new Rectangle(rectCameo.X + MonitorWallConstants.CellBorder, rectCameo.Y + MonitorWallConstants.CellTopBorder, 
                rectCameo.Width - MonitorWallConstants.CellBorder - MonitorWallConstants.CellBorder, rectCameo.Height - MonitorWallConstants.CellTopBorder - MonitorWallConstants.CellBorder);

            // A null brush skips the fill, which is how the overlay and wait symbol are drawn over
            // what is already there.
            if (brush != null)
            {
                graphics.FillRectangle(brush, rect);
            }

            // Images with zero width or height are skipped, which also keeps the ratio
            // calculations below from dividing by zero.
            if (image != null && image.Width > 0 && image.Height > 0)
            {
                // Starts at native size at the content area's corner. This is what gets drawn when
                // the image fits and stretching is off.
                var rectImage = new Rectangle(rect.X, rect.Y, image.Width, image.Height);

                if (image.Width > rect.Width || image.Height > rect.Height || stretchImage) // resize
                {
                    // Compares aspect ratios by cross-multiplying in long, which avoids both
                    // division and int overflow. The test is true when the image is relatively
                    // taller than the area, so height is the limiting side. Example: a 200x100
                    // area and a 400x400 image give 80000 > 40000, so the image becomes 100x100.
                    if ((long)image.Height * rect.Width > (long)image.Width * rect.Height)
                    {
                        // limit by image height
                        var ratio = (float)rectImage.Height / rectImage.Width;
                        rectImage.Height = rect.Height;
                        rectImage.Width = (int)(rect.Height / ratio);

                        // Any computed width of at least the area width minus one is set to
                        // exactly the area width.
                        if (rectImage.Width > rect.Width - 2)
                        {
                            rectImage.Width = rect.Width;
                        }
                    }
                    else
                    {
                        // limit by image width
                        var ratio = (float)rectImage.Height / rectImage.Width;
                        // Width-limited case: the image fills the area width and the height
                        // follows the ratio. Example: a 200x100 area and a 400x100 image give
                        // ratio 0.25, so the image becomes 200x50.
                        rectImage.Width = rect.Width;
                        rectImage.Height = (int)(rect.Width * ratio);
                    }

                    // Applies the same rule to the height in both branches: any height of at least
                    // the area height minus one becomes exactly the area height.
                    if (rectImage.Height > rect.Height - 2)
                    {
                        rectImage.Height = rect.Height;
                    }
                }

                // Without centring, the image origin is the content area's top-left corner,
                // whatever its size.
                if (!centerImage) // align top left
                {
                    rectImage.X = rect.X;
                    rectImage.Y = rect.Y;
                }
                else // center
                {
                    // Example: a 200x50 image in a 200x100 area starting at y 30 is placed at y 30
                    // + 25 = 55.
                    rectImage.X = rect.X + (rect.Width - rectImage.Width) / 2;
                    rectImage.Y = rect.Y + (rect.Height - rectImage.Height) / 2;

                    // These clamps keep the origin from moving left of or above the area when the
                    // image is larger than it, so any excess extends to the right and bottom.
                    if (rectImage.X < rect.X)
                    {
                        rectImage.X = rect.X;
                    }
                    if (rectImage.Y < rect.Y)
                    {
                        rectImage.Y = rect.Y;
                    }
                }

                // DrawImage scales the image to the size held in rectImage.
                graphics.DrawImage(image, rectImage);
            }
        }
        #endregion

        #region Cameo Border

        /// <summary>
        /// Draws the cameo border
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">Cameo rect</param>
        internal void DrawCameoBorder(Graphics graphics, Rectangle rectCameo) 
        {
            // Passes the cached title brush and both border pens.
            DrawCameoBorder(graphics, rectCameo, this.brushCameoTitle, this.penCameoBorder1, this.penCameoBorder2);
        }

        /// <summary>
        /// Draws the cameo border
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">Cameo rect</param>
        /// <param name="brushTitle">Brush for drawing the title bar</param>
        /// <param name="penBorder1">Pen 1 for drawing the border</param>
        /// <param name="penBorder2">Pen 2 for drawing the border</param>
        private static void DrawCameoBorder(Graphics graphics, Rectangle rectCameo, 
            SolidBrush brushTitle, Pen penBorder1, Pen penBorder2)
        {
            // The title bar is 15 pixels high and inset one pixel from the left, top and right
            // edges. It lies under the 14-pixel text box used by DrawCameoTitleText.
            graphics.FillRectangle(brushTitle, rectCameo.X + 1, rectCameo.Y + 1, rectCameo.Width - 2, 
                15);

            // The first pen draws a polyline up the left edge and along the top edge, stopping two
            // pixels short of the right end.
            var points = new[]
            {
                new Point(rectCameo.X, rectCameo.Y + rectCameo.Height - 1),
                new Point(rectCameo.X, rectCameo.Y),
                new Point(rectCameo.X + rectCameo.Width - 2, rectCameo.Y)
            };
            graphics.DrawLines(penBorder1, points);

            // The second pen draws along the bottom edge, starting one pixel in, and then up the
            // right edge. The two colours meet at the top-right and bottom-left corners without
            // drawing over each other.
            points = new[]
            {
                new Point(rectCameo.X + 1, rectCameo.Y + rectCameo.Height - 1),
                new Point(rectCameo.X + rectCameo.Width - 1, rectCameo.Y + rectCameo.Height - 1),
                new Point(rectCameo.X + rectCameo.Width - 1, rectCameo.Y)			
            };
            graphics.DrawLines(penBorder2, points);
        }
        #endregion

        #region Cameo Title Icon

        /// <summary>
        /// Draws the cameo title icon
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">Cameo rect</param>
        /// <param name="imageIcon">Icon image</param>
        /// <returns>Width of drawn icon</returns>
        internal static int DrawCameoTitleIcon(Graphics graphics, Rectangle rectCameo, Image imageIcon)
        {
            // A base width of 3 pixels is returned even without an icon.
            int returnWidth = 3;

            if (imageIcon != null)
            {
                // The icon sits two pixels in from the cell's left edge, flush with its top, at
                // native size.
                var ix = rectCameo.X + 1 + 1;
                var iy = rectCameo.Y;

                graphics.DrawImage(imageIcon, ix, iy, imageIcon.Width, imageIcon.Height);

                // Example: a 16-pixel-wide icon makes the method return 19.
                returnWidth += imageIcon.Width;
            }

            return returnWidth;
        }
        #endregion

        #region Logical Number

        /// <summary>
        /// Draws the cameo logical number to cameo_display using gdi
        /// </summary>
        /// <param name="graphics">Graphics to draw to</param>
        /// <param name="rectCameo">Cameo rect</param>
        /// <param name="outputText">text to be drawn</param>
        internal void DrawCameoLogicalNumber(Graphics graphics, Rectangle rectCameo, string outputText)
        {
            // Null or empty text draws nothing.
            if (!string.IsNullOrEmpty(outputText))
            {
                // Uses the same content area as DrawCameoContent. The text band r inside it is
                // placed and sized by two percentage constants applied to the content height, and
                // it is one pixel narrower on each side.
                var rContent = new Rectangle(rectCameo.X + MonitorWallConstants.CellBorder, rectCameo.Y + MonitorWallConstants.CellTopBorder,
                    rectCameo.Width - MonitorWallConstants.CellBorder - MonitorWallConstants.CellBorder, rectCameo.Height - MonitorWallConstants.CellTopBorder - MonitorWallConstants.CellBorder);
                var r = new Rectangle(rContent.X + 1, rContent.Y + (int)(rContent.Height * MonitorWallConstants.LogicalNumberYPosPercentages),
                    rContent.Width - 2, (int)(rContent.Height * MonitorWallConstants.LogicalNumberHeightPercentages));

                // midpoint of r
                var mid = new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);

                // calculate first font that fits
                foreach (var font in this.fontTextLogicalNo)
                {
                    // MeasureString with a point origin measures the single line without a width
                    // limit. mid was computed with integer halves of r's width and height.
                    var size = graphics.MeasureString(outputText, font, new PointF(r.X, r.Y), this.strFormatLogicalNo);

                    // Centres the measured box on mid, and the font is used only if this box fits
                    // within r.
                    var rText = new Rectangle((int)(mid.X - size.Width / 2), (int)(mid.Y - size.Height / 2),
                        (int)(size.Width), (int)(size.Height));
                    // Fonts are tried from 70 down to 5 points, so the largest fitting size wins.
                    // If even 5 points does not fit, nothing is drawn.
                    if (rText.Width <= r.Width && rText.Height <= r.Height)
                    {
                        // draw backround
                        graphics.FillRectangle(this.brushLogicalNoBackground, rText);

                        // draw text shaddow
                        var shaddowPoint = new PointF(mid.X + 1, mid.Y + 1);
                        // The shadow is drawn first, one pixel right and down, so the light gray
                        // text drawn next covers it except along that offset.
                        graphics.DrawString(outputText, font, this.brushTextLogicalNoShaddow, shaddowPoint,
                            this.strFormatLogicalNo);

                        // draw text
                        graphics.DrawString(outputText, font, this.brushTextLogicalNo, mid, this.strFormatLogicalNo);

                        // Stops after the first font that fits, so no smaller size is drawn over
                        // it.
                        return;
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
