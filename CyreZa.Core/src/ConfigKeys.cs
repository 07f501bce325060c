namespace CyreZa.Core
{
    /// <summary>
    /// Key constants
    /// </summary>
    public static class ConfigKeys
    {
        /// <summary>
        /// Application version
        /// </summary>
        public const string AppVersion = "AppVersion";

        /// <summary>
        /// Last run time
        /// </summary>
        public const string LastRunTime = "LastRunTime";

        /// <summary>
        /// Application language
        /// </summary>
        public const string Language = "Language";

        /// <summary>
        /// Live tune display refresh rate
        /// </summary>
        public const string LiveRefreshRate = "LiveRefreshRate";

        /// <summary>
        /// Invert size 2D tables
        /// </summary>
        public const string TableInvertY = "TableInvertY";

        /// <summary>
        /// Invert Y axis on 3D chart
        /// </summary>
        public const string SurfaceInvertY = "SurfaceInvertY";

        /// <summary>
        /// Show plot view of tables
        /// </summary>
        public const string Show3DSurface = "Show3DSurface";

        /// <summary>
        /// Show table help on opening
        /// </summary>
        public const string ShowTableHelp = "ShowTableHelp";

        /// <summary>
        /// Show CAN view help on opening
        /// </summary>
        public const string ShowCANHelp = "ShowCANHelp";

        /// <summary>
        /// Use interpolation for charts
        /// </summary>
        public const string ChartsUseInterpolation = "ChartInterpolation";

        /// <summary>
        /// Ask to save DL layout
        /// </summary>
        public const string AskSaveLoggingLayout = "PromptSaveLoggingLayout";

        /// <summary>
        /// Ask to save gauges layout
        /// </summary>
        public const string AskSaveGaugeLayout = "PromptSaveGaugesLayout";

        /// <summary>
        /// Size of grid snap size
        /// </summary>
        public const string GaugesGridSnapSize = "GaugesGridSnapSize";

        /// <summary>
        /// Auto Filter CAN on Connect
        /// </summary>
        public const string AutoFilterCANOnConnect = "AutoFilterCANOnConnect";

        /// <summary>
        /// Base font size
        /// </summary>
        public const string BaseFontSize = "BaseFontSize";

        /// <summary>
        /// Key for enabling USB fast baud rate communication
        /// </summary>
        public const string UsbFastBaudRateEnabled = "UsbFastBaudRateEnabled";
    }

    /// <summary>
    /// Key paths
    /// </summary>
    public static class ConfigPaths
    {
        /// <summary>
        /// All paths
        /// </summary>
        public const string Root = "";

        /// <summary>
        /// Path to options contining CAN config
        /// </summary>
        public const string CAN = "CAN";

        /// <summary>
        /// Configuration values
        /// </summary>
        public const string Options = "Options";

        /// <summary>
        /// Communications values
        /// </summary>
        public const string Comms = "Comms";

        /// <summary>
        /// Logging values
        /// </summary>
        public const string Logging = "Logging";

        /// <summary>
        /// Gauges values
        /// </summary>
        public const string Gauges = "Gauges";

        /// <summary>
        /// Paths values
        /// </summary>
        public const string Paths = "Paths";

        /// <summary>
        /// Views values
        /// </summary>
        public const string Views = "Views";

        /// <summary>
        /// Unit groups
        /// </summary>
        public const string Units = "Units";

        /// <summary>
        /// Misc group
        /// </summary>
        public const string Misc = "Misc";
    }
}
