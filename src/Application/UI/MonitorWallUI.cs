/*
 * Shows a monitor wall as a grid of cameo cells and passes the user's layout choices,
 * drag-and-drop assignments and clear commands to a MonitorWallController. Startup builds the
 * helper objects and the controller, and the controller then calls the internal update methods
 * from any thread. Each of those methods moves itself onto the UI thread through a cached delegate
 * and Control.Invoke. SetupTableLayout sizes the TableLayoutPanel and records the same geometry in
 * the LayoutMapper, which painting, hit-testing and invalidation all read back. Closing is
 * delayed: the first close is cancelled, a flag stops all further work, and a timer closes the
 * form again later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer;
using CameraInfo = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using NoWheelComboBox = Ixdalin.Vms.Client.MonitorWallControl.Gui.NoWheelComboBox;
using Ixdalin.VideoSDK.CameoLib;
using Ixdalin.VideoSDK.GCALib;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Application.UI
{
    /// <summary>
    /// Main user interface of monitor wall control.
    /// </summary>
    public sealed class MonitorWallUI : Form
    {
        #region Delegates

        /// <summary>
        /// Signatures passed to Control.Invoke so that calls arriving from non-UI threads run again
        /// on the UI thread with the same arguments.
        /// </summary>
        private delegate void AddLayoutToCbDelegate(Layout layout);
        private delegate void ClearLayoutCbDelegate();
        private delegate Image GetSnapshotDelegate();
        private delegate void HandleConnectionStateChangeDelegate();
        private delegate void SelectedLayoutDelegate(int newLayoutId);
        private delegate void SetVideoStreamDelegate(IDataStream mediaStream);
        private delegate void UpdateCameosDelegate(List<int> channelIdsToUpdate);
        private delegate void UpdateConnectionStatusStringDelegate(string connectionStatusString);

        #endregion

        #region Members

        /// <summary>
        /// One logger shared by all instances; debug formatting is guarded by IsDebugEnabled so the
        /// strings are built only when debug logging is on.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorWallUI));
        /// <summary>
        /// Holds the current grid geometry and the grid-to-channel mapping.
        /// CbLayoutSelectedIndexChanged fills it with the layout, SetupTableLayout with column and
        /// row sizes, and painting, hit-testing and invalidation read it.
        /// </summary>
        private readonly LayoutMapper layoutMapper = new LayoutMapper();
        /// <summary>
        /// Stays null until Startup runs; most handlers call it without a null check.
        /// </summary>
        private MonitorWallController controller;
        private SolidBrush brushDialogBackground;
        private SolidBrush brushCameoOnEncoderDisconnected;
        private MonitorWallCameoDisplay cameoDisplay;
        /// <summary>
        /// Drives the delayed second Close after the first close request has been cancelled.
        /// </summary>
        private readonly System.Windows.Forms.Timer timerClose = new System.Windows.Forms.Timer();
        /// <summary>
        /// Taken only with Monitor.TryEnter in OnTableCellPaint, so a cell paint never waits for
        /// it.
        /// </summary>
        private readonly object updateMonitorWallUiLockObject = new object();
        /// <summary>
        /// False until Startup has built the helpers; until then SetupTableLayout does nothing, so
        /// Load and Resize events that come earlier leave the table untouched.
        /// </summary>
        private bool layoutInitialized;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem menuItemClearCell;
        private ToolStripMenuItem menuItemClearAll;
        private ToolTip toolTip;
        /// <summary>
        /// Grid index of the cell under the mouse, or -1 for none; the context menu's clear-cell
        /// item acts on this value.
        /// </summary>
        private int currentGridIndex = -1;
        /// <summary>
        /// Set when closing or disposal begins; every handler checks it through
        /// IsDisposedOrInitiated and returns early from then on.
        /// </summary>
        private bool disposeInitiated;
        /// <summary>
        /// These fields are cached in the constructor and set to null in Dispose. Each internal
        /// entry point checks its own delegate, so a cross-thread call that comes after disposal
        /// returns instead of invoking.
        /// </summary>
        private HandleConnectionStateChangeDelegate delegateHandleConnectionStateChange;
        private UpdateCameosDelegate delegateUpdateCameos;
        private UpdateConnectionStatusStringDelegate delegateUpdateConnectionStatusString;
        private AddLayoutToCbDelegate delegateAddLayoutToCb;
        private SelectedLayoutDelegate delegateSelectedLayout;
        private ClearLayoutCbDelegate delegateClearLayoutCb;
        private SetVideoStreamDelegate delegateSetVideoStream;
        private GetSnapshotDelegate delegateGetSnapshot;

        private IContainer components;
        private TableLayoutPanel tableLayout;
        private NoWheelComboBox cbLayout;
        private Label lableSelectLayout;
        private Label lableDecoderConnected;
        private Label labelStatus;
        private GroupBox line1;
        private GroupBox line2;
        private AxCameoWithConverter axCameo1;
        private Label labelInstanceNumber;
        #endregion
        #region Constructor

        /// <summary>
        /// Sets up the delegates before InitializeComponent, so they exist before any event can
        /// fire.
        /// </summary>
        public MonitorWallUI()
        {
            delegateHandleConnectionStateChange = HandleConnectionStateChange;
            delegateUpdateCameos = UpdateCameos;
            delegateUpdateConnectionStatusString = UpdateConnectionStatusString;
            delegateAddLayoutToCb = AddLayoutToCb;
            delegateSelectedLayout = OnSelectedLayoutChanged;
            delegateClearLayoutCb = ClearLayoutCb;
            delegateSetVideoStream = SetVideoStream;
            delegateGetSnapshot = GetSnapshot;

            InitializeComponent();

            // The embedded cameo control is kept hidden and small, with its menu, overlay and
            // in-window PTZ turned off. In the code shown it is used only to receive a stream in
            // SetVideoStream and to read an image back in GetSnapshot.
            axCameo1.EnableContextMenu = false;
            axCameo1.EnableOverlay = false;
            axCameo1.OverlayMode = OverlayModeEnum.None;
            axCameo1.EnableInWinPTZ = false;
            axCameo1.Size = new Size(72, 39);
            axCameo1.Visible = false;
        }

        #endregion

        #region Designer

        /// <summary>
        /// Generated designer setup. Bounds and texts come from the resource file; the
        /// table-layout, combobox and form events are wired here. The table is re-laid out in code
        /// by SetupTableLayout.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MonitorWallUI));
            tableLayout = new TableLayoutPanel();
            cbLayout = new NoWheelComboBox();
            lableSelectLayout = new Label();
            lableDecoderConnected = new Label();
            labelStatus = new Label();
            line1 = new GroupBox();
            line2 = new GroupBox();
            axCameo1 = new AxCameoWithConverter();
            labelInstanceNumber = new Label();
            ((ISupportInitialize)axCameo1).BeginInit();
            SuspendLayout();
            // 
            // tableLayout
            // 
            tableLayout.AllowDrop = true;
            resources.ApplyResources(tableLayout, "tableLayout");
            tableLayout.Name = "tableLayout";
            tableLayout.CellPaint += OnTableCellPaint;
            tableLayout.DragDrop += OnTableDragDrop;
            tableLayout.DragEnter += OnTableDragEnter;
            tableLayout.DragOver += OnTableDragOver;
            tableLayout.MouseClick += OnTableMouseClick;
            tableLayout.MouseMove += OnTableMouseMove;
            // 
            // cbLayout
            // 
            cbLayout.DropDownStyle = ComboBoxStyle.DropDownList;
            cbLayout.FormattingEnabled = true;
            resources.ApplyResources(cbLayout, "cbLayout");
            cbLayout.MaximumSize = new Size(200, 0);
            cbLayout.MinimumSize = new Size(100, 0);
            cbLayout.Name = "cbLayout";
            cbLayout.SelectedIndexChanged += CbLayoutSelectedIndexChanged;
            // 
            // lableSelectLayout
            // 
            resources.ApplyResources(lableSelectLayout, "lableSelectLayout");
            lableSelectLayout.Name = "lableSelectLayout";
            // 
            // lableDecoderConnected
            // 
            resources.ApplyResources(lableDecoderConnected, "lableDecoderConnected");
            lableDecoderConnected.Name = "lableDecoderConnected";
            // 
            // labelStatus
            // 
            resources.ApplyResources(labelStatus, "labelStatus");
            labelStatus.Name = "labelStatus";
            // 
            // line1
            // 
            resources.ApplyResources(line1, "line1");
            line1.Name = "line1";
            line1.TabStop = false;
            // 
            // line2
            // 
            resources.ApplyResources(line2, "line2");
            line2.Name = "line2";
            line2.TabStop = false;
            // 
            // axCameo1
            // 
            resources.ApplyResources(axCameo1, "axCameo1");
            axCameo1.Name = "axCameo1";
            axCameo1.OcxState = (AxHost.State)resources.GetObject("axCameo1.OcxState");
            // 
            // labelInstanceNumber
            // 
            resources.ApplyResources(labelInstanceNumber, "labelInstanceNumber");
            labelInstanceNumber.Name = "labelInstanceNumber";
            // 
            // MonitorWallUI
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Control;
            Controls.Add(line2);
            Controls.Add(line1);
            Controls.Add(labelInstanceNumber);
            Controls.Add(lableDecoderConnected);
            Controls.Add(tableLayout);
            Controls.Add(cbLayout);
            Controls.Add(labelStatus);
            Controls.Add(lableSelectLayout);
            Controls.Add(axCameo1);
            Name = "MonitorWallUI";
            FormClosing += MonitorWallUIFormClosing;
            Load += OnLoaded;
            MouseMove += OnMouseMove;
            Resize += OnResize;
            ((ISupportInitialize)axCameo1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        #region Startup
        /// <summary>
        /// Useful when initializing connections before showing ui.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="maxChannelCount"></param>
        /// <param name="videoMonitorNumber"></param>
        public void Startup(string connectionString, int maxChannelCount, int videoMonitorNumber, bool showThumbnails, int instanceNumber)
        {
            // Returns at once if the form is closing or already disposed, so a late call creates
            // no controller.
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // Replaces the texts from the resources with localized strings, and the back colour
            // with the constant monitor wall colour.
            lableSelectLayout.Text = Resources.Resources.MainWindowSelectLayout;
            lableDecoderConnected.Text = Resources.Resources.ConnectionStringNotConnected;
            labelStatus.Text = Resources.Resources.MainWindowStatus;
            axCameo1.Text = string.Empty;
            Text = Resources.Resources.MainWindowTitle;
            BackColor = Color.FromArgb(MonitorWallConstants.ColorBackgroundRed, MonitorWallConstants.ColorBackgroundGreen, MonitorWallConstants.ColorBackgroundBlue);

            // The same two-item menu is shown for every right-click on the table. The clear-cell
            // item relies on the cell recorded by OnTableMouseClick.
            contextMenuStrip = new ContextMenuStrip();
            menuItemClearCell = new ToolStripMenuItem { Text = Resources.Resources.ContextMenuClear };
            contextMenuStrip.Items.Add(menuItemClearCell);
            menuItemClearCell.Click += OnClickClearCell;
            menuItemClearAll = new ToolStripMenuItem { Text = Resources.Resources.ContextMenuClearAll };
            contextMenuStrip.Items.Add(menuItemClearAll);
            menuItemClearAll.Click += OnClickClearAll;

            // Stays off until HandleConnectionStateChange finds that the decoder is connected.
            cbLayout.Enabled = false;

            // Both brushes are owned by the form and disposed in Dispose. Cell painting uses them
            // to fill the background of invalid cells and of every cell while the decoder is
            // disconnected.
            brushDialogBackground = new SolidBrush(Color.FromArgb(MonitorWallConstants.ColorBackgroundRed, MonitorWallConstants.ColorBackgroundGreen, MonitorWallConstants.ColorBackgroundBlue));
            brushCameoOnEncoderDisconnected = new SolidBrush(Color.FromArgb(MonitorWallConstants.ColorEncoderDisconnectedRed, MonitorWallConstants.ColorEncoderDisconnectedGreen, MonitorWallConstants.ColorEncoderDisconnectedBlue));

            cameoDisplay = new MonitorWallCameoDisplay();

            toolTip = new ToolTip();
            // Registers the table with the tooltip at once; RememberCurrentMousePosition later
            // swaps in the text for each cell.
            toolTip.SetToolTip(tableLayout, "");

            // Double buffering on the table reduces flicker when cells are invalidated one by one.
            Helper.SetDoubleBuffered(tableLayout);
            
            labelInstanceNumber.Text = instanceNumber.ToString();

            // This must be set before SetupTableLayout, or that call would return without laying
            // anything out.
            layoutInitialized = true;
            SetupTableLayout();

            // The controller is created last, after the table and helpers exist, because it is
            // passed this form and may call back into it.
            controller = new MonitorWallController(this, connectionString, maxChannelCount, videoMonitorNumber, showThumbnails, instanceNumber);

            // With an empty connection string the controller is still created; only the status
            // label turns red and shows the argument error.
            if (string.IsNullOrEmpty(connectionString))
            {
                lableDecoderConnected.ForeColor = Color.Red;
                UpdateConnectionStatusString(Resources.Resources.ConnectionStringArgumentError);
                Logger.Info("No connection string available. Please enter connection string as program argument.");
            }
        }

        #endregion
        #region Layout Handling

        /// <summary>
        /// Works out a table area with a 4:3 aspect ratio inside the client area, centres it, then
        /// splits it into absolute column and row sizes. The same sizes go to layoutMapper. Without
        /// a valid layout it uses a 1x1 grid.
        /// </summary>
        private void SetupTableLayout()
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            if (layoutInitialized)
            {
                int columns = 1;
                int rows = 1;
                if (layoutMapper.ValidLayout)
                {
                    columns = (int)layoutMapper.GridColumns;
                    rows = (int)layoutMapper.GridRows;
                }

                // Combobox
                lableSelectLayout.Left = MonitorWallConstants.LableSelectLayoutLeft;
                // These controls sit at constant positions; only the table and the two separator
                // lines depend on the window size.
                lableSelectLayout.Top = MonitorWallConstants.LableSelectLayoutTop;
                cbLayout.Left = MonitorWallConstants.CbLayoutLeft;
                cbLayout.Top = MonitorWallConstants.CbLayoutTop;
                line1.Left = MonitorWallConstants.Line1Left;
                line1.Top = MonitorWallConstants.Line1Top;

                // Calculate layout arrangement (in 4:3  format with e.g. 2 pixel border for each cell)
                int tableWidth = 1;
                int tableHeight = 1;
                int offsetX = 0;
                int offsetY = 0;
                int clientWidth = ClientSize.Width - 8;
                // This leaves 8 pixels of width and 62 pixels of height for the margin and the
                // header strip above the table.
                int clientHeight = ClientSize.Height - 32 - 5 - 25;   // 32 + 5 to give space between the line and the table layout
                // If the window is too small the method returns early and keeps the previous table
                // bounds and styles.
                if (clientWidth < 0 || clientHeight < 0)
                {
                    return;
                }

                // Width that fills the full height: 17 pixels per row and 2 per column stay
                // outside the 4:3 area, and the long arithmetic keeps the product from overflowing
                // int. Example: a 2x2 grid with clientHeight 600 gives (600-34)*8/6 = 754, plus 4
                // = 758. If clientWidth is 800, this fits, and offsetX = (800-758)/2 = 21.
                tableWidth = (int)((clientHeight - 17 * rows) * 4L * columns / (3L * rows)) + 2 * columns;
                if (tableWidth <= clientWidth)
                {
                    tableHeight = clientHeight;
                    offsetX = (clientWidth - tableWidth) / 2;
                }
                else
                {
                    tableWidth = clientWidth;
                    // Height-limited case: the width is fixed and the height is derived with the
                    // inverse ratio. Example: a 2x2 grid with clientWidth 400 and clientHeight 600
                    // gives 396*6/8 = 297, plus 34 = 331, and offsetY = (600-331)/2 = 134.
                    tableHeight = (int)((clientWidth - 2 * columns) * 3L * rows / (4L * columns)) + 17 * rows;
                    offsetY = (clientHeight - tableHeight) / 2;
                }

                // A negative result also returns without touching the table, so the table keeps
                // its old bounds and styles.
                if (tableWidth < 0 || tableHeight < 0 || offsetX < 0 || offsetY < 0)
                {
                    return;
                }

                // The table starts 4 pixels in from the left and 37 pixels down, below the header
                // line.
                tableLayout.Bounds = new Rectangle(new Point(offsetX + 4, offsetY + 32 + 5), new Size(tableWidth, tableHeight));

                //----------------------------------------------------------
                tableLayout.ColumnStyles.Clear();
                tableLayout.RowStyles.Clear();

                float sumWidth = 0;
                float sumHeight = 0;

                // Column styles are calculated with the same strategy as screen resolution. The number of columns represents the "screen width"
                tableLayout.ColumnCount = columns;
                for (int i = 0; i < columns; ++i)
                {
                    // tableWidth*(i+1)/columns is integer division, so widths are rounded and the
                    // rounding is spread over the columns. The sum of all widths always equals
                    // tableWidth. Example: width 100 over 3 columns gives 33, 33, 34.
                    float currentWidth = (tableWidth * (i + 1) / columns) - sumWidth;
                    tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, currentWidth));
                    sumWidth += currentWidth;
                    // The mapper gets each width together with the running right edge, in column
                    // order.
                    layoutMapper.AddColumn(i, currentWidth, sumWidth);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Columns:{0}  Sum:{1}", currentWidth, sumWidth);
                    }
                }

                // Row styles are calculated with the same strategy as screen resolution. The number of rows represents the "screen height"
                tableLayout.RowCount = rows;
                for (int i = 0; i < rows; ++i)
                {
                    // Same scheme as the columns: the heights add up exactly to tableHeight, and
                    // the running bottom edge goes to the mapper.
                    float currentHeight = (tableHeight * (i + 1) / rows) - sumHeight;
                    tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, currentHeight));
                    sumHeight += currentHeight;
                    layoutMapper.AddRow(i, currentHeight, sumHeight);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Rows:{0}  Sum:{1}", currentHeight, sumHeight);
                    }
                }
                // The separator lines span the full client width whatever the table size.
                line1.Width = ClientSize.Width + 5;
                line2.Width = ClientSize.Width + 5;

                line1.Left = 0;
                line2.Left = 0;
            }
        }

        #endregion

        #region Table Painting

        /// <summary>
        /// Runs once for each table cell. It maps the cell to a grid index and a channel, then
        /// draws the border, title, content and logical number from the controller's state.
        /// Exceptions are logged and never leave the paint handler.
        /// </summary>
        private void OnTableCellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            try
            {
                //General info: An ui "cell" represents a cameo (and combination of cameos in a big cameo)

                // Determine grid index from cell position
                int gridIndex = GetGridIndexFromPosition(e.Column, e.Row);
                int channelIndex = CalculateChannelIndexFromGridIndex(gridIndex);

                // If the lock cannot be taken at once, the cell is not painted this time and an
                // info line is logged, instead of blocking the UI thread.
                if (Monitor.TryEnter(updateMonitorWallUiLockObject)) //#15381 WORKAROUND (Cameo can freeze eg. when monitor is not shown)
                {
                    try
                    {
                        // While the decoder is disconnected every cell is filled with the
                        // disconnected colour, whatever its channel.
                        if (!controller.IsDecoderConnected())
                        {
                            e.Graphics.FillRectangle(brushCameoOnEncoderDisconnected, e.CellBounds);
                            return;
                        }

                        // Draw background
                        if ((channelIndex < 0) || (channelIndex >= controller.ChannelCount()))  //#13985
                        {
                            // Cells with no channel, or a channel beyond the controller's count,
                            // get only the dialog background.
                            e.Graphics.FillRectangle(brushDialogBackground, e.CellBounds);

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("OnTableCellPaint (INVALID CHANNEL INDEX): channelIndex:{0}# Column:{1}, Row:{2}, Background, CellBounds:{3}, ClipRectangle:{4}",
                                    channelIndex, e.Column, e.Row, e.CellBounds, e.ClipRectangle);
                            }

                            return;
                        }

                        // Now we check if paint event belongs to big cameo
                        Rectangle rect;
                        // A cell that belongs to the big cameo draws into the big cameo's full
                        // rectangle rather than its own cell bounds.
                        if (layoutMapper.IsGridIndexOfBigCameo(gridIndex))
                        {
                            rect = layoutMapper.GetBigCameoRect();
                        }
                        else
                        {
                            rect = e.CellBounds;
                        }

                        cameoDisplay.DrawCameoBorder(e.Graphics, rect);

                        // Get cameo name/source and state
                        string displayString = controller.GetDisplayString(channelIndex);
                        bool isSequence = controller.IsSequence(channelIndex);
                        CameraInfo.CameoConnection.ConnectionState state = controller.GetState(channelIndex);

                        //get cameos
                        Image snapshot, encoderImage;
                        // The return value and the two out images are all passed on to
                        // DrawCameoContent, which chooses between them according to the state.
                        Image snapshotImage = controller.GetSnapshot(channelIndex, state, out snapshot, out encoderImage);

                        // Draw title
                        if ((state != CameraInfo.CameoConnection.ConnectionState.Disconnected) || isSequence)
                        {
                            Image cameoSpecificImage = isSequence ? ImageManager.ImageSequence : ImageManager.ImageCameo;
                            int textOffset = MonitorWallCameoDisplay.DrawCameoTitleIcon(e.Graphics, rect, cameoSpecificImage);
                            cameoDisplay.DrawCameoTitleText(e.Graphics, rect, textOffset, displayString);
                        }

                        cameoDisplay.DrawCameoContent(e.Graphics, rect, state, snapshotImage, snapshot, encoderImage);

                        // Draw logical number
                        if (state != CameraInfo.CameoConnection.ConnectionState.Disconnected)
                        {
                            cameoDisplay.DrawCameoLogicalNumber(e.Graphics, rect, controller.GetLogicalNumber(channelIndex));
                        }

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("OnTableCellPaint (CHANNEL CONNECTED) gridIndex:{0}  channelIndex:{1}#  text:'{2}'", gridIndex, channelIndex, displayString);

                        }

                        return;
                    }
                    finally
                    {
                        // The lock is released in finally, so the early returns above cannot leave
                        // it held.
                        Monitor.Exit(updateMonitorWallUiLockObject);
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

        #endregion

        #region UI Controls

        /// <summary>
        /// Keeps the three layout views in step: layoutMapper gets the selected layout first, then
        /// the table is resized from it, then the controller is told. Setting cbLayout.Text in
        /// OnSelectedLayoutChanged also raises this handler.
        /// </summary>
        private void CbLayoutSelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            Layout selectedLayout = (Layout)cbLayout.SelectedItem;
            layoutMapper.UpdateLayoutInformation(selectedLayout);
            SetupTableLayout();

            controller.SelectLayout(selectedLayout);

            // Update all cells
            List<int> indices = new List<int> { -1 };
            UpdateCameos(indices);
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            SetupTableLayout();
        }

        /// <summary>
        /// This has no disposal check of its own; SetupTableLayout makes it.
        /// </summary>
        private void OnResize(object sender, EventArgs e)
        {
            SetupTableLayout();
        }

        private void OnTableMouseClick(object sender, MouseEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // The cell under the right-click is recorded first, because the clear-cell menu item
            // reads it later through GetGridIndex.
            if (e.Button == MouseButtons.Right)
            {
                RememberCurrentMousePosition(e.X, e.Y);
                contextMenuStrip.Show(tableLayout, new Point(e.X, e.Y));
            }
        }

        private void OnClickClearCell(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // If the mouse has left the table since the menu opened, OnMouseMove has reset the
            // index to -1. The channel passed on then comes from the mapper's answer for -1.
            int channelIndex = CalculateChannelIndexFromGridIndex(GetGridIndex());
            controller.DisconnectChannel(channelIndex);
        }

        private void OnClickClearAll(object sender, EventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            controller.DisconnectAllChannels();
        }

        #endregion

        #region UI Updates

        /// <summary>
        /// Updates the UI on connection state change.
        /// </summary>
        internal void HandleConnectionStateChange()
        {
            // A null delegate means Dispose has already run, so a call arriving from the
            // controller's thread after that does nothing.
            if (IsDisposedOrInitiated() || delegateHandleConnectionStateChange == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has run the same method
                // again.
                Invoke(delegateHandleConnectionStateChange);
                return;
            }

            bool decoderConnected = controller.IsDecoderConnected();
            // Layout choice and the table's mouse and drag input are enabled only while the
            // decoder is connected.
            cbLayout.Enabled = decoderConnected;
            tableLayout.Enabled = decoderConnected;
        }

        /// <summary>
        /// UI call to update cameo information (state, source...)
        /// </summary>
        /// <param name="channelIdsToUpdate">List of cameos to update</param>
        internal void UpdateCameos(List<int> channelIdsToUpdate)
        {
            if (IsDisposedOrInitiated() || delegateUpdateCameos == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                Invoke(delegateUpdateCameos, new object[] { channelIdsToUpdate });
                return;
            }

            try
            {
                // Update table layout
                if (channelIdsToUpdate.Count > 0)
                {
                    bool bigCameoRedrawRequired = false;

                    foreach (int idx in channelIdsToUpdate)
                    {
                        // Disposal can begin between iterations, so the check is repeated for each
                        // index.
                        if (IsDisposedOrInitiated())
                        {
                            break;
                        }
                        int gridIndex = CalculateGridIndexFromChannelIndex(idx);
                        if (layoutMapper.IsGridIndexOfBigCameo(gridIndex))
                        {
                            // Cell belongs to the big cameo, which is redrawn once afterwards
                            bigCameoRedrawRequired = true;
                        }
                        else
                        {
                            Rectangle cellBounds;
                            // If GetCellBounds rejects the index (negative, or no columns yet),
                            // the whole table is repainted instead.
                            if (GetCellBounds(gridIndex, out cellBounds))
                            {
                                tableLayout.Invalidate(cellBounds, false);
                            }
                            else
                            {
                                tableLayout.Invalidate();
                            }
                        }
                    }

                    if (bigCameoRedrawRequired)
                    {
                        // Big Camoe may contain several updated cells...
                        tableLayout.Invalidate(layoutMapper.GetBigCameoRect(), false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Failed to UpdateCameos; {0}", ex);
            }
        }

        /// <summary>
        /// Updates the connection status string.
        /// </summary>
        /// <param name="connectionStatusString"></param>
        internal void UpdateConnectionStatusString(string connectionStatusString)
        {
            if (IsDisposedOrInitiated() || delegateUpdateConnectionStatusString == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                Invoke(delegateUpdateConnectionStatusString, new object[] { connectionStatusString });
                return;
            }
            lableDecoderConnected.Text = connectionStatusString;
        }

        /// <summary>
        /// Adds a layout to the combobox.
        /// </summary>
        /// <param name="layout"></param>
        internal void AddLayoutToCb(Layout layout)
        {
            if (IsDisposedOrInitiated() || delegateAddLayoutToCb == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                Invoke(delegateAddLayoutToCb, new object[] { layout });
                return;
            }

            // Add to combobox
            cbLayout.Items.Add(layout);
        }

        /// <summary>
        /// Selects the combobox item whose LayoutIndex matches. It compares the text first, because
        /// setting Text on a drop-down list selects the item and raises
        /// CbLayoutSelectedIndexChanged, which calls the controller again.
        /// </summary>
        internal void OnSelectedLayoutChanged(int newLayoutId)
        {
            if (IsDisposedOrInitiated() || delegateSelectedLayout == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                Invoke(delegateSelectedLayout, new object[] { newLayoutId });
                return;
            }

            int index = 0;
            foreach (Layout layout in cbLayout.Items)
            {
                if (layout.LayoutIndex == newLayoutId)
                {
                    if (cbLayout.Text != cbLayout.Items[index].ToString())
                    {
                        cbLayout.Text = cbLayout.Items[index].ToString();
                    }
                    break;
                }
                ++index;
            }

            // The index passes the item count only when the loop found no match. In that case the
            // first item is selected; if no items exist, nothing is selected.
            if (index >= cbLayout.Items.Count && cbLayout.Items.Count > 0)
            {
                cbLayout.SelectedIndex = 0; // Use default layout if no other layout matches
            }
        }

        internal void ClearLayoutCb()
        {
            if (IsDisposedOrInitiated() || delegateClearLayoutCb == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                Invoke(delegateClearLayoutCb);
                return;
            }

            cbLayout.Items.Clear();
        }

        internal void SetVideoStream(IDataStream mediaStream)
        {
            if (IsDisposedOrInitiated() || delegateSetVideoStream == null)
            {
                return;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                Invoke(delegateSetVideoStream, new object[] { mediaStream });
                return;
            }
            // Errors from the cameo control are logged at info level and not passed on to the
            // caller.
            try
            {
                axCameo1.SetVideoStream(mediaStream);
            }
            catch (Exception e)
            {
                Logger.InfoFormat("Failed SetVideoStream {0}", e);
            }
        }

        /// <summary>
        /// Reads the current frame of the hidden cameo control. It returns null when the form is
        /// closing, the decoder is disconnected or the control throws.
        /// </summary>
        internal Image GetSnapshot()
        {
            Image image = null;
            if (IsDisposedOrInitiated() || delegateGetSnapshot == null)
            {
                return null;
            }

            // Invoke from calling non-OS UI thread
            if (InvokeRequired)
            {
                // The result of the UI-thread call comes back as object from Invoke and is cast
                // here.
                return (Image)Invoke(delegateGetSnapshot);
            }

            try
            {
                // Disposal is checked again here because it may have begun while the call waited
                // for the UI thread.
                if (controller.IsDecoderConnected() && !IsDisposedOrInitiated())
                {
                    image = axCameo1.GetImage();
                }
                
            }
            catch (Exception e)
            {
                Logger.InfoFormat("Failed GetSnapshot {0}", e);
            }

            return image;
        }

        #endregion

        #region Drag and Drop

        // On empty cell
        private void OnTableDragEnter(object sender, DragEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // Only Unicode text drags are offered a copy effect, and only while the decoder is
            // connected; which cell is entered is not checked here.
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

            // Update mouse position
            Point clientPoint = tableLayout.PointToClient(new Point(e.X, e.Y));
            RememberCurrentMousePosition(clientPoint.X, clientPoint.Y);

            int channelIndex = CalculateChannelIndexFromGridIndex(GetGridIndex());

            // Determine the final drop effects
            if (e.Data.GetDataPresent(DataFormats.UnicodeText) && controller.IsDecoderConnected() && channelIndex >= 0)
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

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

            // The data type is checked again on drop because only text is passed to the
            // controller.
            if (!e.Data.GetDataPresent(DataFormats.UnicodeText))
            {
                Logger.InfoFormat("Drag&Drop: wrong D&D format");
                return;
            }

            // This means that the controller was initialized and a layout is selected.
            if (layoutMapper.ValidLayout)
            {
                // Update mouse position
                Point clientPoint = tableLayout.PointToClient(new Point(e.X, e.Y));

                //Now we can use the function to then get the cell components (Bounds, index) from the coordinates
                GetGridIndexFromCoordinates(clientPoint.X, clientPoint.Y);

                // If the mouse is within a cell, we save it to this variable
                int cellIndex = GetGridIndexFromCoordinates(clientPoint.X, clientPoint.Y);

                //this is an array index, so from 0 counting.
                int channelIndex = CalculateChannelIndexFromGridIndex(cellIndex);

                //valid position then go and deal with it
                if (channelIndex > -1)  //#13985
                {

                    // The drop is handed to the controller with the target channel, the number of
                    // cameos in the layout and the dragged text. A true result brings this window
                    // to the front.
                    int amountOfCameos = (int)layoutMapper.NumberOfCameos;

                    if (controller.HandleDragAndDrop(channelIndex, amountOfCameos, (string)e.Data.GetData(typeof(string))))
                    {
                        Activate();
                    }
                }
                else
                {
                    Logger.WarnFormat("Invalid gridIndex:{0} / channelIndex:{1}#", cellIndex, channelIndex);
                }
            }

        }

        /// <summary>
        /// Moving over the form outside the table clears the stored cell. Re-entering the same cell
        /// then counts as a change and sets the tooltip again.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // invalidate grid index without triggering a table update
            currentGridIndex = -1;
        }

        private int GetGridIndex()
        {
            return currentGridIndex;
        }


        /// <summary>
        /// The -1 returned during disposal passes through the channel mapping, which
        /// OnTableCellPaint then treats as an invalid channel.
        /// </summary>
        private int GetGridIndexFromPosition(int column, int row)
        {
            if (IsDisposedOrInitiated())
            {
                return -1;
            }

            return layoutMapper.GetGridIndexFromPosition(column, row);
        }

        // Returns zero-based grid index of the given cameoNr (e.g. 0 for top left; 1 for 2nd cameo of first row, 2 for 1st cameo of second row, ...)
        private int CalculateGridIndexFromChannelIndex(int channelIndex)
        {
            if (IsDisposedOrInitiated())
            {
                return -1;
            }

            return layoutMapper.CalculateGridIndexFromChannelIndex(channelIndex);
        }

        // Returns zero-based channel index (matches cameo number in conf (0,1,2,...)) of the given gridIndex (e.g. 1st cameo of first row)
        private int CalculateChannelIndexFromGridIndex(int gridIndex)
        {
            if (IsDisposedOrInitiated())
            {
                return -1;
            }

            return layoutMapper.CalculateChannelIndexFromGridIndex(gridIndex);
        }

        // Returns rectangle of specified cameo
        private bool GetCellBounds(int cameoIndex, out Rectangle cellBounds)
        {
            int columnCount = tableLayout.ColumnCount;

            if (cameoIndex > -1 && columnCount > 0)
            {
                int row = cameoIndex / columnCount;
                int column = cameoIndex - row * columnCount;

                float x = 0.0F;
                int i;
                for (i = 0; i < column; ++i)
                {
                    x += tableLayout.ColumnStyles[i].Width;
                }

                float y = 0.0F;
                for (i = 0; i < row; ++i)
                {
                    y += tableLayout.RowStyles[i].Height;
                }

                // The float sums are truncated to int, so the rectangle can be off by one pixel
                // from the painted cell.
                cellBounds = new Rectangle((int)x, (int)y, (int)tableLayout.ColumnStyles[column].Width, (int)tableLayout.RowStyles[row].Height);
                return true;
            }

            cellBounds = new Rectangle(0, 0, 0, 0);
            return false;
        }

        private int GetGridIndexFromCoordinates(int xCoord, int yCoord)
        {
            // Hit-testing uses the table's current pixel size together with the mapper's column
            // and row edges.
            return layoutMapper.GetGridIndexFromCoordinates(xCoord, yCoord, (uint)tableLayout.Width, (uint)tableLayout.Height);
        }

        #endregion

        #region Tooltip

        /// <summary>
        /// Stores the cell under the given table coordinates. When the cell changes to a valid one,
        /// it hides the old tooltip and sets the text the controller gives for that cell's channel.
        /// </summary>
        private void RememberCurrentMousePosition(int xCoord, int yCoord)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            int previousGridIndex = currentGridIndex;
            currentGridIndex = GetGridIndexFromCoordinates(xCoord, yCoord);

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Previous grid index:{0}   new grid index:{1}   Coord (x/y):{2}/{3}", previousGridIndex, currentGridIndex, xCoord, yCoord);
            }

            // Hide tooltip
            if (previousGridIndex != currentGridIndex && currentGridIndex != -1 && toolTip != null)
            {
                toolTip.Hide(tableLayout);
                string tooltipString = controller.GetTooltipString(CalculateChannelIndexFromGridIndex(currentGridIndex));
                toolTip.SetToolTip(tableLayout, tooltipString);
            }
        }

        private void OnTableMouseMove(object sender, MouseEventArgs e)
        {
            if (IsDisposedOrInitiated())
            {
                return;
            }

            // Update mouse position
            RememberCurrentMousePosition(e.X, e.Y);
        }

        #endregion

        #region Life cycle

        /// <summary>
        /// Every handler and update method calls this first; it is true from the first close
        /// request onwards, even before the form is really disposed.
        /// </summary>
        private bool IsDisposedOrInitiated()
        {
            return disposeInitiated || IsDisposed;
        }

        /// <summary>
        /// The first close is cancelled and only arms the timer. When the timer fires, Close runs
        /// again; the flag is now set, so this handler lets the close go ahead. The Tick handler is
        /// added only once, since later calls skip this block.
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
            timerClose.Stop();
            // This is the second Close, and this one is not cancelled.
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The flag is set before anything is released, so UI-thread handlers and
                // cross-thread update calls that come during the pause or the cleanup return
                // early.
                disposeInitiated = true;
                Thread.Sleep(250);

                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        if (controller != null)
                        {
                            // The controller is disposed before the brushes, display helper and
                            // delegates, which it may still reach through this form.
                            controller.Dispose();
                            controller = null;
                        }

                        if (components != null)
                        {
                            components.Dispose();
                        }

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

                        if (contextMenuStrip != null)
                        {
                            contextMenuStrip.Dispose();
                            contextMenuStrip = null;
                        }

                        // Clearing the delegates makes later cross-thread calls to the internal
                        // update methods return at their null check.
                        delegateHandleConnectionStateChange = null;
                        delegateUpdateCameos = null;
                        delegateUpdateConnectionStatusString = null;
                        delegateAddLayoutToCb = null;
                        delegateSelectedLayout = null;
                        delegateClearLayoutCb = null;
                        delegateSetVideoStream = null;
                        delegateGetSnapshot = null;
                    }
                }
            }
            finally
            {
                // The base disposal runs in finally, so the form's handle and child controls are
                // released even if a step above throws.
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
