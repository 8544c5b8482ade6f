/*
 * Compile-time constants for the monitor wall client: command-line option names, timing values,
 * RGB colour triples, layout offsets and ratios, XML names and the configuration file location.
 * Because they are const, each value is copied into the code that uses it when that code is
 * compiled.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Application
{
    internal static class MonitorWallConstants
    {
        #region CommandLine 

        /// <summary>
        /// Each option comes as a pair: a long name with the Arg suffix and a one-letter short form
        /// with ArgShort. Both spellings must stay distinct from those of every other option.
        /// </summary>
        internal const string ConnectionStringArg = "connectionString";
        internal const string ConnectionStringArgShort = "c";
        internal const string MaxMonitorNumberArg = "maxMonitorNumber";
        internal const string MaxMonitorNumberArgShort = "m";
        internal const string VideoMonitorNumberArg = "videoMonitorNumber";
        internal const string VideoMonitorNumberArgShort = "v";
        /// <summary>
        /// Named as the lowest allowed video monitor number, so that numbering starts at 1 rather
        /// than 0.
        /// </summary>
        internal const int VideoMonitorNumberMinValue = 1;
        internal const string ShowThumbnailsArg = "showThumbnails";
        internal const string ShowThumbnailsArgShort = "t";
        internal const string LanguageArg = "language";
        internal const string LanguageArgShort = "l";

        #endregion // CommandLine

        #region Constants

        /// <summary>
        /// ProgID string for a COM class; it must match the name the class is registered under.
        /// </summary>
        internal const string DeviceProxyProgId = "GCA.VIP.DeviceProxy";
        /// <summary>
        /// Fixed mutex name, so every running copy of the application refers to the same named
        /// mutex.
        /// </summary>
        internal const string AppMutexName = "MonitorWallApp_Instance_Mutex";
        internal const int ShutdownDelay = 100;
        internal const int TimerFileWatcherDelay = 2000;
        internal const int TimeoutToFinishSequenceStep = 30;

        #region Threads

        internal const int WaitTimeBetweenWorkerThreadCycles = 50;
        internal const int WaitTimeBetweenWorkerThreadCyclesImageManager = 500;
        internal const int TimeBetweenCameoActions = 250;
        internal const int TimeBetweenConnectionChecks = 30;
        #endregion // Threads

        #region Snapshot/CamerasInfo

        /// <summary>
        /// Timeouts are plain integers with no unit attached; the reading code decides what they
        /// mean, so keep new values in the same unit as their neighbours.
        /// </summary>
        internal const int SnapshotTimeout = 60;
        internal const int SnapshotGettingTimeout = 30;
        internal const int CachingTimeoutWhenSnapshotNotNeeded = 600;
        internal const int DisabledDeviceTimeout = 600;
        internal const int UnneededDevicesKeepInCache = 60;
        #endregion // Snapshot

        #region Colors
        /// <summary>
        /// Each colour is three separate integers for red, green and blue, all within 0–255. Equal
        /// components such as (120,120,120) here and (48,48,48) below give greys.
        /// </summary>
        internal const int ColorBackgroundRed = 120;
        internal const int ColorBackgroundGreen = 120;
        internal const int ColorBackgroundBlue = 120;

        internal const int ColorEncoderDisconnectedRed = 48;
        internal const int ColorEncoderDisconnectedGreen = 48;
        internal const int ColorEncoderDisconnectedBlue = 48;

        /// <summary>
        /// Connected, disconnected and failure states each have a pair of colours suffixed 1 and 2.
        /// The failure pair runs from near white (215) to near black (5).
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
        /// The border pair puts its number in the prefix (Color1/Color2), unlike the suffix
        /// numbering used above.
        /// </summary>
        internal const int Color1CameoBorderRed = 172;
        internal const int Color1CameoBorderGreen = 172;
        internal const int Color1CameoBorderBlue = 172;
        internal const int Color2CameoBorderRed = 72;
        internal const int Color2CameoBorderGreen = 72;
        internal const int Color2CameoBorderBlue = 72;
        #endregion // Colors

        #region Layout
        
        /// <summary>
        /// Left/top positions of the layout selector label, combo box and separator line; names
        /// such as Lable are used as spelled elsewhere.
        /// </summary>
        internal const int LableSelectLayoutLeft = 4;
        internal const int LableSelectLayoutTop = 9;
        internal const int CbLayoutLeft = 78;
        internal const int CbLayoutTop = 6;
        internal const int Line1Left = 0;
        internal const int Line1Top = 32;

        /// <summary>
        /// Table margins are a minimum of 4 on the sides, with larger top (37) and bottom (25)
        /// values. TableMinBorderTop is greater than Line1Top (32).
        /// </summary>
        internal const int TableMinBorder = 4;
        internal const int TableMinBorderTop = 37;
        internal const int TableMinBorderBottom = 25;
        internal const int CellTopBorder = 16;
        internal const int CellBorder = 1;

        /// <summary>
        /// Fractions of a height, not absolute sizes. For example, 0.6 + 0.3 = 0.9, so a band
        /// placed at 60% that is 30% tall ends at 90%, still inside the whole.
        /// </summary>
        internal const double LogicalNumberYPosPercentages = 0.6;
        internal const double LogicalNumberHeightPercentages = 0.3;

        /// <summary>
        /// The 4:3 values are private and published through RatioX/RatioY, so a different aspect
        /// ratio only needs those two aliases changed.
        /// </summary>
        private const uint RatioX43 = 4;
        private const uint RatioY43 = 3;

        internal const uint RatioX = RatioX43;
        internal const uint RatioY = RatioY43;
        
        #endregion // Layout

        #region Xml

        /// <summary>
        /// Names in the Xml region; each string must match exactly the spelling used in the XML it
        /// is compared with, so renaming one breaks reading existing data.
        /// </summary>
        internal const string CameraName = "DisplayName";
        internal const string LogicalNumber = "LogicalNumber";
        internal const string EncoderConnectionString = "EncoderConnectionString";
        internal const string EncoderConnectionStringEncrypted = "EncoderConnectionStringEncrypted";
        internal const string EncryptionIv = "EncryptionIV";
        internal const string InputNumber = "InputNumber";
        internal const string StreamNumber = "StreamNumber";
        internal const string Id = "Id";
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
        /// Verbatim string, so the backslash is a literal path separator; the value is a relative
        /// folder, not a full path.
        /// </summary>
        internal const string ConfigFilePath = @"Ixdalin\VMS";
        internal const string ConfigFileName = "MonitorWallControl.cfg";
        #endregion

        #endregion
    }
}
