using System;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.Data;			// Layout class
using System.Drawing;

namespace Ixdalin.Vms.Client.MonitorWallControl.Gui
{
    /// <summary>
    /// This class handles the supported thumbnail layouts of monitor wall.
    /// GridIndex:
    /// ..x..x..x
    /// ..x..x..x
    /// ..x..x..x
    /// xxx..x..x
    /// xxx..x..x
    /// xxx..x..x
    /// xxx.123.4
    /// xxx..x..x
    /// xxx.567.8
    /// This class also helps to calculate the number of columns and rows for the layout table.
    /// In addition it calculates the indexes for the big and small cameos.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    internal sealed class LayoutMapper
    {
        /// <summary>
        /// Gets the number of cameos.
        /// </summary>
        internal UInt32 NumberOfCameos { get; private set; }

        /// <summary>
        /// Gets the number of thumbnails.
        /// </summary>
        private UInt32 NumThumbs { get; set; }

        /// <summary>
        /// Gets the number of extra columns.
        /// </summary>
        private UInt32 NumExtraColumns { get; set; }

        /// <summary>
        /// Gets the orientation of big cameo.
        /// </summary>
        internal Layout.ThumbnailOrientation ThumbsOrientation { get; private set; }

        /// <summary>
        /// Gets the maximum number of cameos of all orientations, including thumbnails.
        /// </summary>
        private UInt32 MaxChannelCount { get; set; }

        /// <summary>
        /// Gets the total number of rows of the layout table.
        /// </summary>
        internal UInt32 GridRows { get; private set; }

        /// <summary>
        /// Gets the total number of columns of the layout table.
        /// </summary>
        internal UInt32 GridColumns { get; private set; }

        /// <summary>
        /// Gets the total number of cells of the layout table.
        /// </summary>
        internal UInt32 GridNumberOfCameos { get; private set; }

        /// <summary>
        /// Gets the number of rows and columns occupied by a big cameo
        /// </summary>
        internal UInt32 GridCameoSizeInThumbs { get; private set; }

        /// <summary>
        /// Update the layout information.
        /// </summary>
        internal void UpdateLayoutInformation(Layout layout)
        {
            // Cleared first because AddColumn and AddRow fill it afresh for each layout.
            rectBigCameo = new Rectangle(0, 0, 0, 0);
            if (layout == null)
            {
                // With no layout both maps are null; callers must check ValidLayout before using
                // them.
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
            // Without thumbnails the layout's own rows and columns are used and each cameo takes
            // one cell.
            if (this.NumThumbs == 0)
            {
                this.GridRows = layout.Rows;
                this.GridColumns = layout.Columns;
            }
            else
            {
                // use a general solution for all NumThumbs
                this.GridRows = (this.NumThumbs + 1) / 2;       // ie 4thumbs=>2row,5thumbs=>3row,6thumbs=>3row,7thumbs=>4row,8thumbs=>4row,9thumbs=>5row
                // Example: 8 thumbnails give 4 rows, 4 columns plus extra columns, and a big cameo
                // of 3x3 cells.
                this.GridColumns = this.GridRows + this.NumExtraColumns;
                // One thumbnail gives a 1x1 big cameo instead of 0x0.
                this.GridCameoSizeInThumbs = (this.NumThumbs > 1) ? this.GridRows - 1 : 1;
            }
            this.GridNumberOfCameos = this.GridRows * this.GridColumns;

            this.mapGridIndex2ChannelIndex = new Int32[this.GridNumberOfCameos];
            for (Int32 i = 0; i < this.mapGridIndex2ChannelIndex.Length; i++)
            {
                this.mapGridIndex2ChannelIndex[i] = -1;
            }
            // Channel map sized by the layout's cameo count, which can be smaller than the grid;
            // surplus cells keep -1.
            this.mapChannelIndex2GridIndex = new Int32[this.NumberOfCameos];
            for (Int32 i = 0; i < this.mapChannelIndex2GridIndex.Length; i++)
            {
                this.mapChannelIndex2GridIndex[i] = -1;
            }

            // Calculate the first cameo index
            Int32 firstIndex = this.GetFirstGridIndexBigCameo();

            // Put the big cameo into the grid, mapping from grid indexes to channel indexes
            {
                if (firstIndex != -1)
                {
                    for (UInt32 row = 0; row < this.GridCameoSizeInThumbs; row++)
                    {
                        for (UInt32 column = 0; column < this.GridCameoSizeInThumbs; column++)
                        {
                            Int32 index = (Int32)(row * this.GridColumns + column + firstIndex);
                            // Cells of the big cameo past the grid, or a first index past the
                            // channel count, are skipped.
                            if (index > -1 && index < this.mapGridIndex2ChannelIndex.Length && firstIndex < this.mapChannelIndex2GridIndex.Length)
                            {
                                this.mapGridIndex2ChannelIndex[index] = firstIndex;
                            }
                        }
                    }
                }
            }

            // Put the other cameos into the grid, mapping from grid indices to channel indices
            {
                Int32 channelIndex = 0;
                for (Int32 gridIndex = 0; gridIndex < this.mapGridIndex2ChannelIndex.Length; gridIndex++)
                {
                    if (this.mapGridIndex2ChannelIndex[gridIndex] == -1)
                    {
                        // Skips the channel already given to the big cameo so it is not placed
                        // twice.
                        if (channelIndex == firstIndex)
                        {
                            channelIndex++;
                        }
                        if (channelIndex < this.mapChannelIndex2GridIndex.Length)
                        {
                            this.mapGridIndex2ChannelIndex[gridIndex] = channelIndex++;
                        }
                    }
                }
            }

            // Store the remaining grid indices for the channel indices, mapping from channel indexes to grid indexes
            {
                // Runs backwards so each channel ends up with its lowest grid index, which for the
                // big cameo is its top-left cell.
                for (Int32 gridIndex = this.mapGridIndex2ChannelIndex.Length - 1; gridIndex >= 0; gridIndex--)
                {
                    // Store the grid index
                    Int32 channelIndex = this.mapGridIndex2ChannelIndex[gridIndex];
                    if (channelIndex > -1 && channelIndex < this.mapChannelIndex2GridIndex.Length)
                    {
                        this.mapChannelIndex2GridIndex[channelIndex] = gridIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the first index of big cameo.
        /// </summary>
        internal Int32 GetFirstGridIndexBigCameo()
        {
            Int32 ret = -1;

            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    // Grid indexes are row * GridColumns + column; the cases give the top-left
                    // cell of the big cameo for each orientation.
                    ret = (Int32)this.GridColumns + 1 + (Int32)this.NumExtraColumns;
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    ret = 1 + (Int32)this.NumExtraColumns;
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    ret = 0;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    ret = (Int32)this.GridColumns;
                    break;
            }
            // A start outside the grid means no big cameo can be placed.
            if (ret >= this.GridNumberOfCameos)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Gets the first index column of big cameo.
        /// </summary>
        internal Int32 GetFirstGridIndexColumnBigCameo()
        {
            Int32 ret = -1;

            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    // Here and in the row and last-index methods, the result is bounded by cell
                    // count rather than column or row count.
                    ret = (Int32)(this.GridColumns - this.GridCameoSizeInThumbs);
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    ret = (Int32)(this.GridColumns - this.GridCameoSizeInThumbs);
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    ret = 0;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    ret = 0;
                    break;
            }
            if (ret >= this.GridNumberOfCameos)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Gets the first index row of big cameo.
        /// </summary>
        internal Int32 GetFirstGridIndexRowBigCameo()
        {
            Int32 ret = -1;

            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    ret = (Int32)(this.GridRows - this.GridCameoSizeInThumbs);
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    ret = 0;
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    ret = 0;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    ret = (Int32)(this.GridRows - this.GridCameoSizeInThumbs);
                    break;
            }
            if (ret >= this.GridNumberOfCameos)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Gets the last index of big cameo.
        /// </summary>
        internal Int32 GetLastGridIndexBigCameo()
        {
            Int32 ret = -1;

            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    ret = (Int32)this.GridNumberOfCameos - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    ret = (Int32)(this.GridCameoSizeInThumbs * this.GridColumns) - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    ret = ((Int32)this.GridCameoSizeInThumbs - 1) * (Int32)this.GridColumns + (Int32)this.GridCameoSizeInThumbs - 1;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    ret = ((Int32)this.GridRows - 1) * (Int32)this.GridColumns + (Int32)this.GridCameoSizeInThumbs - 1;
                    break;
            }
            if (ret >= this.GridNumberOfCameos)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Gets the last index column of big cameo.
        /// </summary>
        internal Int32 GetLastGridIndexColumnBigCameo()
        {
            Int32 ret = -1;

            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    ret = (Int32)this.GridColumns - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    ret = (Int32)this.GridColumns - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    ret = (Int32)this.GridCameoSizeInThumbs - 1;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    ret = (Int32)this.GridCameoSizeInThumbs - 1;
                    break;
            }
            if (ret >= this.GridNumberOfCameos)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Gets the last index row of big cameo.
        /// </summary>
        internal Int32 GetLastGridIndexRowBigCameo()
        {
            Int32 ret = -1;

            switch (this.ThumbsOrientation)
            {
                case Layout.ThumbnailOrientation.TopLeft:
                    ret = (Int32)this.GridRows - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomLeft:
                    ret = (Int32)this.GridCameoSizeInThumbs - 1;
                    break;
                case Layout.ThumbnailOrientation.BottomRight:
                    ret = (Int32)this.GridCameoSizeInThumbs - 1;
                    break;
                case Layout.ThumbnailOrientation.TopRight:
                    ret = (Int32)this.GridRows - 1;
                    break;
            }
            if (ret >= this.GridNumberOfCameos)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Converts the index of the big cameo from the window grid presentation into the index of the big cameo of a video source server.
        /// </summary>
        internal Int32 CalculateGridIndexFromChannelIndex(Int32 channelIndex)
        {
            // Without thumbnails the mapping is computed rather than read from the arrays.
            if (this.ThumbsOrientation == Layout.ThumbnailOrientation.NoThumbnails)
            {
                return LayoutMapper.CalculateGridIndexFromChannelIndex(channelIndex, this.MaxChannelCount, this.GridColumns, this.GridRows);
            }

            if (channelIndex < 0 || channelIndex >= this.mapChannelIndex2GridIndex.Length || !this.ValidLayout)
            {
                return -1;
            }

            return this.mapChannelIndex2GridIndex[channelIndex];
        }

        private static Int32 CalculateGridIndexFromChannelIndex(Int32 channelIndex, UInt32 channelCount, UInt32 tableColumnCount, UInt32 tableRowCount)
        {
            if (channelIndex < 0 || channelIndex >= tableColumnCount * tableRowCount)
            {
                return -1;
            }

            // Example: 10 channels in a 4-column grid give 2 full rows and 2 cells in the third
            // row.
            UInt32 emptyRowCount = channelCount / tableColumnCount;											// floor
            UInt32 emptyColumnCount = channelCount - tableColumnCount * emptyRowCount;
            UInt32 emptyColumnsLeftCount = emptyColumnCount / 2;
            UInt32 emptyColumnsRightCount = emptyColumnCount - emptyColumnsLeftCount;
            UInt32 cameoColumnCount = tableColumnCount - emptyColumnCount;
            UInt32 indexRowIn = (UInt32)(channelIndex / tableColumnCount);
            UInt32 indexColumnIn = (UInt32)(channelIndex - indexRowIn * tableColumnCount);

            if (indexRowIn < emptyRowCount)
            {
                return channelIndex;
            }
            else if (indexRowIn > emptyRowCount)
            {
                return -1;
            }
            // else indexRowIn == emptyRowCount
            if (indexColumnIn < emptyColumnsRightCount)
            {
                return channelIndex;
            }
            else if (indexColumnIn < emptyColumnCount)
            {
                return (Int32)(channelIndex + cameoColumnCount);
            }
            // else indexColumnIn >= emptyColumnCount
            return -1;
        }

        /// <summary>
        /// Converts the index of the big cameo from a video source server into the index of the big cameo of the window.
        /// </summary>
        internal Int32 CalculateChannelIndexFromGridIndex(Int32 gridIndex)
        {
            if (this.ThumbsOrientation == Layout.ThumbnailOrientation.NoThumbnails)
            {
                return LayoutMapper.CalculateChannelIndexFromGridIndex(gridIndex, this.MaxChannelCount, this.GridColumns, this.GridRows);
            }

            if (gridIndex < 0 || !this.ValidLayout || gridIndex >= this.mapGridIndex2ChannelIndex.Length)
            {
                return -1;
            }

            return this.mapGridIndex2ChannelIndex[gridIndex];
        }

        /// <summary>
        /// Converts the index of the big cameo from a video source server into the index of the big cameo of the window.
        /// </summary>
        private static Int32 CalculateChannelIndexFromGridIndex(Int32 gridIndex, UInt32 channelCount, UInt32 tableColumnCount, UInt32 tableRowCount)
        {
            if (gridIndex < 0 || gridIndex >= tableColumnCount * tableRowCount)
            {
                return -1;
            }

            UInt32 emptyRowCount = channelCount / tableColumnCount;											// floor
            UInt32 emptyColumnCount = channelCount - tableColumnCount * emptyRowCount;
            UInt32 emptyColumnsLeftCount = emptyColumnCount / 2;
            UInt32 emptyColumnsRightCount = emptyColumnCount - emptyColumnsLeftCount;
            UInt32 indexRowIn = (UInt32)(gridIndex / tableColumnCount);
            UInt32 indexColumnIn = (UInt32)(gridIndex - indexRowIn * tableColumnCount);

            if (indexRowIn < emptyRowCount)
            {
                return gridIndex;
            }
            else if (indexRowIn > emptyRowCount)
            {
                return -1;
            }
            // else indexRowIn == emptyRowCount
            if (indexColumnIn < emptyColumnsRightCount)
            {
                return gridIndex;
            }
            else if (tableColumnCount - indexColumnIn <= emptyColumnsLeftCount)
            {
                return (Int32)(gridIndex - (tableColumnCount - emptyColumnsRightCount - emptyColumnsLeftCount));
            }
            // else emptyColumnsRightCount <= indexColumnIn < tableColumnCount - emptyColumnsLeftCount
            return -1;
        }

        /// <summary>
        /// Calculates the gridRow and gridColumn from x and y coordinates.
        /// </summary>
        /// <param name="xCoordinate">The x coordinate in pixel.</param>
        /// <param name="yCoordinate">The y coordinate in pixel.</param>
        /// <param name="tableWidth">The table width.</param>
        /// <param name="tableHeight">The table height.</param>
        internal Int32 GetGridIndexFromCoordinates(Int32 xCoordinate, Int32 yCoordinate, UInt32 tableWidth, UInt32 tableHeight)
        {
            Int32 currentColumn = -1;
            Int32 currentRow = -1;
            LayoutMapper.GetGridIndexFromCoordinates(xCoordinate, yCoordinate, this.GridColumns, this.GridRows, tableWidth, tableHeight, out currentColumn, out currentRow);
            return GetGridIndexFromPosition(currentColumn, currentRow);
        }

        /// <summary>
        /// Calculates the the grid index from a given position inside the grid.
        /// </summary>
        /// <param name="column">The column position inside the grid.</param>
        /// <param name="row">The row position inside the grid.</param>
        internal Int32 GetGridIndexFromPosition(Int32 column, Int32 row)
        {
            if (column < 0 || row < 0)
            {
                return -1;
            }

            // Positions beyond the last column are not checked; only the overall cell count is.
            Int32 ret = row * (Int32)this.GridColumns + column;
            if (ret >= this.GridNumberOfCameos)
            {
                return -1;
            }

            return ret;
        }

        /// <summary>
        /// Calculates the gridRow and gridColumn from x and y coordinates.
        /// </summary>
        private static void GetGridIndexFromCoordinates(Int32 xCoordinate, Int32 yCoordinate, UInt32 tableColumnCount, UInt32 tableRowCount, UInt32 tableWidth, UInt32 tableHeight, out Int32 currentColumnRet, out Int32 currentRowRet)
        {
            if (xCoordinate < 0 || xCoordinate >= tableWidth)
            {
                currentColumnRet = -1;
            }
            else
            {
                // Pixels split evenly: with 4 columns over 400 px, x = 250 gives column 2.
                // Coordinates outside the table give -1.
                currentColumnRet = (Int32)(xCoordinate * tableColumnCount / tableWidth);
            }

            if (yCoordinate < 0 || yCoordinate >= tableHeight)
            {
                currentRowRet = -1;
            }
            else
            {
                currentRowRet = (Int32)(yCoordinate * tableRowCount / tableHeight);
            }
        }

        /// <summary>
        /// Returns if the gridIndex is the index of a big cameo.
        /// </summary>
        internal Boolean IsGridIndexOfBigCameo(Int32 gridIndex)
        {
            if (this.ValidLayout)
            {
                if (this.NumThumbs > 0)
                {
                    if (gridIndex >= 0 && gridIndex < this.mapGridIndex2ChannelIndex.Length)
                    {
                        Int32 firstIndexBigCameo = this.GetFirstGridIndexBigCameo();
                        if (firstIndexBigCameo != -1)
                        {
                            // Compares the stored channel, so any cell covered by the big cameo
                            // matches, not only its first one.
                            return (this.mapGridIndex2ChannelIndex[gridIndex] == firstIndexBigCameo);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only meaningful after every column and row of the table has been passed to AddColumn and
        /// AddRow.
        /// </summary>
        Rectangle rectBigCameo = new Rectangle(0, 0, 0, 0);		// filled by AddColumn() and AddRow()
        /// <summary>
        /// Returns the dimensions of the big (HD) cameo
        /// </summary>
        /// <returns>The dimensions</returns>
        internal Rectangle GetBigCameoRect()
        {
            return rectBigCameo;
        }

        /// <summary>
        /// Add column.
        /// </summary>
        internal void AddColumn(Int32 index, Single pixel, Single pixelSum)
        {
            Int32 firstIndexColumn = this.GetFirstGridIndexColumnBigCameo();
            Int32 lastIndexColumn = this.GetLastGridIndexColumnBigCameo();

            // pixelSum is the running total after this column, so subtracting its width gives its
            // left edge.
            if (index == firstIndexColumn)
            {
                rectBigCameo.X = (Int32)(pixelSum - pixel);
                if (rectBigCameo.X < 0)
                {
                    rectBigCameo.X = 0;
                }
            }
            // The first column must be added before the last, since the width is measured from the
            // stored X.
            if (index == lastIndexColumn)
            {
                rectBigCameo.Width = (Int32)(pixelSum - rectBigCameo.X);
                if (rectBigCameo.Width < 0)
                {
                    rectBigCameo.Width = 0;
                }
            }
        }

        /// <summary>
        /// Add row.
        /// </summary>
        internal void AddRow(Int32 index, Single pixel, Single pixelSum)
        {
            Int32 firstIndexRow = this.GetFirstGridIndexRowBigCameo();
            Int32 lastIndexRow = this.GetLastGridIndexRowBigCameo();

            // Same as AddColumn: the first row must come before the last for the height to be
            // right.
            if (index == firstIndexRow)
            {
                rectBigCameo.Y = (Int32)(pixelSum - pixel);
                if (rectBigCameo.Y < 0)
                {
                    rectBigCameo.Y = 0;
                }
            }
            if (index == lastIndexRow)
            {
                rectBigCameo.Height = (Int32)(pixelSum - rectBigCameo.Y);
                if (rectBigCameo.Height < 0)
                {
                    rectBigCameo.Height = 0;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a layout is valid.
        /// </summary>
        internal Boolean ValidLayout;

        #region private fields
        /// <summary>
        /// Holds the mapping from the channel index to a grid index.
        /// </summary>
        private Int32[] mapChannelIndex2GridIndex;

        /// <summary>
        /// Holds the mapping from a grid index to the channel index.
        /// Hint: this array contains also the index of every thumbnails.
        /// </summary>
        private Int32[] mapGridIndex2ChannelIndex;
        #endregion
    }
}
