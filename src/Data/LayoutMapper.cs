using System.Drawing;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    /// <summary>
    /// Maps a video layout to a position grid
    /// </summary>
    internal sealed class LayoutMapper
    {
        #region Public Properties

        /// <summary>
        /// Number of cameos
        /// </summary>
        internal uint NumberOfCameos
        {
            get;
            private set;
        }

        /// <summary>
        /// true if the used layout is valid
        /// layout changes are set in method UpdateLayoutInformation()
        /// </summary>
        internal bool ValidLayout;

        /// <summary>
        /// Number of defined thumbnails
        /// </summary>
        private uint NumThumbs
        {
            get;
            set;
        }

        /// <summary>
        /// Number of extra columns
        /// </summary>
        private uint NumExtraColumns
        {
            get;
            set;
        }

        /// <summary>
        /// Orientation of thumbnails
        /// </summary>
        internal Layout.ThumbnailOrientation ThumbsOrientation
        {
            get;
            private set;
        }

        /// <summary>
        /// Maximum number of channels
        /// </summary>
        private uint MaxChannelCount
        {
            get;
            set;
        }

        /// <summary>
        /// Number of grid rows
        /// </summary>
        internal uint GridRows
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of grid columns
        /// </summary>
        internal uint GridColumns
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of grid cells
        /// </summary>
        internal uint GridNumberOfCameos
        {
            get;
            private set;
        }

        /// <summary>
        /// Size of the grid cell for the big cameo in thumbnail size
        /// </summary>
        internal uint GridCameoSizeInThumbs
        {
            get;
            private set;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Updates internal variables according to layout information
        /// </summary>
        internal void UpdateLayoutInformation(Layout layout)
        {
            // Reset before the null check, so a rectangle from an earlier layout never survives.
            // AddColumn and AddRow rebuild it after this call.
            this.rectBigCameo = new Rectangle(0, 0, 0, 0);

            // A null layout leaves both maps null and ValidLayout false. Every lookup checks
            // ValidLayout or returns early, so it never indexes a null map.
            if (layout == null)
            {
                this.ValidLayout = false;

                this.NumberOfCameos = 0;
                this.NumExtraColumns = 0;

                this.GridRows = 0;
                this.GridColumns = 0;
                this.GridNumberOfCameos = 0;
                this.GridCameoSizeInThumbs = 0;

                this.NumThumbs = 0;
                this.ThumbsOrientation = Layout.ThumbnailOrientation.NoThumbnails;
                this.MaxChannelCount = 0;

                this.mapChannelIndex2GridIndex = null;
                this.mapGridIndex2ChannelIndex = null;

                return;
            }

            this.ValidLayout = true;
            this.NumberOfCameos = layout.NumberOfCameos;
            this.NumExtraColumns = layout.NumExtraColumns;
            this.NumThumbs = layout.NumThumbsDefined;
            this.ThumbsOrientation = layout.ThumbsOrientation;
            this.MaxChannelCount = layout.MaxChannelCount;
            this.GridCameoSizeInThumbs = 1;

            // Non-Big-Thumbnail-Layout
            if (this.NumThumbs == 0)
            {
                this.GridRows = layout.Rows;
                this.GridColumns = layout.Columns;
            }

            // Big-Thumbnail-Layout
            else
            {
                // Big-thumbnail grid: the height is half the thumbnail count, rounded up, and the
                // width adds the extra columns. Example: 7 thumbnails and 1 extra column give 4
                // rows and 5 columns.
                this.GridRows = (this.NumThumbs + 1) / 2;
                this.GridColumns = this.GridRows + this.NumExtraColumns;
                // The big cameo spans one cell less than the row count on each side, leaving one
                // row and one column for small tiles. Example: 4 rows give a 3x3 big cameo. A
                // single thumbnail keeps size 1, because GridRows - 1 would be 0 there.
                this.GridCameoSizeInThumbs = this.NumThumbs > 1 ? this.GridRows - 1 : 1;
            }

            this.GridNumberOfCameos = this.GridRows * this.GridColumns;

            // -1 marks a free cell. The filling pass below only writes into cells that still hold
            // -1, so this initialisation must come first.
            this.mapGridIndex2ChannelIndex = new int[this.GridNumberOfCameos];
            for (int idx = 0; idx < this.mapGridIndex2ChannelIndex.Length; idx++)
            {
                this.mapGridIndex2ChannelIndex[idx] = -1;
            }

            this.mapChannelIndex2GridIndex = new int[this.NumberOfCameos];
            for (int idx = 0; idx < this.mapChannelIndex2GridIndex.Length; idx++)
            {
                this.mapChannelIndex2GridIndex[idx] = -1;
            }

            // The big cameo's first grid index doubles as the channel index it shows. Every cell
            // it covers is tagged with that value, so the big cameo takes the channel whose number
            // equals its own top-left grid index.
            int firstGridIndexBigCameo = this.GetFirstGridIndexBigCameo();
            if (firstGridIndexBigCameo != -1)
            {
                for (int row = 0; row < this.GridCameoSizeInThumbs; row++)
                {
                    for (int column = 0; column < this.GridCameoSizeInThumbs; column++)
                    {
                        int gridIdx = (int)(row * this.GridColumns + column + firstGridIndexBigCameo);
                        // Cells outside the grid are skipped. The whole block is skipped if that
                        // channel number is beyond the channel count, so the cells stay free for
                        // ordinary channels.
                        if (gridIdx > -1 &&
                            gridIdx < this.mapGridIndex2ChannelIndex.Length &&
                            firstGridIndexBigCameo < this.mapChannelIndex2GridIndex.Length)
                        {
                            this.mapGridIndex2ChannelIndex[gridIdx] = firstGridIndexBigCameo;
                        }
                    }
                }
            }

            // Free cells get channels in ascending grid order. The big cameo's channel number is
            // skipped so it is not assigned twice. Cells left over once the channels run out stay
            // -1.
            int channelIndex = 0;
            for (int idx = 0; idx < this.mapGridIndex2ChannelIndex.Length; idx++)
            {
                if (this.mapGridIndex2ChannelIndex[idx] == -1)
                {
                    // This skip happens only once, when the counter reaches that exact value. It
                    // relies on the big cameo's channel number being passed in ascending order.
                    if (channelIndex == firstGridIndexBigCameo)
                    {
                        channelIndex++;
                    }

                    if (channelIndex < this.mapChannelIndex2GridIndex.Length)
                    {
                        this.mapGridIndex2ChannelIndex[idx] = channelIndex++;
                    }
                }
            }

            // Walking backwards means a channel covering several cells (the big cameo) ends up
            // mapped to its lowest grid index, its top-left cell.
            for (int idx = this.mapGridIndex2ChannelIndex.Length - 1; idx >= 0; idx--)
            {
                int ci = this.mapGridIndex2ChannelIndex[idx];
                if (ci > -1 && ci < this.mapChannelIndex2GridIndex.Length)
                {
                    this.mapChannelIndex2GridIndex[ci] = idx;
                }
            }
        }
        
        /// <summary>
        /// Returns the first grid index of channel 0, where the position depends on the orientation of the big camoe.
        /// </summary>
        internal int GetFirstGridIndexBigCameo()
        {
            int gridIndex = -1;
            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    // Example for TopLeft: 5 columns and 1 extra column give index 7, which is row
                    // 1, column 2. That is the top-left cell of a block placed at the bottom
                    // right.
                    gridIndex = (int)this.GridColumns + 1 + (int)this.NumExtraColumns;
                    break;

                case Layout.ThumbnailOrientation.BottomLeft:
                    gridIndex = 1 + (int)this.NumExtraColumns;
                    break;

                case Layout.ThumbnailOrientation.BottomRight:
                    gridIndex = 0;
                    break;

                case Layout.ThumbnailOrientation.TopRight:
                    gridIndex = (int)this.GridColumns;
                    break;
            }

            // The indices come from unsigned properties. Any position that falls outside the grid,
            // including an empty grid, returns -1 so callers treat it as "no big cameo".
            if (gridIndex >= this.GridNumberOfCameos)
            {
                gridIndex = -1;
            }

            return gridIndex;
        }

        /// <summary>
        /// Returns the first grid index of the big camoe column, where the position depends on the orientation of the big camoe.
        /// </summary>
        internal int GetFirstGridIndexColumnBigCameo()
        {
            int gridIndex = -1;
            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    // With a 5-column grid and a 3x3 big cameo, the block starts at column 2 and
                    // ends at the last column.
                    gridIndex = (int)(this.GridColumns - this.GridCameoSizeInThumbs);
                    break;

                case Layout.ThumbnailOrientation.BottomLeft:
                    gridIndex = (int)(this.GridColumns - this.GridCameoSizeInThumbs);
                    break;

                case Layout.ThumbnailOrientation.BottomRight:
                    gridIndex = 0;
                    break;

                case Layout.ThumbnailOrientation.TopRight:
                    gridIndex = 0;
                    break;
            }
            
            if (gridIndex >= this.GridNumberOfCameos)
            {
                gridIndex = -1;
            }

            return gridIndex;
        }

        /// <summary>
        /// Returns the first grid index of the big camoe row, where the position depends on the orientation of the big camoe.
        /// </summary>
        internal int GetFirstGridIndexRowBigCameo()
        {
            int gridIndex = -1;
            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    // These Column and Row helpers return column or row numbers, not cell indices.
                    // Comparing them against GridNumberOfCameos is only a loose bound.
                    gridIndex = (int)(this.GridRows - this.GridCameoSizeInThumbs);
                    break;

                case Layout.ThumbnailOrientation.BottomLeft:
                    gridIndex = 0;
                    break;

                case Layout.ThumbnailOrientation.BottomRight:
                    gridIndex = 0;
                    break;

                case Layout.ThumbnailOrientation.TopRight:
                    gridIndex = (int)(this.GridRows - this.GridCameoSizeInThumbs);
                    break;
            }

            if (gridIndex >= this.GridNumberOfCameos)
            {
                gridIndex = -1;
            }

            return gridIndex;
        }

        /// <summary>
        /// Returns the last grid index of channel 0, where the position depends on the orientation of the big camoe.
        /// </summary>
        internal int GetLastGridIndexBigCameo()
        {
            int gridIndex = -1;
            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    gridIndex = (int)this.GridNumberOfCameos - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    // For BottomLeft the block covers the first GridCameoSizeInThumbs rows. Its
                    // last cell is the end of the last of those rows. Example: 5 columns and size
                    // 3 give 14.
                    gridIndex = (int)this.GridColumns * (int)this.GridCameoSizeInThumbs - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    gridIndex = ((int)this.GridCameoSizeInThumbs - 1) * (int)this.GridColumns + (int)this.GridCameoSizeInThumbs - 1;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    gridIndex = ((int)this.GridRows - 1) * (int)this.GridColumns + (int)this.GridCameoSizeInThumbs - 1;
                    break;
            }

            if (gridIndex >= this.GridNumberOfCameos)
            {
                gridIndex = -1;
            }

            return gridIndex;
        }

        /// <summary>
        /// Returns the last grid index of the big camoe column, where the position depends on the orientation of the big camoe.
        /// </summary>
        internal int GetLastGridIndexColumnBigCameo()
        {
            int gridIndex = -1;
            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    gridIndex = (int)this.GridColumns - 1;
                    break;

                case Layout.ThumbnailOrientation.BottomLeft:
                    gridIndex = (int)this.GridColumns - 1;
                    break;

                case Layout.ThumbnailOrientation.BottomRight:
                    gridIndex = (int)this.GridCameoSizeInThumbs - 1;
                    break;

                case Layout.ThumbnailOrientation.TopRight:
                    gridIndex = (int)this.GridCameoSizeInThumbs - 1;
                    break;
            }

            if (gridIndex >= this.GridNumberOfCameos)
            {
                gridIndex = -1;
            }

            return gridIndex;
        }
        
        /// <summary>
        /// Returns the last grid index of the big camoe row, where the position depends on the orientation of the big camoe.
        /// </summary>
        internal int GetLastGridIndexRowBigCameo()
        {
            int gridIndex = -1;
            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    gridIndex = (int)this.GridRows - 1;
                    break;

                case Layout.ThumbnailOrientation.BottomLeft:
                    gridIndex = (int)this.GridCameoSizeInThumbs - 1;
                    break;

                case Layout.ThumbnailOrientation.BottomRight:
                    gridIndex = (int)this.GridCameoSizeInThumbs - 1;
                    break;

                case Layout.ThumbnailOrientation.TopRight:
                    gridIndex = (int)this.GridRows - 1;
                    break;
            }

            if (gridIndex >= this.GridNumberOfCameos)
            {
                gridIndex = -1;
            }

            return gridIndex;
        }

        /// <summary>
        /// Calculates the grid cell index for a given channel index
        /// </summary>
        /// <param name="channelIndex">Channel index</param>
        /// <returns>Grid cell index</returns>
        internal int CalculateGridIndexFromChannelIndex(int channelIndex)
        {
            // Usage of Default filling algorithm or variable filling algorithm
            if (this.ThumbsOrientation == Layout.ThumbnailOrientation.NoThumbnails)
            {
                // Uses default filling algorithm
                return CalculateGridIndexFromChannelIndex(channelIndex, this.MaxChannelCount, this.GridColumns, this.GridRows);
            }

            // Both -1 and any out-of-range input mean "no cell". Callers must handle -1.
            if (channelIndex < 0 || channelIndex >= this.mapChannelIndex2GridIndex.Length || !this.ValidLayout)
            {
                return -1;
            }

            return this.mapChannelIndex2GridIndex[channelIndex];
        }
        
        /// <summary>
        /// Calculates the grid cell index for a given channel index and channel count
        /// </summary>
        /// <param name="channelIndex">Channel index</param>
        /// <param name="channelCount">Channel count</param>
        /// <param name="tableColumnCount">number of table columns</param>
        /// <param name="tableRowCount">number of table rows</param>
        /// <returns>Grid cell index</returns>
        private static int CalculateGridIndexFromChannelIndex(int channelIndex, uint channelCount, uint tableColumnCount, uint tableRowCount)
        {
            if (channelIndex < 0 || channelIndex >= tableColumnCount * tableRowCount)
            {
                return -1;
            }

            // Default filling: the full rows come first. The remainder (diffCols) on the next row
            // is split between the left end (diffRight cells) and the right end (diffLeft cells),
            // leaving a gap in the middle. Example: 10 channels in 4 columns give 2 full rows. The
            // 2 left over go to cells 8 and 11, and cells 9 and 10 stay empty.
            uint diffRows = channelCount / tableColumnCount;
            uint diffCols = channelCount - (tableColumnCount * diffRows);
            uint diffLeft = diffCols / 2;
            uint diffRight = diffCols - diffLeft;
            uint colRight = tableColumnCount - diffCols;
            uint calcRow = (uint)(channelIndex / tableColumnCount);
            uint calcCol = (uint)(channelIndex - (calcRow * tableColumnCount));

            if (calcRow < diffRows)
            {
                return channelIndex;
            }

            // Rows below the partial row hold no channel. A tableColumnCount of 0 never gets this
            // far, because the range check above turns every index away.
            if (calcRow > diffRows)
            {
                return -1;
            }

            if (calcCol < diffRight)
            {
                return channelIndex;
            }

            // Example with 4 columns and 10 channels: channel 9 is at column 1 and gets 9 +
            // colRight(2) = 11.
            if (calcCol < diffCols)
            {
                return (int)(channelIndex + colRight);
            }

            return -1;
        }

        /// <summary>
        /// Calculates the channel index for a given grid cell index
        /// </summary>
        /// <param name="gridIndex">Grid cell index</param>
        /// <returns>Channel index</returns>
        internal int CalculateChannelIndexFromGridIndex(int gridIndex)
        {
            if (this.ThumbsOrientation == Layout.ThumbnailOrientation.NoThumbnails)
            {
                return CalculateChannelIndexFromGridIndex(gridIndex, this.MaxChannelCount, this.GridColumns, this.GridRows);
            }

            if (gridIndex < 0 || !this.ValidLayout || gridIndex >= this.mapGridIndex2ChannelIndex.Length)
            {
                return -1;
            }

            return this.mapGridIndex2ChannelIndex[gridIndex];
        }

        /// <summary>
        /// Calculates the channel index for a given grid cell index and channel count.
        /// 
        /// |_|_|_|_|
        /// |_|1|2|3|
        /// |0|4|5|6|
        /// |_|7|8|9|
        /// </summary>
        /// <param name="gridIndex">Grid cell index 0..</param>
        /// <param name="channelCount">Channel count</param>
        /// <param name="tableColumnCount">number of table columns</param>
        /// <param name="tableRowCount">number of table rows</param>
        /// <returns>Channel index</returns>
        private static int CalculateChannelIndexFromGridIndex(int gridIndex, uint channelCount, uint tableColumnCount, uint tableRowCount)
        {
            if (gridIndex < 0 || gridIndex >= tableColumnCount * tableRowCount)
            {
                return -1;
            }

            uint diffRows = channelCount / tableColumnCount;
            uint diffCols = channelCount - (tableColumnCount * diffRows);
            uint diffLeft = diffCols / 2;
            uint diffRight = diffCols - diffLeft;
            uint calcRow = (uint)(gridIndex / tableColumnCount);
            uint calcCol = (uint)(gridIndex - (calcRow * tableColumnCount));

            if (calcRow < diffRows)
            {
                return gridIndex;
            }

            if (calcRow > diffRows)
            {
                return -1;
            }

            if (calcCol < diffRight)
            {
                return gridIndex;
            }

            // This maps the right end of the partial row back to channels. Example with 4 columns
            // and 10 channels: grid 11 gives 11 - (4 - 1 - 1) = 9, the inverse of the mapping
            // above.
            if (tableColumnCount - calcCol <= diffLeft)
            {
                return (int)(gridIndex - (tableColumnCount - diffRight - diffLeft));
            }

            return -1;
        }
        
        /// <summary>
        /// Calculates the thumbnail grid cell index the camera cameo is placed at.
        /// </summary>
        /// <param name="xCoordinate">x-position in virtual thunbnal layout</param>
        /// <param name="yCoordinate">y-position in virtual thunbnal layout </param>
        /// <param name="tableWidth">width of virtual thumbnail layout</param>
        /// <param name="tableHeight">height of virtual thumbnail layout</param>
        /// <returns>index on the thumbnail layout grid</returns>
        internal int GetGridIndexFromCoordinates(int xCoordinate, int yCoordinate, uint tableWidth, uint tableHeight)
        {
            int colIndex;
            int rowIndex;

            GetGridIndexFromCoordinates(
                xCoordinate,
                yCoordinate,
                this.GridColumns,
                this.GridRows,
                tableWidth,
                tableHeight,
                out colIndex,
                out rowIndex);

            return GetGridIndexFromPosition(colIndex, rowIndex);
        }

        /// <summary>
        /// Calculates the thumbnail grid cell index the camera cameo is placed at.
        /// </summary>
        /// <param name="column">Column index</param>
        /// <param name="row">Row index</param>
        /// <returns>index on the thumbnail layout grid</returns>
        internal int GetGridIndexFromPosition(int column, int row)
        {
            if (column < 0 || row < 0)
            {
                return -1;
            }

            // Only the upper bound is checked here. A column at or beyond GridColumns wraps into
            // the next row unless the caller keeps it inside the grid.
            int gridIndex = row * (int)this.GridColumns + column;
            
            if (gridIndex >= this.GridNumberOfCameos)
            {
                return -1; // index out of cameo overview
            }

            return gridIndex;
        }

        /// <summary>
        /// Calculates the coordinates of the cameo in the grid.
        /// </summary>
        /// <param name="xCoordinate">x-position in virtual thunbnail layout</param>
        /// <param name="yCoordinate">y-position in virtual thunbnail layout </param>
        /// <param name="tableColumnCount">number of virtual layout columns</param>
        /// <param name="tableRowCount">number of virtual layout rows</param>
        /// <param name="tableWidth">width of virtual thumbnail layout</param>
        /// <param name="tableHeight">height of virtual thumbnail layout</param>
        /// <param name="currentColumnRet">Cameo column</param>
        /// <param name="currentRowRet">Cameo row</param>
        private static void GetGridIndexFromCoordinates(
            int xCoordinate, int yCoordinate, uint tableColumnCount, uint tableRowCount,
            uint tableWidth, uint tableHeight, out int currentColumnRet, out int currentRowRet)
        {
            // 1) Calculate column of the given coordinate is inside.
            
            if (xCoordinate < 0 || (uint)xCoordinate >= tableWidth)
            {
                // A column of -1 makes GetGridIndexFromPosition return -1. The row is still
                // computed so the out parameters are always assigned.
                currentColumnRet = -1;
            }
            else
            {
                // The multiplication is done before the division so fractions of a cell are not
                // lost. Example: x=250 in a 1000-pixel table with 4 columns gives column 1.
                currentColumnRet = (int)(xCoordinate * tableColumnCount / tableWidth);
            }

            // 2) Calculate row of the given coordinate is inside.

            if (yCoordinate < 0 || (uint)yCoordinate >= tableHeight)
            {
                currentRowRet = -1;
                return;
            }

            currentRowRet = (int)(yCoordinate * tableRowCount / tableHeight);
        }
        
        /// <summary>
        /// Returns if a given grid position is the layout of the big cameo.
        /// </summary>
        /// <param name="gridIndex">Grid position</param>
        /// <returns>True, if given grid position is the layout of the big cameo, otherwise false</returns>
        internal bool IsGridIndexOfBigCameo(int gridIndex)
        {
            if (this.ValidLayout)
            {
                if (this.NumThumbs > 0 &&
                    gridIndex >= 0 &&
                    gridIndex < this.mapGridIndex2ChannelIndex.Length)
                {
                    int firstGridIndexBigCameo = this.GetFirstGridIndexBigCameo();
                    if (firstGridIndexBigCameo != -1)
                    {
                        // A cell belongs to the big cameo when it carries the big cameo's channel
                        // number. That value equals its first grid index.
                        return this.mapGridIndex2ChannelIndex[gridIndex] == firstGridIndexBigCameo;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the rect of the big cameo.
        /// </summary>
        internal Rectangle GetBigCameoRect()
        {
            return this.rectBigCameo;
        }
        
        /// <summary>
        /// Calculates the width of the cameo paint area
        /// </summary>
        /// <param name="index">Column index</param>
        /// <param name="pixel">Cell width in pixel</param>
        /// <param name="pixelSum">Sum of cell pixels that have been drawn before</param>
        internal void AddColumn(int index, float pixel, float pixelSum)
        {
            int indexFirstColumn = this.GetFirstGridIndexColumnBigCameo();
            int indexLastColumn = this.GetLastGridIndexColumnBigCameo();

            // Callers pass each column with the running pixel total including that column.
            // pixelSum - pixel is therefore the column's left edge, and pixelSum at the last
            // column is the right edge.
            if (index == indexFirstColumn)
            {
                this.rectBigCameo.X = (int)(pixelSum - pixel);

                if (this.rectBigCameo.X < 0)
                {
                    this.rectBigCameo.X = 0;
                }
            }

            // The first column must be handled before the last column, because Width uses the X
            // set there. A single-column big cameo hits both branches in one call, in this order.
            if (index == indexLastColumn)
            {
                this.rectBigCameo.Width = (int)(pixelSum - rectBigCameo.X);

                if (this.rectBigCameo.Width < 0)
                {
                    this.rectBigCameo.Width = 0;
                }
            }
        }

        /// <summary>
        /// Calculates the height of the cameo paint area
        /// </summary>
        /// <param name="index">Row index</param>
        /// <param name="pixel">Cell width in pixel</param>
        /// <param name="pixelSum">Sum of cell pixels that have been drawn before</param>
        internal void AddRow(int index, float pixel, float pixelSum)
        {
            int indexFirstRow = this.GetFirstGridIndexRowBigCameo();
            int indexLastRow = this.GetLastGridIndexRowBigCameo();

            // The rows follow the same rule as the columns: Y must be set before Height is derived
            // from it.
            if (index == indexFirstRow)
            {
                this.rectBigCameo.Y = (int)(pixelSum - pixel);

                if (this.rectBigCameo.Y < 0)
                {
                    this.rectBigCameo.Y = 0;
                }
            }

            if (index == indexLastRow)
            {
                this.rectBigCameo.Height = (int)(pixelSum - this.rectBigCameo.Y);

                if (this.rectBigCameo.Height < 0)
                {
                    this.rectBigCameo.Height = 0;
                }
            }
        }

        #endregion

        #region Private Class Members

        /// <summary>
        /// Area of the big cameo
        /// </summary>
        private Rectangle rectBigCameo;

        /// <summary>
        /// Grid position to Channelindex Data.
        /// </summary>
        private int[] mapChannelIndex2GridIndex;
        private int[] mapGridIndex2ChannelIndex;

        #endregion
    }
}
