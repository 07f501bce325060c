/*
 * Holds the settings for reading a CSV file into a log. The constructor loads each one from the
 * config store, and SaveDefaults writes every one back. Enum options are stored as their integer
 * values and cast back on load, so they round-trip through int.
 */
namespace CyreZa.Core
{
    /// <summary>
    /// How a CSV file is read into a log. A new instance starts from the defaults last saved with
    /// <see cref="SaveDefaults"/>.
    /// </summary>
    public class CsvImportOptions
    {
        /// <summary>
        /// All nine options are read and written under this one section and keyed by their property
        /// names, so renaming a property leaves its saved value behind.
        /// </summary>
        private const string CONFIG_PATH = "CsvImport";

        public CsvTargetDeviceTypes TargetDeviceType { get; set; }

        public string TargetDeviceName { get; set; }

        public CsvHeaderMatchOptions HeaderMatchingMode { get; set; }

        public CsvHeaderCaseMatchOptions HeadersCaseMatchMode { get; set; }

        public CsvDataImportOptions DataImportMode { get; set; }

        public char Delimiter { get; set; }

        /// <summary>
        /// Lines starting with this text are skipped before the header line; empty skips none.
        /// </summary>
        public string CommentChar { get; set; }

        /// <summary>
        /// Zero-based column holding the time.
        /// </summary>
        public int TimeChannel { get; set; }

        public CsvTimeUnits TimeUnits { get; set; }

        public CsvImportOptions()
        {
            // A stored integer that matches no member of the enum is still cast, so the property
            // can hold a value outside the declared members.
            TargetDeviceType = (CsvTargetDeviceTypes)AppConfig.Read<int>(CONFIG_PATH, nameof(TargetDeviceType), (int)CsvTargetDeviceTypes.ValvarioDevice);
            TargetDeviceName = AppConfig.Read(CONFIG_PATH, nameof(TargetDeviceName), "");
            HeaderMatchingMode = (CsvHeaderMatchOptions)AppConfig.Read<int>(CONFIG_PATH, nameof(HeaderMatchingMode), (int)CsvHeaderMatchOptions.MatchAbbreviation);
            HeadersCaseMatchMode = (CsvHeaderCaseMatchOptions)AppConfig.Read<int>(CONFIG_PATH, nameof(HeadersCaseMatchMode), (int)CsvHeaderCaseMatchOptions.IgnoreCase);
            DataImportMode = (CsvDataImportOptions)AppConfig.Read<int>(CONFIG_PATH, nameof(DataImportMode), (int)CsvDataImportOptions.ImportAsDisplayValue);
            // The delimiter is stored as text. Only its first character is kept, and an empty
            // stored value falls back to a comma. For example, a stored ";;" gives ';'.
            string delimiter = AppConfig.Read(CONFIG_PATH, nameof(Delimiter), ",");
            Delimiter = delimiter.Length > 0 ? delimiter[0] : ',';
            CommentChar = AppConfig.Read(CONFIG_PATH, nameof(CommentChar), "#");
            TimeChannel = AppConfig.Read<int>(CONFIG_PATH, nameof(TimeChannel), 0);
            TimeUnits = (CsvTimeUnits)AppConfig.Read<int>(CONFIG_PATH, nameof(TimeUnits), (int)CsvTimeUnits.Seconds);
        }

        /// <summary>
        /// Stores these options as the defaults of the next import.
        /// </summary>
        public void SaveDefaults()
        {
            AppConfig.Write<int>(CONFIG_PATH, nameof(TargetDeviceType), (int)TargetDeviceType);
            // A null name is written as empty, so it reloads as "" rather than null.
            AppConfig.Write(CONFIG_PATH, nameof(TargetDeviceName), TargetDeviceName ?? "");
            AppConfig.Write<int>(CONFIG_PATH, nameof(HeaderMatchingMode), (int)HeaderMatchingMode);
            AppConfig.Write<int>(CONFIG_PATH, nameof(HeadersCaseMatchMode), (int)HeadersCaseMatchMode);
            AppConfig.Write<int>(CONFIG_PATH, nameof(DataImportMode), (int)DataImportMode);
            // It is written as a one-character string, which the constructor reads back by taking
            // its first character.
            AppConfig.Write(CONFIG_PATH, nameof(Delimiter), Delimiter.ToString());
            // A null CommentChar is saved as empty, which on reload means no lines are skipped.
            AppConfig.Write(CONFIG_PATH, nameof(CommentChar), CommentChar ?? "");
            AppConfig.Write<int>(CONFIG_PATH, nameof(TimeChannel), TimeChannel);
            AppConfig.Write<int>(CONFIG_PATH, nameof(TimeUnits), (int)TimeUnits);
        }
    }
}
