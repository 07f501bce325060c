using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Static settings. Session-only values live in fields; user options go through
    /// AppConfigStorage, grouped by section and key.
    /// </summary>
    public static class AppConfig
    {

        private static string _appTitle = "CyreZa";
        private static string _workingFileName = "";
        private static string _workingFilePath = "";

        // Programmatically set from command line args.
        // Used by the AppController to set some Developer UI/UX elements.
        // Do not persist to application config!
        private static bool _developerMode = false;

        // Used by the AppController to determine script engine state.
        private static bool _scriptingEnabled = false;

        // Efficient logging.  Thresholds defined in the UI
        private static LogOutputLevel _frontEndLoggerLevel = LogOutputLevel.Informative;
        private static LogOutputLevel _fileLoggerLevel = LogOutputLevel.Informative;

        public const int GRID_SNAP_MIN = 1;
        public const int GRID_SNAP_MAX = 100;
        public const float REFRESH_RATE_MIN = 5.0f;
        public const float REFRESH_RATE_MAX = 60.0f;

        #region Application Configuration

        /// <summary>
        /// This flag controls introduction of functionality for testing and should typically be false.
        /// The user can cause this to be true only by specifying a command line argument which sets it true.
        /// This value is NOT shared with deserialization and cannot be set to anything except by this cmd line argument.
        /// </summary>
        public static bool DeveloperMode { get => _developerMode; set => _developerMode = value; }
        public static LogOutputLevel FrontEndLoggerLevel
        {
            get => _frontEndLoggerLevel;
            set
            {
                _frontEndLoggerLevel = value;
                // Every assignment also updates the live debug logger.
                Factory.Logger.SetLoggerLevel(AppLoggerTypes.Debug, _frontEndLoggerLevel);
            }
        }

        public static LogOutputLevel FileLoggerLevel
        {
            get => _fileLoggerLevel;
            set
            {
                _fileLoggerLevel = value;
                Factory.Logger.SetLoggerLevel(AppLoggerTypes.File, _fileLoggerLevel);
            }
        }

        #endregion

        #region Static Utility Config

        public static string AppTitle { get => _appTitle; }
        public static string AppTitleFull
        {
            // HasData decides whether the file name is shown after the title.
            get => !WorkingFileName.HasData() ? AppTitle : AppTitle + " - " + WorkingFileName;
        }
        public static string WorkingFileName { get => _workingFileName; set => _workingFileName = value; }
        public static string WorkingFilePath { get => _workingFilePath; set => _workingFilePath = value; }

        /// <summary>Highest rate at which gauges may update. (Hz)</summary>
        public static float GaugeRefreshRate
        {
            // Values are clamped to 5 to 60 Hz on write only; a stored value outside that range is
            // returned as it is.
            get => Read("Options", "LiveRefreshRate", 30f);
            set => Write("Options", "LiveRefreshRate", value.LimitToRange(REFRESH_RATE_MIN, REFRESH_RATE_MAX));
        }

        public static bool TableInvertY
        {
            get => Read("Options", "TableInvertY", false);
            set => Write("Options", "TableInvertY", value);
        }

        public static bool SurfaceInvertY
        {
            get => Read("Options", "SurfaceInvertY", false);
            set => Write("Options", "SurfaceInvertY", value);
        }

        public static bool Show3DSurface
        {
            get => Read("Views", "Show3DSurface", true);
            set => Write("Views", "Show3DSurface", value);
        }

        public static bool ShowTableHelp
        {
            get => Read("Views", "ShowTableHelp", false);
            set => Write("Views", "ShowTableHelp", value);
        }

        public static bool ShowCANHelp
        {
            get => Read("Views", "ShowCANHelp", true);
            set => Write("Views", "ShowCANHelp", value);
        }

        public static bool ChartsUseInterpolation
        {
            get
            {
                // Always true; it cannot be configured.
                return true;
            }
        }

        /// <summary>
        /// UI hint to user that they may want to save
        /// the logging layout soon.
        /// </summary>
        public static bool AskSaveLoggingLayout
        {
            get => Read("Logging", "PromptSaveLoggingLayout", true);
            set => Write("Logging", "PromptSaveLoggingLayout", value);
        }

        public static bool AskSaveGaugeLayout
        {
            get => Read("Logging", "PromptSaveGaugesLayout", true);
            set => Write("Logging", "PromptSaveGaugesLayout", value);
        }

        public static int GridSnapSize
        {
            get => Read("Options", "GaugesGridSnapSize", 5);
            // Values are clamped to 1 to 100 on write; the default is 5.
            set => Write("Options", "GaugesGridSnapSize", value.LimitToRange(GRID_SNAP_MIN, AppConfig.GRID_SNAP_MAX));
        }


        public static bool FilterCANWhileDeviceConnected
        {
            get => Read("Comms", "AutoFilterCANOnConnect", true);
            set => Write("Comms", "AutoFilterCANOnConnect", value);
        }

        /// <summary>
        /// Developer mode turns scripting on whatever the stored flag says.
        /// </summary>
        public static bool ScriptingEnabled { get => _scriptingEnabled || _developerMode; set => _scriptingEnabled = value; }


        #endregion

        /// <summary>
        /// Font size is clamped to 8 to 24 on write; the default is 12.
        /// </summary>
        public static double FontSizeNormal { get => Read("Options", "BaseFontSize", 12.0); set => Write("Options", "BaseFontSize", value.LimitToRange(8, 24)); }

            public static bool UsbFastBaudRateEnabled { get => Read("Comms", "UsbFastBaudRateEnabled", true); set => Write("Comms", "UsbFastBaudRateEnabled", value); }

        /// <summary>
        /// Address of the MTC's Ethernet link, read when the device is created; the default is the
        /// device's fixed address.
        /// </summary>
        public static string MtcIpAddress { get => Read("Comms", "MtcIpAddress", Mtc.IP_ADDRESS); set => Write("Comms", "MtcIpAddress", value); }

        public static string Read(string path, string key, string fallback = "") => Factory.AppConfigStorage.Read(path, key, fallback);
        /// <summary>
        /// Limited to value types; strings use the non-generic overloads.
        /// </summary>
        public static T Read<T>(string path, string key, T fallback) where T : struct => Factory.AppConfigStorage.Read<T>(path, key, fallback);

        public static void Write(string path, string key, string value) => Factory.AppConfigStorage.Write(path, key, value);
        public static void Write<T>(string path, string key, T value) where T : struct => Factory.AppConfigStorage.Write<T>(path, key, value);


    }
}
