/*
 * Holds compile-time constants for the monitor wall client, grouped by use: command-line argument
 * names in long and one-letter forms, a mutex name, delay and timeout values, RGB colour
 * components, pixel offsets for the top of the view, an aspect ratio, and the element and
 * attribute names used for the config file and for serialization. The class has no state and no
 * methods. Each value is read directly by the code that needs it, so changing a value here changes
 * every place that uses it at once.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    internal static class MonitorWallConstants
    {
        #region Constants
        /// <summary>
        /// Each argument has a long name and a one-letter short name, listed as adjacent pairs. The
        /// short letters (c, m, v, t, l) must stay distinct across pairs, so that one letter never
        /// stands for two options.
        /// </summary>
        internal const string ConnectionStringArg = "connectionString";
        internal const string ConnectionStringArgShort = "c";

        internal const string MaxMonitorNumberArg = "maxMonitorNumber";
        internal const string MaxMonitorNumberArgShort = "m";

        internal const string VideoMonitorNumberArg = "videoMonitorNumber";
        internal const string VideoMonitorNumberArgShort = "v";
        /// <summary>
        /// This is the lowest accepted video monitor number, so numbering starts at 1 rather than
        /// 0.
        /// </summary>
        internal const int VideoMonitorNumberMinValue = 1;

        internal const string ShowThumbnailsArg = "showThumbnails";
        internal const string ShowThumbnailsArgShort = "t";

        internal const string LanguageArg = "language";
        internal const string LanguageArgShort = "l";

        /// <summary>
        /// The process-wide identity depends on this exact string. Two builds that use different
        /// strings would not see each other's mutex.
        /// </summary>
        internal const string AppMutexName = "MonitorWallApp_Instance_Mutex";

        internal const int ShutdownDelay = 100;
        internal const int TimerFileWatcherDelay = 2000;

        /// <summary>
        /// When we are in sequence mode and want to go to the next sequence step, then we do it after a certain delay.
        /// If a CameoConnect or CameoDisconnect command is still executed when this delay is over we want to wait until these
        /// commands are finished. In the worst case scenario this operations shhould be finished after (2 * CAMEO_ACTION_TIMEOUT) = 240s
        /// Therefore we check once per second (see StepNextForSequencingTimerCallback) if the CameoConnect or CameoDisconnect
        /// commands are still running. 240 is the maximum value for the TimeoutToFinishSequenceStep.
        /// </summary>
        internal const int TimeoutToFinishSequenceStep = 30;

        /// <summary>
        /// Time between check for decoder connection states
        /// </summary>
        internal const int WaitTimeBetweenWorkerThreadCycles = 50;

        internal const int TimeBetweenCameoActions = 250;

        internal const int TimeBetweenConnectionChecks = 30;

        internal const int WaitTimeBetweenWorkerThreadCyclesImageManager = 500;

        internal const int SnapshotTimeout = 60;

        internal const int SnapshotGettingTimeout = 30;

        /// <summary>
        /// This value and DisabledDeviceTimeout are both 600, written as 10 * 60 so that the factor
        /// of sixty stays visible.
        /// </summary>
        internal const int CachingTimeoutWhenSnapshotNotNeeded = 10*60;

        internal const int DisabledDeviceTimeout = 10 * 60;

        internal const int UnneededDevicesKeepInCache = 60;


        /// <summary>
        /// Each colour is split into three separate int components named Red, Green and Blue. Every
        /// component here lies in the 0 to 255 range of an 8-bit channel. A colour is built only
        /// from the three values that share one prefix.
        /// </summary>
        internal const int ColorBackgroundRed = 120;
        internal const int ColorBackgroundGreen = 120;
        internal const int ColorBackgroundBlue = 120;

        internal const int ColorEncoderDisconnectedRed = 48;
        internal const int ColorEncoderDisconnectedGreen = 48;
        internal const int ColorEncoderDisconnectedBlue = 48;

        /// <summary>
        /// The cameo colours come in numbered pairs, 1 and 2, that follow the same suffix pattern.
        /// Code that picks a pair should take all six values from the same prefix.
        /// </summary>
        internal const int ColorCameoConnected1Red = 158;
        internal const int ColorCameoConnected1Green = 184;
        internal const int ColorCameoConnected1Blue = 233;

        internal const int ColorCameoConnected2Red = 3;
        internal const int ColorCameoConnected2Green = 29;
        internal const int ColorCameoConnected2Blue = 60;

        internal const int ColorCameoDisconnected1Red = 153;
        internal const int ColorCameoDisconnected1Green = 156;
        internal const int ColorCameoDisconnected1Blue = 162;
        
        internal const int ColorCameoDisconnected2Red = 89;
        internal const int ColorCameoDisconnected2Green = 92;
        internal const int ColorCameoDisconnected2Blue = 98;
        
        internal const int ColorCameoDisconnectedOnFailure1Red = 215;
        internal const int ColorCameoDisconnectedOnFailure1Green = 215;
        internal const int ColorCameoDisconnectedOnFailure1Blue = 215;
        
        internal const int ColorCameoDisconnectedOnFailure2Red = 5;
        internal const int ColorCameoDisconnectedOnFailure2Green = 5;
        internal const int ColorCameoDisconnectedOnFailure2Blue = 5;
        
        internal const int ColorCameoTitleRed = 136;
        internal const int ColorCameoTitleGreen = 164;
        internal const int ColorCameoTitleBlue = 206;

        /// <summary>
        /// In the border colours the number comes before "Cameo" in the name, unlike the pairs
        /// above.
        /// </summary>
        internal const int Color1CameoBorderRed = 172;
        internal const int Color1CameoBorderGreen = 172;
        internal const int Color1CameoBorderBlue = 172;

        internal const int Color2CameoBorderRed = 72;
        internal const int Color2CameoBorderGreen = 72;
        internal const int Color2CameoBorderBlue = 72;

        /// <summary>
        /// Positions are given as Left and Top pairs, one pair per element placed above the table.
        /// </summary>
        internal const int LableSelectLayoutLeft = 4;
        internal const int LableSelectLayoutTop = 9;
        internal const int CbLayoutLeft = 78;
        internal const int CbLayoutTop = 6;
        internal const int Line1Left = 0;
        internal const int Line1Top = 32;
        // The cell size without borders
        internal const int TableMinBorder = 4; // top, bottom, left, right
        /// <summary>
        /// At 37, the table's top border lies 5 below Line1Top at 32. Moving either value changes
        /// that gap.
        /// </summary>
        internal const int TableMinBorderTop = 37; // top
        internal const int TableMinBorderBottom = 25; // bottom
        internal const int CellTopBorder = 16; // top border including type of camera icon
        internal const int CellBorder = 1; // border left and bottom.
        
        /// <summary>
        /// These are used as fractions. For a height of 100 they give a y position of 60 and a
        /// height of 30, which ends at 90. Keeping their sum at or below 1.0 keeps the logical
        /// number inside that height.
        /// </summary>
        internal const double LogicalNumberYPosPercentages = 0.6; // y-Position
        internal const double LogicalNumberHeightPercentages = 0.3; // Height

        /// <summary>
        /// The private 4:3 pair is exposed only through RatioX and RatioY. To change the aspect
        /// ratio, point those two at a different private pair. At 4:3, a width of 400 gives a
        /// height of 300.
        /// </summary>
        private const uint RatioX43 = 4;
        private const uint RatioY43 = 3;

        internal const uint RatioX = RatioX43;
        internal const uint RatioY = RatioY43;

        // config file attributes
        internal const string CameraName = "DisplayName";
        /// <summary>
        /// These strings must match the attribute names in existing config files exactly. If one is
        /// renamed, the attribute saved under the old name is no longer found.
        /// </summary>
        internal const string LogicalNumber = "LogicalNumber";
        internal const string EncoderConnectionString = "EncoderConnectionString";
        internal const string EncoderConnectionStringEncrypted = "EncoderConnectionStringEncrypted";
        internal const string EncryptionIv = "EncryptionIV";
        internal const string InputNumber = "InputNumber";
        internal const string StreamNumber = "StreamNumber";

        // serialization/deserialization
        internal const string Id = "Id";
        /// <summary>
        /// The same string serves both writing and reading, which keeps serialization and
        /// deserialization in step.
        /// </summary>
        internal const string Camera = "Camera";
        internal const string CameraList = "CameraList";
        internal const string Content = "Content";
        internal const string Sequence = "Sequence";
        internal const string StepNumber = "StepNumber";
        internal const string DwellTime = "DwellTime";
        internal const string ActionNumber = "ActionNumber";
        internal const string CameraIdRef = "CameraIdRef";
        internal const string EncoderList = "EncoderList";
        internal const string Encoder = "Encoder";
        internal const string EncoderIdRef = "EncoderIdRef";
        /// <summary>
        /// Holds the relative folder and the file name of the config file. The verbatim string
        /// keeps the backslash literal.
        /// </summary>
        internal const string ConfigFilePath = @"Ixdalin\VMS";
        internal const string ConfigFileName = "MonitorWallControl.cfg";

        #endregion
    }
}
