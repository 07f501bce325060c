/*
 * Wraps one log file for a list view: it keeps the path, device type and file type, and exposes
 * the loaded LogFileData through read-only properties such as Duration, TargetDeviceName and a
 * multi-line tooltip. The load, save-as, export and close commands each pass this instance to
 * Factory.DataLogger, which does the work. Until Data is set, the path lives in the private field
 * and the metadata-based properties fall back to defaults.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.IO;

namespace CyreZa.Core
{
    /// <summary>
    /// This class supports the log file manager view. It stores the data
    /// read when the device is in logging mode.
    /// </summary>
    public class LogFile : BindableBase
    {
        #region Fields
        private string _filePath;
        private DeviceTypes _deviceType;
        private DataLogFileTypes _logFileType;
        #endregion

        #region Commands
        public DelegateCommand CommandLoad { get; }
        public DelegateCommand CommandLoadAsOverlay { get; }
        public DelegateCommand CommandSaveAs { get; }
        public DelegateCommand CommandExportAsCsv { get; }
        public DelegateCommand CommandClose { get; }
        public DelegateCommand CommandShowProperties { get; }
        #endregion Commands

        private bool _isLoaded;
        public string FileName => Path.GetFileName(FilePath);
        public string FilePath
        {
            // Once Data is attached its FilePath wins; the setter writes both copies so they stay
            // the same, then raises FileName because that value is derived from the path.
            get => Data != null ? Data.FilePath : _filePath;
            set
            {
                if (Data != null) { Data.FilePath = value; }
                _ = SetProperty(ref _filePath, value);
                RaisePropertyChanged(nameof(this.FileName));
            }
        }
        public DateTime LastModified
        {
            get
            {
                // Returns the file's creation time, read from the private field rather than from
                // Data, and falls back to the current time when the lookup throws, after logging
                // the error.
                DateTime time = DateTime.Now;
                try { time = File.GetCreationTime(this._filePath); }
                catch (Exception e) { Factory.Logger.Log(e, $"Error getting file creation date from file: {this._filePath}"); }
                return time;
            }
        }
        public DeviceTypes DeviceType
        {
            get => _deviceType;
            set => SetProperty(ref _deviceType, value);
        }
        public string TargetDeviceName
        {
            get
            {
                return Data?.MetaData?.TargetDeviceName ?? "Unknown";
            }
        }
        public DataLogFileTypes LogFileType
        {
            get => _logFileType;
            set => SetProperty(ref _logFileType, value);
        }
        public double Duration
        {
            // Rounded to three decimals, and 0 with no Data; for example 75.5 seconds gives a
            // DurationString of 0:01:15.5 in the general short TimeSpan format.
            get => Data != null ? Math.Round(Data.Duration, 3) : 0;
        }
        public string DurationString
        {
            get => TimeSpan.FromSeconds(Duration).ToString("g");
        }
        public bool IsLoaded
        {
            get => _isLoaded;
            // Raises the change notification on every assignment, even when the value is
            // unchanged.
            set
            {
                _isLoaded = value;
                RaisePropertyChanged(nameof(IsLoaded));
            }
        }

        public LogFileData Data { get; set; }

        public string ToolTipText
        {
            // Unlike TargetDeviceName, the Device line shows nothing rather than Unknown when Data
            // or its MetaData is null.
            get => $"File Name: {this.FileName}\n" +
            $"Date: {this.LastModified}\n" +
            $"Duration: {this.DurationString}\n" +
            $"Device: {this.Data?.MetaData?.TargetDeviceName}\n" +
            $"Serial: {this.Data?.MetaData?.DeviceSerialNumber}\n" +
            $"Firmware: {this.Data?.MetaData?.DeviceFirmware}\n" +
            $"Vehicle: {this.Data?.MetaData?.Vehicle}\n" +
            $"Engine: {this.Data?.MetaData?.Engine}\n" +
            $"ECU: {this.Data?.MetaData?.ECU}\n" +
            $"Transmission: {this.Data?.MetaData?.Transmission}\n" +
            $"Driver: {this.Data?.MetaData?.Driver}\n" +
            $"Venue: {this.Data?.MetaData?.Venue}\n" +
            $"Weather: {this.Data?.MetaData?.Weather}\n" +
            $"Comment: {this.Data?.MetaData?.Comment}";
        }

        public LogFile()
        {
            // The commands are created once here, so the constructor that takes a path gets them
            // too through this().
            CommandLoad = new DelegateCommand(Load);
            CommandLoadAsOverlay = new DelegateCommand(LoadAsOverlay);
            CommandSaveAs = new DelegateCommand(SaveAs);
            CommandExportAsCsv = new DelegateCommand(ExportAsCsv);
            CommandShowProperties = new DelegateCommand(ShowProperties);
            CommandClose = new DelegateCommand(Close);
        }

        public LogFile(string filePath) : this()
        {
            // A null path is refused with an exception rather than left unset, since FileName,
            // Equals and LastModified all read it.
            if (filePath == null) { throw new Exception("Error listing log file: Initialised file path is null."); }
            this.FilePath = filePath;
        }

        public override bool Equals(object obj)
        {
            // Two entries are equal when their paths match by ordinal, case-sensitive string
            // comparison; any other object type is never equal.
            if (!(obj is LogFile item)) { return false; }
            else
            {
                if (item.FilePath == this.FilePath) { return true; }
                else { return false; }
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #region CommandMethods

        /// <summary>
        /// Load, SaveAs, ExportAsCsv and Close hand this instance to Factory.DataLogger and do no
        /// work of their own.
        /// </summary>
        public void Load()
        {
            Factory.DataLogger.LoadLogFile(this);
        }

        public void LoadAsOverlay()
        {

        }

        public void SaveAs()
        {
            Factory.DataLogger.SaveLogFileAs(this);
        }

        public void ExportAsCsv()
        {
            Factory.DataLogger.ExportLogFileAsCsv(this);
        }

        public void ShowProperties()
        {

        }

        public void Close()
        {
            Factory.DataLogger.CloseLogFile(this);
        }

        #endregion CommandMethods
    }
}
