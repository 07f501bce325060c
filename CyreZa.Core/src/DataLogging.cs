/*
 * Runs live data logging and tracks open log files as a process-wide singleton. Start zeroes a
 * stopwatch, takes a first sample from every runtime of the current device, then either lets a
 * timer take samples at the configured frequency or leaves sampling to new data in CAN mode. Stop
 * takes one last sample and may autosave. Opening a log file stops recording, loads the data on a
 * background task, then registers the file, makes it the loaded one and raises events. Layouts are
 * swapped on request or when a new device loads, and the previous layout is offered for saving and
 * disposed.
 */
using Valvario.Common;
using Microsoft.Win32;
using Prism.Ioc;
using CyreZa.Core.Languages;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace CyreZa.Core
{
    public class DataLogging
    {
        /// <summary>
        /// Created during type initialization, so the constructor's calls to the config, the app
        /// controller and the device-loaded subscription all run when the class is first touched.
        /// </summary>
        private static readonly DataLogging _instance = new DataLogging();

        public const int SERIES_INITIAL_CAPACITY = 4096;
        public const float LoggingMinFrequency = 10;
        public const float LoggingMaxFrequency = 100;

        /// <summary>
        /// Static but assigned in the instance constructor; it refers to the shared LoggingConfig
        /// instance that every property here reads through.
        /// </summary>
        private static LoggingConfig _config;

        private LoggingLayout _layout;
        private readonly ApplicationController _appController;

        private System.Timers.Timer _timerLogging;
        private Stopwatch _stopwatch;
        private float _seconds;

        private LogFile _loadedLogFile;
        private readonly List<LogFile> _logFiles;
        private LogFileData _canLogData;

        public LoggingConfig Config
        {
            get { return _config; }
        }

        public LoggingLayout Layout
        {
            get { return _layout; }
        }

        private string _loadedLayoutFile = "";

        public LogFile LoadedLogFile
        {
            get { return _loadedLogFile; }
            // Flags the previous file as no longer loaded and the new one as loaded. LogFileLoaded
            // is raised on every assignment, including null and the same file again.
            set
            {
                if (_loadedLogFile != null)
                {
                    _loadedLogFile.IsLoaded = false;
                }
                _loadedLogFile = value;

                if (_loadedLogFile != null)
                {
                    _loadedLogFile.IsLoaded = true;
                }
                LogFileLoaded?.Invoke(this, new LogFileEventArgs(_loadedLogFile, LogFileEventArgs.LogFileEventTypes.Loaded));
            }
        }

        public LogFileData LoadedLogData {  
            // In the CanStudioOpen state the CAN data given to LoadFromCanStudio is returned and
            // any loaded file is ignored; otherwise the loaded file's data, or null.
            get {
                if (_appController.CurrentAppState == ApplicationStates.CanStudioOpen)
                {
                    return _canLogData;
                }

                return LoadedLogFile?.Data;
            }
        }

        public DataLoggingStatus Status { get; set; }
        public DataLoggingModes LogMode { get; set; } = DataLoggingModes.LogOnFixedInterval;
        public float CursorTime { get; set; }

        public float LogStartTime { 
            // A live recording always spans from 0 to the current Seconds. A stopped session uses
            // the loaded data's own start time, or 0 if nothing is loaded.
            get
            {
                if (Status == DataLoggingStatus.Recording)
                {
                    //Live
                    return 0;
                }

                if (LoadedLogData != null)
                {
                    var logTime = LoadedLogData.StartTime;
                    //Loaded
                    return logTime;
                }

                return 0;
            }
        }

        public float LogEndTime {
            get
            {
                if (Status == DataLoggingStatus.Recording)
                {
                    //Live
                    return Seconds;
                }

                if (LoadedLogData != null) {
                    var logTime = LoadedLogData.EndTime;

                    //Loaded
                    return logTime;
                }

                return Seconds;
            }
        }

        public float Seconds
        {
            get
            {
                // While recording, the time comes live from the stopwatch, rounded to
                // milliseconds, for example 1.23456 s becomes 1.235. Otherwise it returns the
                // value stored by Start, Stop, a log file opening or LoadFromCanStudio.
                if (Status == DataLoggingStatus.Recording)
                {
                    return (float)Math.Round(_stopwatch.Elapsed.TotalSeconds, 3);
                }
                return _seconds;
            }
            private set { _seconds = value; }
        }

        public long MilliSeconds
        {
            get { return _stopwatch.ElapsedMilliseconds; }
        }

        public float LiveVisibleRange { get; set; }

        public float Frequency
        {
            get { return Config.LoggingFrequency; }
            // Only this setter clamps the value. For example, 250 is stored as 100 and 4 as 10, so
            // the timer interval stays between 10 and 100 ms.
            set
            {
                float val = value.LimitToRange(LoggingMinFrequency, LoggingMaxFrequency);
                Config.LoggingFrequency = val;
            }
        }

        public float IntervalSec
        {
            // Derived from the frequency. The default 30 Hz gives 1000/30 ≈ 33.33 ms, or about
            // 0.0333 s.
            get { return IntervalMillis / 1000; }
        }

        public float IntervalMillis
        {
            get { return 1000 / Frequency; }
        }

        public int SessionCounter { get; set; }

        public IReadOnlyCollection<LogFile> LogFiles
        {
            get
            {
                IReadOnlyCollection<LogFile> logFiles;
                lock (_fileLock)
                {
                    // AsReadOnly wraps the live list rather than copying it, so later adds and
                    // removals show through the returned collection. The lock only covers creating
                    // the wrapper.
                    logFiles = _logFiles.AsReadOnly();
                }
                return logFiles;
            }
        }


        private readonly object _fileLock = new object();
        #region Constructors

        private DataLogging()
        {
            _config = LoggingConfig.GetLoggingConfig();
            _appController = Factory.AppController;
            _logFiles = new List<LogFile>();
            InitDataLogging();
        }
        #endregion


        public static DataLogging Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Sets up the timer and stopwatch that Start and Stop drive, and hooks device changes so
        /// logging stops and the layout reloads when the device changes.
        /// </summary>
        public void InitDataLogging()
        {
            Status = DataLoggingStatus.Stopped;
            LiveVisibleRange = LoggingMinFrequency;
            SessionCounter = 0;
            _timerLogging = new System.Timers.Timer();
            _timerLogging.Elapsed += OnLoggingInterval;
            _stopwatch = new Stopwatch();

            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
        }

        #region Save/recall Logging Layouts

        /// <summary>
        /// Does nothing unless the layout reports unsaved changes. Depending on the
        /// AskSaveLoggingLayout setting, the user is either asked first or the layout is saved
        /// without a prompt.
        /// </summary>
        public void SaveLoggingLayout()
        {
            if (Layout == null) return;

            if (Layout?.SaveRequired ?? false)
            {
                if (AppConfig.AskSaveLoggingLayout)
                {
                    if (Factory.Dialogs.AskQuestion("Save Logging Layout", StringsGeneral.SaveLoggingLayoutOnExit, StringsGeneral.Save, StringsGeneral.DontSave))
                    {
                        Factory.Files.SaveLoggingLayout();
                    }
                }
                else
                {
                    Factory.Files.SaveLoggingLayout();
                }
            }
        }

        #endregion

        #region Start/Stop Logging

        public delegate void LoggingEventHandler(object sender, LoggingEventArgs e);
        public event EventHandler<LoggingEventArgs> LoggingStarted;
        public event EventHandler<LoggingEventArgs> LoggingStopped;
        public event EventHandler<LogFileEventArgs> LogFileOpened;
        public event EventHandler<LogFileEventArgs> LogFileLoaded;
        public event EventHandler<LogFileEventArgs> LogFileClosed;
        public event EventHandler<LogFileEventArgs> LogFileListChanged;
        public event EventHandler<LoggingLayoutEventArgs> LoggingLayoutChanged;
        public event EventHandler<LoggingLayoutEventArgs> LoggingLayoutRequiresRebuild;

        public void Start()
        {
            //Halt logging if we are saving to file -- log file saving happens in its own thread
            if (Status == DataLoggingStatus.Saving)
            {
                return;
            }

            if (Status == DataLoggingStatus.Opening)
            {
                return;
            }
            
            //Set default log mode if not CAN log
            if (Factory.AppController.CurrentAppState == ApplicationStates.CanStudioOpen)
            {
                LogMode = DataLoggingModes.LogOnNewData;
            } else
            {
                LogMode = DataLoggingModes.LogOnFixedInterval;
            }

            // Seconds must be zero before the first sample so that the initial values are stamped
            // at time 0: the stopwatch is zeroed and stays stopped until that sample is taken.
            Seconds = 0;
            SessionCounter++;
            _stopwatch.Reset();

            // Status is set before the timer starts; LoggingStarted's handlers clear the logged
            // series, so it is raised before the first sample.
            Status = DataLoggingStatus.Recording;

            var e = new LoggingEventArgs(Status, SessionCounter, Seconds, MilliSeconds, LiveVisibleRange);
            LoggingStarted?.Invoke(this, e);

            //Do the first log as 0
            if (_appController?.CurrentDevice?.Firmware?.Runtimes?.Runtimes != null)
            {
                foreach (var runtime in _appController.CurrentDevice.Firmware.Runtimes.Runtimes)
                {
                    //update only one value now and the others on the first interval
                    runtime.LogCurrentValue(Seconds, true);
                }
            }

            // The stopwatch starts only after the first sample, so later samples are measured
            // from this point.
            _stopwatch.Start();

            //Start the timer if we are doing fixed intervals only
            if (LogMode == DataLoggingModes.LogOnFixedInterval)
            {
                _timerLogging.Interval = IntervalMillis;
                _timerLogging.Start();
            }
        }


        public void Stop(bool isCanLog = false)
        {
            // Passing isCanLog forces this path even when already stopped, which LoadFromCanStudio
            // relies on to set Seconds from the CAN data.
            if (Status != DataLoggingStatus.Stopped || isCanLog)
            {
                _timerLogging?.Stop();
                _stopwatch.Stop();

                if(isCanLog && _canLogData != null)
                {
                    Seconds = _canLogData.Duration;
                } else
                {
                    // The stopwatch time is taken unrounded, and Status switches to Stopped next,
                    // so the final sample and the Stopped event use this stored value instead of
                    // the live stopwatch.
                    Seconds = (float)_stopwatch.Elapsed.TotalSeconds;
                }

                Status = DataLoggingStatus.Stopped;

                //Log last CAN values before stopping if this isn't a CAN log
                if (!isCanLog)
                {
                    if (_appController?.CurrentDevice?.Firmware?.Runtimes?.Runtimes != null)
                    {
                        foreach (var runtime in _appController.CurrentDevice.Firmware.Runtimes.Runtimes)
                        {
                            runtime.LogCurrentValue(Seconds, true);
                        }
                    }
                }

                if (!isCanLog)
                {
                    //AutoSave any changes
                    AutoSave();
                } 

                var e = new LoggingEventArgs(Status, SessionCounter, Seconds, MilliSeconds, LiveVisibleRange);
                LoggingStopped?.Invoke(this, e);
            }
        }

        private void AutoSave()
        {
            if (_appController.CurrentDevice != null)
            { 
                // Short sessions are skipped. A recording stopped at 0.8 s is not autosaved; one
                // stopped at 1.0 s is. The save runs on the dispatcher, and Stop waits for it to
                // finish before raising LoggingStopped.
                if (Config.AutoSaveOnStop && Seconds >= 1)
                {
                    if (_appController?.CurrentDevice?.Firmware?.Runtimes?.Count > 0)
                    {
                        Factory.RunDispatcherActionAndWait(() =>
                            {
                                Factory.Files.AutoSaveLogFile();
                            });

                    }
                }
            }
        }

        #endregion

        #region Save/recall Log Files

        public void SaveLogFileAs(LogFile? logFile = null)
        {
            if (logFile == null)
            {
                logFile = LoadedLogFile;
            }

            // With no log file, a finished recording (as CanSaveLogFile allows) is saved from the
            // device's runtimes.
            if (logFile == null && SessionCounter < 1) return;

            Factory.RunDispatcherAction(() =>
            {
                Factory.Files.SaveLogFileAs(logFile);
            });
        }

        public void ExportLogFileAsCsv(LogFile? logFile = null)
        {
            if (logFile == null)
            {
                logFile = LoadedLogFile;
            }

            // Unlike SaveLogFileAs, exporting needs an actual log file, either the one passed in
            // or the loaded one.
            if (logFile == null) return;

            Factory.RunDispatcherAction(() =>
            {
                Factory.Files.ExportLogFileAsCsv(logFile);
            });
        }

        /// <summary>
        /// Duplicates are detected by the list's equality check and ignored without raising an
        /// event. The event is raised outside the lock.
        /// </summary>
        public void AddLogFile(LogFile logFile)
        {
            var added = false;
            lock (_fileLock)
            {
                if (!_logFiles.Contains(logFile))
                {
                    _logFiles.Add(logFile);
                    added = true;
                }
            }

            if (added)
            {
                LogFileListChanged?.Invoke(this, new LogFileEventArgs(logFile, LogFileEventArgs.LogFileEventTypes.OpenedAndAdded));
            }
       }

        public void CloseLogFile(LogFile? logFile = null)
        {
            if (logFile == null)
            {
                logFile = LoadedLogFile;
            }

            // Nothing happens if the file was not in the list. When the closed file is the loaded
            // one, it is unloaded first, which raises LogFileLoaded with null, and then the Closed
            // and ListChanged events follow, all while the lock is held.
            lock (_fileLock)
            {
                if (_logFiles.Remove(logFile))
                {
                    if (LoadedLogFile != null && LoadedLogFile.Equals(logFile))
                    {
                        LoadedLogFile = null;
                    }

                    LogFileClosed?.Invoke(this, new LogFileEventArgs(logFile, LogFileEventArgs.LogFileEventTypes.ClosedAndRemoved));
                    LogFileListChanged?.Invoke(this, new LogFileEventArgs(logFile, LogFileEventArgs.LogFileEventTypes.ClosedAndRemoved));
                }
            }
        }

        /// <summary>
        /// Only the list is emptied; LoadedLogFile keeps whatever it held. The event carries no
        /// file, just the ClosedAll type.
        /// </summary>
        public void ClearLogFiles()
        {

            lock (_fileLock)
            {
                _logFiles.Clear();
            }

            LogFileListChanged?.Invoke(this, new LogFileEventArgs() { EventType = LogFileEventArgs.LogFileEventTypes.ClosedAll });
        }



        /// <summary>
        /// Stopping first keeps a recording from running across a layout swap. Reloading the path
        /// that is already loaded does nothing. If the file fails to load, the current layout stays
        /// in place, and the old layout is offered for saving only once the new one has loaded.
        /// </summary>
        public void LoadLoggingLayout(string layoutPath = null)
        {
            Stop(false);

            if (layoutPath == null)
            {
                layoutPath = _appController.CurrentDevice?.LoggingLayoutPath;
            }

            if (layoutPath != null && layoutPath != _loadedLayoutFile)
            {
                var layout = Factory.Files.LoadLoggingLayout(layoutPath);

                if (layout == null) return;

                SaveLoggingLayout();

                if (_layout != null)
                {
                    _layout.Dispose();
                }

                _layout = layout;
                _loadedLayoutFile = layoutPath;
                CyreZa.Core.Factory.Logger.Log(
                    "Loaded logging layout: " + layoutPath,
                    LogLevel.Verbose);
                LoggingLayoutChanged?.Invoke(this, new LoggingLayoutEventArgs(layout));
            }
        }

        public void RaiseRebuildLayoutEvent()
        {

            LoggingLayoutRequiresRebuild?.Invoke(this, new LoggingLayoutEventArgs(Layout));
        }

        /// <summary>
        /// The current device's layout is loaded first. A LogFile with no path or data makes
        /// OpenLogFile show the CSV file picker.
        /// </summary>
        public void ImportLogFromCsv()
        {
            LoadLoggingLayout();
            LogFile logFile = new LogFile()
            {
                LogFileType = DataLogFileTypes.CSVLogFile
            };
            OpenLogFile(logFile);
        }

        public void OpenLogFile()
        {
            LoadLoggingLayout();
            LogFile logFile = new LogFile();
            OpenLogFile(logFile);
        }

        /// <summary>
        /// Loading happens on a background task. A file that already has Data skips the picker and
        /// the reading step and is used as it is. A newly picked path that is already in the list
        /// gets a warning and is not opened. A cancelled picker leaves the path empty, so no data
        /// is read.
        /// </summary>
        public void OpenLogFile(LogFile file)
        {
            Stop();

            bool? dataUsed = false;
            Factory.Task.Run(() =>
            {
                if (file.Data == null)
                {
                    bool openFile = true;
                    if (!file.FilePath.HasData())
                    {
                        if (file.LogFileType == DataLogFileTypes.CSVLogFile)
                        {
                            if (Factory.Files.CSVLogFile.OpenFileDialog())
                            {
                                file.FilePath = Factory.Files.CSVLogFile.FullPath;
                            }
                        } else
                        {
                            if (Factory.Files.LogFile.OpenFileDialog())
                            {
                                file.FilePath = Factory.Files.LogFile.FullPath;
                            }
                        }
                    }

                    if (openFile && file.FilePath.HasData())
                    {
                        lock (_fileLock)
                        {
                            if (_logFiles.Contains(file))
                            {
                                Factory.Logger.Log(StringsGeneral.LogFileAlreadyOpen, LogLevel.Warning);
                                openFile = false;
                            }
                        }
                    }

                    if (openFile && file.FilePath.HasData())
                    {
                        file.Data = file.LogFileType == DataLogFileTypes.CSVLogFile ? Factory.Files.ImportLogFileFromCsv(file.FilePath) : Factory.Files.OpenLogFile(file.FilePath);
                    }
                }

                if (file.Data != null)
                {

                    Factory.Dialogs.ShowWaitingDialog(StringsGeneral.LoadingLogFileData, WaitingDialogTypes.LoadLogFile.ToString());

                    var dev = _appController.CurrentDevice;

                    // Runtimes are built from the logged data for native logs and for CSV imports
                    // aimed at a new user device. The device is looked up by the name stored in
                    // the file's metadata, and if none matches, this is skipped.
                    if (file.Data.CsvImportOptions == null || file.Data.CsvImportOptions.TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice)
                    {
                        var userDev = Factory.AppController.UserDevices.FindUserDevice(file.Data.MetaData.TargetDeviceName);
                        userDev?.CreateRuntimesFromLoggedData(file.Data);
                    }

                    dataUsed = true;
                }
            }).Await(() =>
            {
                // Registers and loads the file only if the background step produced data. The
                // waiting dialog is closed on every path, including after a cancelled picker.
                if (dataUsed.GetValueOrDefault() && file.Data != null)
                {
                    Seconds = file.Data.Duration;
                    AddLogFile(file);
                    LoadedLogFile = file;

                    CyreZa.Core.Factory.Logger.Log(
                        "Loaded logging data from file.",
                        LogLevel.Informative);
                    LogFileOpened?.Invoke(this, new LogFileEventArgs(file, LogFileEventArgs.LogFileEventTypes.Loaded));
                }

                Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.LoadLogFile.ToString());
            });
        }

        public void LoadLogFile(LogFile file)
        {
            if (file == null) return;

            OpenLogFile(file);
        }

        /// <summary>
        /// Seconds ends up as the data's EndTime, replacing the Duration that Stop wrote.
        /// </summary>
        public void LoadFromCanStudio(LogFileData log)
        {
            if (log == null) return;
            _canLogData = log;
            Stop(isCanLog:true);
            Seconds = log.EndTime;
        }

        #endregion

        /// <summary>
        /// Timer callback, which runs on a thread-pool thread. The time is read once so every
        /// runtime in a tick gets the same stamp. The status check drops ticks that arrive after
        /// Stop has switched to Stopped.
        /// </summary>
        private void OnLoggingInterval(object sender, System.Timers.ElapsedEventArgs e)
        {
            float time = Seconds;

            if (Status == DataLoggingStatus.Recording)
            {
                if (_appController.CurrentDevice?.Firmware?.Runtimes?.Runtimes != null)
                {
                    foreach (var runtime in _appController.CurrentDevice.Firmware.Runtimes.Runtimes)
                    {
                        runtime.LogCurrentValue(time, false);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: the recording ends first, then the new device's layout is loaded,
        /// then any file tied to the previous device is unloaded.
        /// </summary>
        private void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            Stop(false);
            LoadLoggingLayout();
            LoadedLogFile = null;
        }
    }
}
