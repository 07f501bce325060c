/*
 * Exposes logging settings stored in the "Logging" section of AppConfig. Nothing is cached: every
 * getter reads the store and every setter writes it straight away, then raises
 * LoggingConfigChanged with the changed property's name. This event is raised even when the new
 * value equals the old one. GetLoggingConfig returns one shared instance, the one DataLogging
 * uses, although the public constructor still allows others to be created.
 */
using System.ComponentModel;
using Valvario.Common;

namespace CyreZa.Core
{
    public class LoggingConfig
    {
        private static readonly LoggingConfig _instance = new LoggingConfig();

        public event EventHandler<LoggingConfigEventArgs> LoggingConfigChanged;



        #region DataSettings

        [DisplayName("Rollover Graph")]
        [Description("Remove old values to make space for new values, up to a maximum of 2 mins")]
        public bool RolloverEnabled
        {
            get { return AppConfig.Read<bool>("Logging", "RolloverEnabled", false); }
            set
            {
                AppConfig.Write<bool>("Logging", "RolloverEnabled", value);
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("RolloverEnabled");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }

        [DisplayName("Show Time Axis")]
        [Description("Display the time axis on the log graphs.")]
        public bool ShowTimeAxis
        {
            get { return AppConfig.Read<bool>("Logging", "ShowTimeAxis", false); }
            set
            {
                AppConfig.Write<bool>("Logging", "ShowTimeAxis", value);
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("ShowTimeAxis");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }

        [DisplayName("Show All Tabs")]
        [Description("Display all tabs of a multi-tab logging layout when loading a log file.")]
        public bool ShowAllTabs
        {
            // The stored key is "ShowAllTabsAxis", which differs from the property name. Existing
            // saved settings are found only under that key, while the change event reports
            // "ShowAllTabs".
            get { return AppConfig.Read<bool>("Logging", "ShowAllTabsAxis", false); }
            set
            {
                AppConfig.Write<bool>("Logging", "ShowAllTabsAxis", value);
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("ShowAllTabs");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }

        [DisplayName("Zoom Step")]
        [Description("Increase/Decrease zoom on log graphs.")]
        public float ZoomStep
        {
            // The value is clamped both when read and when written, so an out-of-range stored
            // value such as 500 is returned as 360, and 0 as 0.001.
            get { return AppConfig.Read<float>("Logging", "ZoomStep", 1).LimitToRange(0.001f, 360); }
            set
            {
                AppConfig.Write<float>("Logging", "ZoomStep", value.LimitToRange(0.001f, 360));
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("ZoomStep");
                LoggingConfigChanged?.Invoke(this,  args );
            }
        }

        [DisplayName("Zoom X %")]
        [Description("Zoom by percentage of visible area.")]
        public float ZoomPercent
        {
            get { return AppConfig.Read<float>("Logging", "ZoomPercent", 10).LimitToRange(0.001f, 360); }
            set
            {
                // The setter clamps to just under 100%, so setting 150 stores 99.999 and setting 0
                // stores 0.001.
                AppConfig.Write<float>("Logging", "ZoomPercent", value.LimitToRange(0.001f, 99.999f));
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("ZoomPercent");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }

        [DisplayName("Auto Save On Stop")]
        [Description("Auto save when logging is stopped, after logging has been started.")]
        public bool AutoSaveOnStop
        {
            get { return AppConfig.Read<bool>("Logging", "AutoSaveOnStop", true); }
            set
            {
                AppConfig.Write<bool>("Logging", "AutoSaveOnStop", value);
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("AutoSaveOnStop");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }

        [DisplayName("Logging Frequency")]
        [Description("Set the logging frequency for Live Logging. Actual log events can be faster than this, depending on the number of runtimes running.")]
        public float LoggingFrequency
        {
            // No clamping here. DataLogging.Frequency limits the value to 10–100 before writing
            // it, but writing this property directly stores the value as given.
            get { return AppConfig.Read<float>("Logging", "LoggingFrequency", 30); }
            set
            {
                AppConfig.Write<float>("Logging", "LoggingFrequency", value);
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("LoggingFrequency");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }

        [DisplayName("Save Unchanged Values")]
        [Description("")]
        public bool SaveUnchangedValues
        {
            get { return AppConfig.Read<bool>("Logging", "SaveUnchangedValues", false); }
            set
            {
                AppConfig.Write<bool>("Logging", "SaveUnchangedValues", value);
                var args = new LoggingConfigEventArgs();
                args.PropertiesChanged.Add("SaveUnchangedValues");
                LoggingConfigChanged?.Invoke(this, args);
            }
        }
        #endregion



        public LoggingConfig()
        {

        }

        public static LoggingConfig GetLoggingConfig()
        {
            return _instance;
        }

        /// <summary>
        /// Built from AppFilePaths when this type initializes, giving the
        /// Documents\Valvario\CyreZa\Layouts\default_logging.llf location.
        /// </summary>
        private static string DEFAULT_LAYOUT_PATH = AppFilePaths.MyDocumentsCyreZaPath + "\\" + AppFilePaths.DirectoryLoggingLayouts + "\\" + "default_logging.llf";
    }
}
