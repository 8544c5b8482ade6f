/*
 * Decodes a packed layout index into a grid description: rows, columns, thumbnail count and
 * corner, and a total cameo count capped at a channel limit. Every value is computed once in the
 * constructor from four-bit fields of the index and is read-only afterwards. The orientation
 * helper maps one field to the enum, and ToString returns the stored name.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    internal sealed class Layout
    {
        internal enum ThumbnailOrientation
        {
            NoThumbnails = -1,
            TopLeft = 0,
            BottomLeft = 1,
            BottomRight = 2,
            TopRight = 3
        }

        internal string LayoutName { get; private set; }
        internal uint Rows { get; private set; }
        internal uint Columns { get; private set; }
        internal uint NumberOfCameos { get; private set; }
        internal uint LayoutIndex { get; private set; }
        internal uint NumThumbsDefined { get; private set; }
        internal bool SupportedLayout { get; private set; }
        internal ThumbnailOrientation ThumbsOrientation { get; private set; }

        internal uint NumExtraColumns { get; private set; }
        internal uint MaxChannelCount { get; private set; }


        internal Layout(string layoutName, uint layoutIndex, uint maxChannelCount)
        {
            MaxChannelCount = maxChannelCount;

            // Bits 0–3 give the row count, and the grid starts square. For example, index 0x1223
            // gives 3 rows, 2 thumbnails, orientation 2 and 1 extra column.
            Rows = layoutIndex & 0x0f;
            Columns = Rows;

            NumThumbsDefined = (layoutIndex >> 4) & 0x0f;
            uint thumbsOrientation = (layoutIndex >> 8) & 0x0f;
            ThumbsOrientation = CalculateThumbnailOrientation(thumbsOrientation, NumThumbsDefined);

            // Only layouts with no thumbnails or with bottom-right thumbnails start out as
            // supported.
            SupportedLayout = ((NumThumbsDefined == 0) || (ThumbsOrientation == ThumbnailOrientation.BottomRight));

            // Bits 12–15 give extra columns. Without thumbnails they widen the grid; otherwise
            // they add thumbnails instead.
            NumExtraColumns = (layoutIndex >> 12) & 0x0f;
            uint thumbnailCount = NumThumbsDefined;
            if (thumbnailCount == 0)
            {
                Columns += NumExtraColumns;
            }
            else
            {
                // Each extra column adds one thumbnail per pair of defined thumbnails, rounding
                // up. For 0x1223 this gives 2 + 1 = 3, so the layout has 9 + 3 = 12 cameos.
                thumbnailCount += ((((NumThumbsDefined + 1) / 2) * NumExtraColumns));
            }

            NumberOfCameos = Columns * Rows + thumbnailCount;
            // A thumbnail layout that needs more than the channel limit becomes unsupported, while
            // a plain grid is only clamped on the next line.
            if ((thumbnailCount != 0) && (maxChannelCount < NumberOfCameos))
            {
                SupportedLayout = false;
            }

            NumberOfCameos = (NumberOfCameos <= maxChannelCount) ? NumberOfCameos : maxChannelCount;

            LayoutIndex = layoutIndex;
            // The fallback name uses the column count after extra columns were added, e.g. "4 x
            // 3".
            LayoutName = string.IsNullOrEmpty(layoutName) ? string.Format("{0} x {1}", Columns, Rows) : layoutName;
        }

        private static ThumbnailOrientation CalculateThumbnailOrientation(uint orientation, uint numThumbs)
        {
            ThumbnailOrientation thumbsOrientation = ThumbnailOrientation.NoThumbnails;
            // The orientation field is ignored when no thumbnails are defined, and values above 3
            // also give NoThumbnails.
            if (numThumbs > 0)
            {
                switch (orientation)
                {
                    case 0:
                        // Thumb(s) on top left
                        thumbsOrientation = ThumbnailOrientation.TopLeft;
                        break;
                    case 1:
                        // Thumb(s) on bottom left
                        thumbsOrientation = ThumbnailOrientation.BottomLeft;
                        break;
                    case 2:
                        // Thumb(s) on bottom right
                        thumbsOrientation = ThumbnailOrientation.BottomRight;
                        break;
                    case 3:
                        // Thumb(s) on top right
                        thumbsOrientation = ThumbnailOrientation.TopRight;
                        break;
                    default:
                        // Thumb(s) are not painted at all.
                        thumbsOrientation = ThumbnailOrientation.NoThumbnails; 
                        break;
                }
            }

            return thumbsOrientation;
        }

        public override string ToString()
        {
            return LayoutName;
        }
    }
}
