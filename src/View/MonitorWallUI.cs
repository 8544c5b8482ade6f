/*
 * Hosts a resizable grid of video cells in a Windows Forms window. Each cell is painted from state
 * supplied by a MonitorWallController, and layout selection, drag-and-drop and context-menu clears
 * are routed back to that controller. The constructor only builds controls; Startup must run next
 * to create brushes, menus and the controller, and to enable layout sizing. LayoutMapper holds the
 * current grid shape and converts between grid cells, pixel positions and channel indices, so
 * SetupTableLayout feeds it fresh column and row sizes whenever the layout or window size changes.
 * Internal methods can be called from any thread and re-run themselves on the UI thread through
 * Invoke, while a shared disposeInitiated flag makes every entry point return early once a close
 * has begun.
 */
using System;
using Ixdalin.Utilities;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.Vms.Client.MonitorWallControl.Model;
using Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper;
using Ixdalin.Vms.Client.MonitorWallControl.View.Resources;
using Ixdalin.Vms.Client.MonitorWallControl.ViewModel;
using Ixdalin.VideoSDK.CameoLib;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using System.Collections.Generic;

namespace Ixdalin.Vms.Client.MonitorWallControl.View
{
    public sealed class MonitorWallUi : Form
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorWallUi));

        /// <summary>
        /// Created in Startup; null before that and again after Dispose.
        /// </summary>
        private MonitorWallController controller;
        private SolidBrush brushDialogBackground;
        private SolidBrush brushCameoOnEncoderDisconnected;
        private MonitorWallCameoDisplay cameoDisplay;
        /// <summary>
        /// Stays false until Startup has prepared brushes and controls, so a SetupTableLayout
        /// triggered by Load or Resize before then does nothing.
        /// </summary>
        private bool layoutInitialized;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem menuItemClearCell;
        private ToolStripMenuItem menuItemClearAll;
        private ToolTip toolTip;
        /// <summary>
        /// Set when the first close request is deferred or when Dispose starts; from then on
        /// IsDisposedOrInitiated makes handlers and cross-thread calls return early.
        /// </summary>
        private bool disposeInitiated;
        private delegate Image GetSnapshotDelegate();
        /// <summary>
        /// Kept as a field so GetSnapshot can marshal itself onto the UI thread with Invoke and get
        /// its Image back; Dispose sets it to null, after which GetSnapshot returns null.
        /// </summary>
        private GetSnapshotDelegate delegateGetSnapshot;

        /// <summary>
        /// In some cases the dispose methode does not work correctly and leave the delegateGetSnapshot != null.
        /// This information can be used to prevent calls within this view if the dispos was initiated.
        /// </summary>
        /// <returns>true if dispose was initiated or is in progress.</returns>
        internal bool IsDisposedOrInitiated()
        {
            return disposeInitiated || IsDisposed;
        }

        #region local variables
        /// <summary>
        /// Holds the selected layout: grid rows and columns, which cell belongs to which channel,
        /// the merged big-cameo rectangle, and the cell sizes that SetupTableLayout reports to it
        /// for hit testing.
        /// </summary>
        private readonly LayoutMapper layoutMapper = new LayoutMapper();

        /// <summary>
        /// A Windows Forms timer, so its Tick, and the second Close call it makes, run on the UI
        /// thread.
        /// </summary>
        private readonly Timer timerClose = new Timer();
        /// <summary>
        /// Taken with TryEnter in OnTableCellPaint; a paint that cannot get it at once is skipped
        /// rather than blocking.
        /// </summary>
        private readonly object updateMonitorWallUiLockObject = new object();

        /// <summary>
        /// Grid cell last under the pointer, or -1 when there is none; the Clear menu item and the
        /// tooltip act on this value.
        /// </summary>
        private int currentGridIndex = -1;
        #endregion

        public MonitorWallUi()
        {
            // Bound once here; GetSnapshot invokes this same delegate when it is called off the UI
            // thread.
            delegateGetSnapshot = GetSnapshot;
           
            InitializeComponent();
            
            // The embedded video control is kept hidden and minimal, with its menu, overlay and
            // in-window PTZ switched off; it serves as the stream target for SetVideoStream and
            // the image source for GetSnapshot.
            vsdkAxCameo1.EnableContextMenu = false;
            vsdkAxCameo1.EnableOverlay = false;
            vsdkAxCameo1.OverlayMode = OverlayModeEnum.OMNone;
            vsdkAxCameo1.EnableInWinPTZ = false;
            vsdkAxCameo1.Size = new System.Drawing.Size(72, 72);
            vsdkAxCameo1.Visible = false;
        }

        /// <summary>
        /// Must run once after construction and before the window is used, because until it does
        /// controller is null and layout sizing is disabled. Returns at once if a close has already
        /// begun.
        /// </summary>
        public void Startup(string connectionString, int maxChannelCount, int videoMonitorNumber, bool showThumbnails, int instanceNumber)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            lableSelectLayout.Text = Resources.Resources.MainWindowSelectLayout;
            lableDecoderConnected.Text = Resources.Resources.ConnectionStringNotConnected;
            labelStatus.Text = Resources.Resources.MainWindowStatus;
            vsdkAxCameo1.Text = string.Empty;
            Text = Resources.Resources.MainWindowTitle;
            BackColor = System.Drawing.Color.FromArgb(MonitorWallConstants.ColorBackgroundRed, MonitorWallConstants.ColorBackgroundGreen, MonitorWallConstants.ColorBackgroundBlue);

            // Both items act on state read at click time: Clear uses the cell remembered by the
            // right-click, while Clear all needs no cell.
            contextMenuStrip = new ContextMenuStrip();
            menuItemClearCell = new ToolStripMenuItem { Text = Resources.Resources.ContextMenuClear };
            contextMenuStrip.Items.Add(menuItemClearCell);
            menuItemClearCell.Click += OnClickClearCell;
            menuItemClearAll = new ToolStripMenuItem { Text = Resources.Resources.ContextMenuClearAll };
            contextMenuStrip.Items.Add(menuItemClearAll);
            menuItemClearAll.Click += OnClickClearAll;

            // Kept disabled until HandleConnectionStateChange sees a connected decoder.
            cbLayout.Enabled = false;
            brushDialogBackground = new SolidBrush(System.Drawing.Color.FromArgb(MonitorWallConstants.ColorBackgroundRed, MonitorWallConstants.ColorBackgroundGreen, MonitorWallConstants.ColorBackgroundBlue));
            brushCameoOnEncoderDisconnected = new SolidBrush(System.Drawing.Color.FromArgb(MonitorWallConstants.ColorEncoderDisconnectedRed, MonitorWallConstants.ColorEncoderDisconnectedGreen, MonitorWallConstants.ColorEncoderDisconnectedBlue));

            cameoDisplay = new MonitorWallCameoDisplay();

            toolTip = new ToolTip();
            // Registering the table with empty text lets RememberCurrentMousePosition later swap
            // in per-cell text.
            toolTip.SetToolTip(tableLayout, "");

            Helper.SetDoubleBuffered(tableLayout);

            // Invariant culture keeps the number free of locale-specific formatting.
            labelInstanceNumber.Text = instanceNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The flag must be set before this first SetupTableLayout call, or the call would
            // return without sizing the grid.
            layoutInitialized = true;
            SetupTableLayout();

            // Created after menus, brushes and the table are ready; it receives this form together
            // with the start-up arguments.
            controller = new MonitorWallController(this, connectionString, maxChannelCount, videoMonitorNumber, showThumbnails, instanceNumber);

            // An empty connection string still creates the controller, but the status label turns
            // red and shows an argument error.
            if (string.IsNullOrEmpty(connectionString))
            {
                lableDecoderConnected.ForeColor = Color.Red;
                UpdateConnectionStatusString(Resources.Resources.ConnectionStringArgumentError);
                Logger.Info("No connection string available. Please enter connection string as program argument.");
            }
        }

        #region private methods

        /// <summary>
        /// Places the table so each cell's video area keeps a 4:3 ratio below a 17-pixel title bar
        /// per row, plus 2 pixels per column, centred between the top and bottom margins and the
        /// side borders. Without a valid layout it sizes a single 1x1 cell. It then splits the
        /// width and height into columns and rows and records each size and its running total in
        /// layoutMapper.
        /// </summary>
        private void SetupTableLayout()
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (!layoutInitialized)
                return;

            uint columnCount = 1;
            uint rowCount = 1;
            if (layoutMapper.ValidLayout)
            {
                columnCount = layoutMapper.GridColumns;
                rowCount = layoutMapper.GridRows;
            }

            lableSelectLayout.Left = MonitorWallConstants.LableSelectLayoutLeft;
            lableSelectLayout.Top = MonitorWallConstants.LableSelectLayoutTop;
            cbLayout.Left = MonitorWallConstants.CbLayoutLeft;
            cbLayout.Top = MonitorWallConstants.CbLayoutTop;
            line1.Left = MonitorWallConstants.Line1Left;
            line1.Top = MonitorWallConstants.Line1Top;


            int tableWidth = 1;
            int tableHeight = 1;
            int tableXmargin = 0;
            int tableYmargin = 0;

            int availableWidth = this.ClientSize.Width - 2 * MonitorWallConstants.TableMinBorder;

            const int margin = 37; // top
            const int bottomMargin = 25;
            const int titleBarHeight = 17;
            int availableHeight = this.ClientSize.Height - margin - bottomMargin;

            // A window too small for the margins returns early and keeps the previous table
            // bounds.
            if (availableWidth < 0 || availableHeight < 0)
            {
                return;
            }

            // First tries height-limited sizing: width = (availableHeight - 17*rows) * 4*cols /
            // (3*rows), computed in 64-bit arithmetic. For a 2x2 grid with availableHeight 538
            // this is (538 - 34) * 8 / 6 = 672, and the per-column 2 pixels give 676.
            tableWidth = (int)((availableHeight - titleBarHeight*(int)rowCount)*4L*columnCount/(3L*rowCount));
            tableWidth += 2*(int)columnCount;

            // If that fits, the full height is used and the table is centred horizontally: with
            // availableWidth 760, tableXmargin = (760 - 676) / 2 = 42. Otherwise width is the
            // limit and height follows the inverse ratio: for availableWidth 600, (600 - 4) * 6 /
            // 8 + 34 = 481, and tableYmargin = (538 - 481) / 2 = 28.
            if (tableWidth <= availableWidth)
            {
                tableHeight = availableHeight;
                tableXmargin = (availableWidth - tableWidth)/2;
            }
            else
            {
                tableWidth = availableWidth;
                tableHeight = (int)((availableWidth  - 2*(int) columnCount)*3L*rowCount/(4L*columnCount)) + titleBarHeight*(int)rowCount;
                tableYmargin = (availableHeight - tableHeight)/2;
            }

            // Any negative size or margin abandons the update and leaves the previous bounds and
            // styles in place.
            if (tableWidth < 0 ||
                tableHeight < 0 ||
                tableXmargin < 0 ||
                tableYmargin < 0)
            {
                return;
            }

            Rectangle newBounds = new Rectangle(new System.Drawing.Point(tableXmargin + MonitorWallConstants.TableMinBorder, tableYmargin + margin), new System.Drawing.Size(tableWidth, tableHeight));
            tableLayout.Bounds = newBounds;


            // Styles are rebuilt from scratch, so switching to a layout with fewer rows or columns
            // leaves no stale entries.
            tableLayout.ColumnStyles.Clear();
            tableLayout.RowStyles.Clear();

            float summedCellWidth = 0;
            float summedCellHeight = 0;

            tableLayout.ColumnCount = (int)columnCount;
            for (int column = 0; column < columnCount; column++)
            {
                // Each column ends at the integer boundary tableWidth*(column+1)/columnCount, and
                // its width is the gap from the previous boundary, so rounding never drifts and
                // the widths sum to tableWidth exactly. For 676 over 3 columns the boundaries are
                // 225, 450 and 676, giving widths 225, 225 and 226.
                float columnWidth = tableWidth*(column + 1)/columnCount - summedCellWidth;
                tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, columnWidth));
                summedCellWidth += columnWidth;
                layoutMapper.AddColumn(column, columnWidth, summedCellWidth);

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Columns:{0}  Sum:{1}", columnWidth, summedCellWidth);
                }
            }

            tableLayout.RowCount = (int)rowCount;
            for (int row = 0; row < rowCount; row++)
            {
                // Rows use the same boundary scheme, so their heights sum to tableHeight.
                float rowHeight = tableHeight*(row + 1)/rowCount - summedCellHeight;
                tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
                summedCellHeight += rowHeight;
                layoutMapper.AddRow(row, rowHeight, summedCellHeight);

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Rows:{0}  Sum:{1}", rowHeight, summedCellHeight);
                }
            }
            // The separator lines are stretched across the whole client width from x = 0 each time
            // the layout is recomputed.
            line1.Width = ClientSize.Width + 5;
            line2.Width = ClientSize.Width + 5;
            line1.Left = 0;
            line2.Left = 0;
        }

        /// <summary>
        /// Paints one table cell on demand. It draws the disconnected fill, a plain background for
        /// cells without a valid channel, or a cameo with border, title, content and logical
        /// number. Exceptions are logged and not rethrown.
        /// </summary>
        private void OnTableCellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            try
            {
                // Resolves the cell to a grid index and then to a channel; both lookups return -1
                // once a close has begun.
                int gridIndex = GetGridIndexFromPosition(e.Column, e.Row);
                int channelIndex = CalculateChannelIndexFromGridIndex(gridIndex);
                // Non-blocking: if the lock is not free at once, this cell is not painted in this
                // pass and an info line is logged.
                if (System.Threading.Monitor.TryEnter(updateMonitorWallUiLockObject))
                {
                    try
                    {
                        // While the decoder is disconnected, every cell, valid or not, is filled
                        // with the disconnected colour.
                        if (!controller.IsDecoderConnected())
                        {
                            e.Graphics.FillRectangle(brushCameoOnEncoderDisconnected, e.CellBounds);
                            return;
                        }

                        // Covers cells to which the mapper assigns no channel (-1) and channels
                        // beyond the count the controller reports.
                        if (channelIndex < 0 || channelIndex >= controller.ChannelCount())
                        {
                            e.Graphics.FillRectangle(brushDialogBackground, e.CellBounds);
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("OnTableCellPaint (INVALID CHANNEL INDEX): channelIndex:{0}# Column:{1}, Row:{2}, Background, CellBounds:{3}, ClipRectangle:{4}", channelIndex, e.Column, e.Row, e.CellBounds, e.ClipRectangle);
                            }
                            return;
                        }

                        Rectangle cellRect;
                        // A cell belonging to the big cameo draws into the merged rectangle
                        // spanning several grid cells instead of its own bounds.
                        if (layoutMapper.IsGridIndexOfBigCameo(gridIndex))
                        {
                            // big cameo
                            cellRect = layoutMapper.GetBigCameoRect();
                        }
                        else
                        {
                            // regular cameo
                            cellRect = e.CellBounds;
                        }

                        cameoDisplay.DrawCameoBorder(e.Graphics, cellRect);

                        string displayText = controller.GetDisplayString(channelIndex);
                        bool isSequence = controller.IsSequence(channelIndex);
                        CameoConnection.ConnectionState connectionState = controller.GetState(channelIndex);

                        Image overlayImage, waitSymbol;
                        // The controller supplies the snapshot plus the overlay and wait-symbol
                        // images through out parameters, chosen for the given connection state.
                        Image cameoSnapshot = controller.GetSnapshot(channelIndex, connectionState, out overlayImage, out waitSymbol);

                        // The title icon and text are shown for every available channel, and for
                        // sequences even when unavailable; the icon's width sets the text indent.
                        if (connectionState != CameoConnection.ConnectionState.Unavailable || isSequence)
                        {
                            Image icon = isSequence ? ImageManager.ImageSequence : ImageManager.ImageCameo;
                            int indent = MonitorWallCameoDisplay.DrawCameoTitleIcon(e.Graphics, cellRect, icon);
                            cameoDisplay.DrawCameoTitleText(e.Graphics, cellRect, indent, displayText);
                        }

                        cameoDisplay.DrawCameoContent(e.Graphics, cellRect, connectionState, cameoSnapshot, overlayImage, waitSymbol);

                        // Unavailable channels get no logical number.
                        if (connectionState != CameoConnection.ConnectionState.Unavailable)
                        {
                            cameoDisplay.DrawCameoLogicalNumber(e.Graphics, cellRect, controller.GetLogicalNumber(channelIndex));
                        }

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("OnTableCellPaint (CHANNEL CONNECTED) gridIndex:{0}  channelIndex:{1}#  text:'{2}'", gridIndex, channelIndex, displayText);
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(updateMonitorWallUiLockObject);
                    }
                }
                else
                {
                    Logger.InfoFormat("Dropped OnTableCellPaint for gridIndex:{0}  channelIndex:{1}#", gridIndex, channelIndex);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to OnTableCellPaint; {0}", ex);
            }
        }

        /// <summary>
        /// Order matters here. The mapper learns the new layout first, so SetupTableLayout sizes
        /// the table to its grid, and then the controller is told. Finally a single -1 id goes to
        /// UpdateCameos; when the mapper gives no cell for it, GetCellBounds fails and the whole
        /// table is invalidated.
        /// </summary>
        private void CbLayoutSelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // The cast relies on every combo item being a Layout, as AddLayoutToCb adds only
            // those.
            Layout selectedLayout = (Layout)cbLayout.SelectedItem;
            layoutMapper.UpdateLayoutInformation(selectedLayout);
            SetupTableLayout();
            controller.SelectLayout(selectedLayout);
            UpdateCameos(new List<int> { -1 });
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            SetupTableLayout();
        }

        private void OnResize(object sender, EventArgs e)
        {
            // No shutdown check of its own is needed; SetupTableLayout performs it.
            SetupTableLayout();
        }

        private void OnTableMouseClick(object sender, MouseEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // A right-click first records the cell under the pointer, so Clear acts on that cell,
            // and then opens the menu at the click point.
            if (e.Button == MouseButtons.Right)
            {
                RememberCurrentMousePosition(e.X, e.Y);
                contextMenuStrip.Show(tableLayout, new System.Drawing.Point(e.X, e.Y));
            }
        }

        void OnClickClearCell(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // Uses the cell remembered when the menu was opened; the controller does the
            // disconnect.
            int channel = CalculateChannelIndexFromGridIndex(GetGridIndex());
            controller.DisconnectChannel(channel);    
        }

        void OnClickClearAll(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            controller.DisconnectAllChannels();
        }
        #endregion

        #region internal methods

        /// <summary>
        /// Enables the layout selector and the table only while the decoder is connected, so layout
        /// changes, drops and the context menu are unavailable otherwise.
        /// </summary>
        internal void HandleConnectionStateChange()
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // Invoke is synchronous, so the calling thread waits until the UI thread has applied
            // the change.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(HandleConnectionStateChange));
                return;
            }

            bool enabled = controller.IsDecoderConnected();
            cbLayout.Enabled = enabled;
            tableLayout.Enabled = enabled;
        }

        /// <summary>
        /// Repaints the cells of the given channel ids. Each id is mapped to a grid index, and only
        /// that cell's rectangle is invalidated, which later raises OnTableCellPaint for it. An
        /// empty list does nothing.
        /// </summary>
        internal void UpdateCameos(List<int> channelIdsToUpdate)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => UpdateCameos(channelIdsToUpdate)));
                return;
            }
            try
            {
                if (channelIdsToUpdate.Count > 0)
                {
                    // Hits on the big cameo are collected and invalidated once after the loop,
                    // however many ids fall inside it.
                    bool invalidateWithBigCameo = false;
                    foreach (int channelId in channelIdsToUpdate)
                    {
                        // Stops mid-loop if a close begins during the update.
                        if (IsDisposedOrInitiated())
                        {
                            break;
                        }

                        // calculate regular grid indices from channel indices
                        // and update them individually          
                        int gridIndex = CalculateGridIndexFromChannelIndex(channelId);
                        if (layoutMapper.IsGridIndexOfBigCameo(gridIndex))
                        {
                            invalidateWithBigCameo = true;
                        }
                        else
                        {
                            Rectangle cellBounds;
                            // Falls back to repainting the whole table when no cell rectangle can
                            // be computed, for example for grid index -1.
                            if (GetCellBounds(gridIndex, out cellBounds))
                            {
                                tableLayout.Invalidate(cellBounds);
                            }
                            else
                            {
                                tableLayout.Invalidate();
                            }
                        }
                    }
                    if (invalidateWithBigCameo)
                    {
                        // update big cameo
                        Rectangle cellBounds = layoutMapper.GetBigCameoRect();
                        tableLayout.Invalidate(cellBounds);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to UpdateCameos; {0}", ex);
            }
        }

        /// <summary>
        /// Replaces the connection status text; it can be called from any thread.
        /// </summary>
        internal void UpdateConnectionStatusString(string connectionStatusString)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => UpdateConnectionStatusString(connectionStatusString)));
                return;
            }
            lableDecoderConnected.Text = connectionStatusString;
        }

        /// <summary>
        /// Appends a layout to the selector; the combo shows items through their ToString, which
        /// OnSelectedLayoutChanged compares against.
        /// </summary>
        internal void AddLayoutToCb(Layout layout)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => AddLayoutToCb(layout)));
                return;
            }

            cbLayout.Items.Add(layout);
        }

        /// <summary>
        /// Selects the combo item whose LayoutIndex equals newLayoutId. Setting Text to that item's
        /// string selects it in the drop-down list, which raises CbLayoutSelectedIndexChanged; the
        /// comparison skips this when the item is already shown.
        /// </summary>
        internal void OnSelectedLayoutChanged(int newLayoutId)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => OnSelectedLayoutChanged(newLayoutId)));
                return;
            }

            var indexOfNewLayout = 0;
            foreach (Layout l in cbLayout.Items)
            {
                if (l.LayoutIndex == newLayoutId)
                {
                    if (cbLayout.Text != cbLayout.Items[indexOfNewLayout].ToString())
                    {
                        cbLayout.Text = cbLayout.Items[indexOfNewLayout].ToString();
                    }
                    break;
                }
                indexOfNewLayout++;
            }

            // When nothing matches, indexOfNewLayout ends equal to the item count and the first
            // layout is selected. With three items and no match the index is 3, so item 0 is
            // chosen. An empty list selects nothing.
            if (indexOfNewLayout >= cbLayout.Items.Count && cbLayout.Items.Count > 0)
            {
                cbLayout.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Removes every layout from the selector; it can be called from any thread.
        /// </summary>
        internal void ClearLayoutCb()
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(ClearLayoutCb));
                return;
            }
            cbLayout.Items.Clear();
        }

        /// <summary>
        /// Hands the wrapped media stream to the hidden video control, or null when the wrapper or
        /// its stream is missing. Failures are logged at info level and not rethrown.
        /// </summary>
        internal void SetVideoStream(VsdkDataStreamWrapper mediaStreamWrapper)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => SetVideoStream(mediaStreamWrapper)));
                return;
            }

            try
            {
                if (mediaStreamWrapper != null && mediaStreamWrapper.MediaStream != null)
                {
                    vsdkAxCameo1.SetVideoStream(mediaStreamWrapper.MediaStream);
                }
                else
                {
                    vsdkAxCameo1.SetVideoStream(null);
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed SetVideoStream {0}", ex);
            }
        }

        /// <summary>
        /// Grabs the current frame from the hidden video control. Off the UI thread it re-invokes
        /// itself through delegateGetSnapshot and returns that result. Returns null once a close
        /// has begun, when the decoder is not connected, or when the grab throws.
        /// </summary>
        internal Image GetSnapshot()
        {
            if (IsDisposedOrInitiated() || delegateGetSnapshot == null)
            {
                return null;
            }
            
            if (InvokeRequired)
            {
                return (Image)Invoke(delegateGetSnapshot);
            }

            Image snapshot = null;
            try
            {
                // The shutdown state is checked again because it can change while the call is
                // being marshalled.
                if (controller.IsDecoderConnected() && ! IsDisposedOrInitiated())
                {
                    snapshot = vsdkAxCameo1.GetImage();
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Failed GetSnapshot {0}", ex);
            }
            return snapshot;
        }

        /// <summary>
        /// Offers a copy only for Unicode text data while the decoder is connected; the target cell
        /// is checked later in OnTableDragOver.
        /// </summary>
        private void OnTableDragEnter(object sender, DragEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // allow to drag only if VSDK is available
            if (e.Data.GetDataPresent(DataFormats.UnicodeText) && controller.IsDecoderConnected())
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void OnTableDragOver(object sender, DragEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // DragEventArgs carries screen coordinates, so they are converted to table-relative
            // ones before hit testing; remembering the cell also updates the tooltip while
            // dragging.
            System.Drawing.Point pointRelativeToTable = tableLayout.PointToClient(new System.Drawing.Point(e.X, e.Y));
            RememberCurrentMousePosition(pointRelativeToTable.X, pointRelativeToTable.Y);
            int channel = CalculateChannelIndexFromGridIndex(GetGridIndex());

            // allow to drag only if VSDK is available and dataformat is defined
            if (e.Data.GetDataPresent(DataFormats.UnicodeText) && controller.IsDecoderConnected() && channel >= 0)
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Accepts a Unicode text drop onto a valid cell. It hands the text, the target channel and
        /// the layout's cameo count to the controller and activates the window on success. Other
        /// data formats are logged with their format list and ignored.
        /// </summary>
        private void OnTableDragDrop(object sender, DragEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Drag&Drop: Got drop data");
            }

            try
            {
                if (!e.Data.GetDataPresent(DataFormats.UnicodeText))
                {
                    Logger.ErrorFormat("Drag&Drop: wrong format");
                    var formats = e.Data.GetFormats();
                    if (formats != null)
                    {
                        Logger.InfoFormat("Drag&Drop: Number of formats in drop data: {0}", formats.Length);
                        foreach (string dataFormat in formats)
                        {
                            Logger.InfoFormat("Drag&Drop: contained format: {0}", dataFormat);
                        }
                    }

                    return;
                }

                // Drops are ignored when there is no valid layout.
                if (layoutMapper.ValidLayout)
                {
                    System.Drawing.Point pointRelativeToTable = tableLayout.PointToClient(new System.Drawing.Point(e.X, e.Y));
                    // The target cell comes from the drop point itself rather than from
                    // currentGridIndex.
                    int gridIndex = GetGridIndexFromCoordinates(pointRelativeToTable.X, pointRelativeToTable.Y);
                    int channelIndex = CalculateChannelIndexFromGridIndex(gridIndex);
                    if (channelIndex > -1)
                    {
                        int maximumNumberOfCameos = (int) layoutMapper.NumberOfCameos;
                        string dataText = (string) e.Data.GetData(DataFormats.UnicodeText);
                        if (controller.HandleDragAndDrop(channelIndex, maximumNumberOfCameos, dataText))
                        {
                            Activate();
                        }
                    }
                    else
                    {
                        Logger.WarnFormat("Invalid gridIndex:{0} / channelIndex:{1}#", gridIndex, channelIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("Drag&Drop: Exception:{0}", ex);
                // Exceptions that ExceptionHandler judges critical are rethrown; all others are
                // only logged.
                if (ExceptionHandler.IsCritical(ex))
                {
                    throw;
                }
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Moving the mouse on the form border. Forget table index.
            currentGridIndex = -1;
        }

        private int GetGridIndex()
        {
            return currentGridIndex;
        }

        /// <summary>
        /// These mapper lookups return -1 once a close has begun, so callers treat the grid or
        /// channel as invalid.
        /// </summary>
        private int GetGridIndexFromPosition(int column, int row)
        {
            if (IsDisposedOrInitiated())
            {
                return - 1;
            }

            return layoutMapper.GetGridIndexFromPosition(column, row);
        }

        private int CalculateGridIndexFromChannelIndex(int channelIndex)
        {
            if (IsDisposedOrInitiated())
            {
                return -1;
            }

            return layoutMapper.CalculateGridIndexFromChannelIndex(channelIndex);
        }

        private int CalculateChannelIndexFromGridIndex(int gridIndex)
        {
            if (IsDisposedOrInitiated())
            {
                return -1;
            }

            return layoutMapper.CalculateChannelIndexFromGridIndex(gridIndex);
        }

        /// <summary>
        /// Computes a cell's rectangle in table coordinates from the column and row styles: row =
        /// index / columns, column = index - row * columns, and the origin sums the widths and
        /// heights before it. For 3 columns, index 4 is row 1, column 1, placed at x = width of
        /// column 0 and y = height of row 0. Returns false with an empty rectangle for a negative
        /// index or a table without columns.
        /// </summary>
        private bool GetCellBounds(int cameoIndex, out Rectangle cellBounds)
        {
            int columns = tableLayout.ColumnCount;
            if (cameoIndex > -1 && columns > 0)
            {
                int currentRow = cameoIndex / columns;
                int currentColumn = cameoIndex - currentRow * columns;

                float sumColumnWidth = 0;
                for (int column = 0; column < currentColumn; column++)
                {
                    sumColumnWidth += tableLayout.ColumnStyles[column].Width;
                }

                float sumRowHeight = 0;
                for (int row = 0; row < currentRow; row++)
                {
                    sumRowHeight += tableLayout.RowStyles[row].Height;
                }


                cellBounds = new Rectangle((int)sumColumnWidth, (int)sumRowHeight,
                    (int)tableLayout.ColumnStyles[currentColumn].Width,
                    (int)tableLayout.RowStyles[currentRow].Height);
                return true;
            }
            cellBounds = new Rectangle(0, 0, 0, 0);
            return false;
        }

        /// <summary>
        /// Passes the table's current size along with the point so the mapper can locate the
        /// containing cell.
        /// </summary>
        private int GetGridIndexFromCoordinates(int xCoord, int yCoord)
        {
            return layoutMapper.GetGridIndexFromCoordinates(xCoord, yCoord, (uint)tableLayout.Width,
                (uint)tableLayout.Height);
        }

        /// <summary>
        /// Stores the grid index under the given table point. When that index moves to a different
        /// valid cell, the tooltip is refreshed with that cell's channel text.
        /// </summary>
        private void RememberCurrentMousePosition(int xCoord, int yCoord)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            int oldIndex = currentGridIndex;
            currentGridIndex = GetGridIndexFromCoordinates(xCoord, yCoord);
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Previous grid index:{0}   new grid index:{1}   Coord (x/y):{2}/{3}", oldIndex, currentGridIndex, xCoord, yCoord);
            }

            // check if mouse was moved to new cell
            if (oldIndex != currentGridIndex && currentGridIndex != -1 && toolTip != null)
            {
                // make sure that the tooltip shows before moving the mouse and displaying for full length
                toolTip.Hide(tableLayout);
                string toolTipText = controller.GetTooltipString(CalculateChannelIndexFromGridIndex(currentGridIndex));
                toolTip.SetToolTip(tableLayout, toolTipText);
            }
        }

        private void OnTableMouseMove(object sender, MouseEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            RememberCurrentMousePosition(e.X, e.Y);
        }

        /// <summary>
        /// The first close is cancelled and deferred by MonitorWallConstants.ShutdownDelay, and
        /// setting disposeInitiated makes every handler and cross-thread call return early during
        /// the wait. When the timer calls Close again, the flag is already set, so this handler
        /// lets that close proceed.
        /// </summary>
        private void MonitorWallUIFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!IsDisposedOrInitiated())
            {
                e.Cancel = true;
                disposeInitiated = true;
                timerClose.Interval = MonitorWallConstants.ShutdownDelay;
                timerClose.Tick += OnTimerTick;
                timerClose.Start();
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // Stops first so the tick fires only once, then repeats the close.
            timerClose.Stop();
            Close();
        }

        /// <summary>
        /// Raises the shutdown flag before anything else so calls arriving from other threads
        /// return early, then pauses 250 ms. It disposes the controller before the brushes, cameo
        /// display and tooltip, and clears the snapshot delegate. base.Dispose runs in finally even
        /// if one of these steps throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                disposeInitiated = true;
                System.Threading.Thread.Sleep(250);

                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        //make sure that all pending threads are completed
                        if (controller != null)
                        {
                            controller.Dispose();
                            controller = null;
                        }

                        if (components != null) components.Dispose();

                        if (brushDialogBackground != null)
                        {
                            brushDialogBackground.Dispose();
                            brushDialogBackground = null;
                        }

                        if (brushCameoOnEncoderDisconnected != null)
                        {
                            brushCameoOnEncoderDisconnected.Dispose();
                            brushCameoOnEncoderDisconnected = null;
                        }

                        if (cameoDisplay != null)
                        {
                            cameoDisplay.Dispose();
                            cameoDisplay = null;
                        }

                        if (toolTip != null)
                        {
                            toolTip.Dispose();
                            toolTip = null;
                        }

                        delegateGetSnapshot = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MonitorWallUi));
            this.tableLayout = new System.Windows.Forms.TableLayoutPanel();
            this.cbLayout = new Ixdalin.Vms.Client.MonitorWallControl.View.NoWheelComboBox();
            this.lableSelectLayout = new System.Windows.Forms.Label();
            this.lableDecoderConnected = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.line1 = new System.Windows.Forms.GroupBox();
            this.line2 = new System.Windows.Forms.GroupBox();
            this.vsdkAxCameo1 = new Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper.AxCameoWithConverter();
            this.labelInstanceNumber = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.vsdkAxCameo1)).BeginInit();
            this.SuspendLayout();
            // 
            // tableLayout
            // 
            this.tableLayout.AllowDrop = true;
            resources.ApplyResources(this.tableLayout, "tableLayout");
            this.tableLayout.Name = "tableLayout";
            this.tableLayout.CellPaint += new System.Windows.Forms.TableLayoutCellPaintEventHandler(this.OnTableCellPaint);
            this.tableLayout.DragDrop += new System.Windows.Forms.DragEventHandler(this.OnTableDragDrop);
            this.tableLayout.DragEnter += new System.Windows.Forms.DragEventHandler(this.OnTableDragEnter);
            this.tableLayout.DragOver += new System.Windows.Forms.DragEventHandler(this.OnTableDragOver);
            this.tableLayout.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnTableMouseClick);
            this.tableLayout.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnTableMouseMove);
            // 
            // cbLayout
            // 
            this.cbLayout.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLayout.FormattingEnabled = true;
            resources.ApplyResources(this.cbLayout, "cbLayout");
            this.cbLayout.MaximumSize = new System.Drawing.Size(200, 0);
            this.cbLayout.MinimumSize = new System.Drawing.Size(100, 0);
            this.cbLayout.Name = "cbLayout";
            this.cbLayout.SelectedIndexChanged += new System.EventHandler(this.CbLayoutSelectedIndexChanged);
            // 
            // lableSelectLayout
            // 
            resources.ApplyResources(this.lableSelectLayout, "lableSelectLayout");
            this.lableSelectLayout.Name = "lableSelectLayout";
            // 
            // lableDecoderConnected
            // 
            resources.ApplyResources(this.lableDecoderConnected, "lableDecoderConnected");
            this.lableDecoderConnected.Name = "lableDecoderConnected";
            // 
            // labelStatus
            // 
            resources.ApplyResources(this.labelStatus, "labelStatus");
            this.labelStatus.Name = "labelStatus";
            // 
            // line1
            // 
            resources.ApplyResources(this.line1, "line1");
            this.line1.Name = "line1";
            this.line1.TabStop = false;
            // 
            // line2
            // 
            resources.ApplyResources(this.line2, "line2");
            this.line2.Name = "line2";
            this.line2.TabStop = false;
            // 
            // vsdkAxCameo1
            // 
            resources.ApplyResources(this.vsdkAxCameo1, "vsdkAxCameo1");
            this.vsdkAxCameo1.Name = "vsdkAxCameo1";
            this.vsdkAxCameo1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("vsdkAxCameo1.OcxState")));
            // 
            // labelInstanceNumber
            // 
            resources.ApplyResources(this.labelInstanceNumber, "labelInstanceNumber");
            this.labelInstanceNumber.Name = "labelInstanceNumber";
            // 
            // MonitorWallUi
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.line2);
            this.Controls.Add(this.line1);
            this.Controls.Add(this.labelInstanceNumber);
            this.Controls.Add(this.lableDecoderConnected);
            this.Controls.Add(this.tableLayout);
            this.Controls.Add(this.cbLayout);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.lableSelectLayout);
            this.Controls.Add(this.vsdkAxCameo1);
            this.Name = "MonitorWallUI";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MonitorWallUIFormClosing);
            this.Load += new System.EventHandler(this.OnLoaded);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnMouseMove);
            this.Resize += new System.EventHandler(this.OnResize);
            ((System.ComponentModel.ISupportInitialize)(this.vsdkAxCameo1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// The grid whose CellPaint, drag and mouse events drive the whole display.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel tableLayout;
        private NoWheelComboBox cbLayout;
        private System.Windows.Forms.Label lableSelectLayout;
        private System.Windows.Forms.Label lableDecoderConnected;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.GroupBox line1;
        private System.Windows.Forms.GroupBox line2;
        private AxCameoWithConverter vsdkAxCameo1;
        private System.Windows.Forms.Label labelInstanceNumber;
        #endregion
    }
}
