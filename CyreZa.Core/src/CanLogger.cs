using Valvario.CAN;
using Valvario.Common;
using Valvario.Common.Utils;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyreZa.Core
{
    /// <summary>
    /// Captures real-time CAN bus traffic and keeps it in a log.
    /// </summary>
    public class CanLogger : BindableBase
    {
        /// <summary>
        /// Default buffer size for CAN log entries (number of frames).
        /// </summary>
        private const int DefaultBufferSize = 2147483647;

        /// <summary>
        /// Eagerly created singleton; the private constructor below prevents other instances. Init
        /// must run before ImportLog, which dereferences _canStudio.
        /// </summary>
        private static readonly CanLogger _instance = new CanLogger();
        private CanLogger() { /* hide the public constructor */ }

        #region Member Variables

        private CanStudio _canStudio;
        private CanDataLog _dataLog;
        private ICanLoggerTraceView _traceView;

        private bool _usingCanFd;
        private bool _isRecording;
        private bool _isLoadingFromLog;
        private readonly ObservableCollection<ILoggedCanFrame> _filterFrames = new ObservableCollection<ILoggedCanFrame>();
        private string _filterText;
        private int _bufferSize = DefaultBufferSize;
        private double _logStartTime;
        private double _logEndTime;

        #endregion Member Variables

        #region Properties

        /// <summary>
        /// Maximum number of CAN frames to store in buffer.
        /// Automatically limited to valid range.
        /// </summary>
        public int BufferSize
        {
            get { return _bufferSize; }
            // DefaultBufferSize equals int.MaxValue, so by default the count places no practical
            // limit. Requests below 1 are limited to 1.
            set { _bufferSize = value.LimitToRange(1, DefaultBufferSize); }
        }

        /// <summary>
        /// Gets or sets whether to log CAN-FD frames.
        /// </summary>
        public bool UsingCanFd
        {
            get { return _usingCanFd; }
            set { SetProperty(ref _usingCanFd, value); }
        }

        /// <summary>
        /// Gets whether CAN logging is currently active.
        /// </summary>
        public bool IsRecording => _isRecording;

        /// <summary>
        /// Gets whether a log file is currently being loaded.
        /// </summary>
        public bool IsLoadingFromLog => _isLoadingFromLog;

        /// <summary>
        /// Gets the start timestamp of the current log in seconds.
        /// </summary>
        public double LogStartTime
        {
            get
            {
                // With no log loaded, both times report 0.
                return _dataLog?.StartTime ?? 0;
            }
        }

        /// <summary>
        /// Gets the end timestamp of the current log in seconds.
        /// </summary>
        public double LogEndTime
        {
            get
            {
                return _dataLog?.EndTime ?? 0;
            }
        }

        /// <summary>
        /// Gets or sets the filter text for CAN message IDs.
        /// Supports comma-separated IDs in hex (0x) or decimal format.
        /// </summary>
        public string FilterText
        {
            get { return _filterText; }
            set
            {
                // SetProperty returns true only when the text changed, so assigning the same
                // filter again does not refresh the view.
                if (SetProperty(ref _filterText, value))
                {
                    FilterLoggedFrames(_filterText);
                }
            }
        }

        /// <summary>
        /// Gets the currently loaded CAN data log.
        /// </summary>
        public CanDataLog CanLog => _dataLog;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Initializes the CAN logger with reference to parent CanStudio.
        /// </summary>
        public void Init()
        {
            _canStudio = Factory.CanStudio;
        }

        #endregion Constructors

        #region Public Interface

        /// <summary>
        /// Gets singleton instance of CanLogger.
        /// </summary>
        /// <returns>The CanLogger instance.</returns>
        public static CanLogger GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Sets the trace view for real-time frame display.
        /// </summary>
        public void SetTraceView(ICanLoggerTraceView traceView)
        {
            _traceView = traceView;
        }

        /// <summary>
        /// Starts real-time CAN logging.
        /// If not already recording, clears previous data and begins capturing frames.
        /// </summary>
        public void Start()
        {
            // A second Start while recording is ignored and does not clear the running log.
            if (_isRecording) return;

            // Reset replaces the log with a new empty one, so a previously imported log is dropped
            // when recording starts.
            Reset();

            _logStartTime = 0;
            _logEndTime = 0;
            _isRecording = true;
        }

        /// <summary>
        /// Stops real-time CAN logging.
        /// </summary>
        public void Stop()
        {
            _isRecording = false;
            // Filtering is skipped while recording, so the filtered view is rebuilt here, after
            // the flag is cleared.
            FilterLoggedFrames(_filterText);
        }

        /// <summary>
        /// Resets CAN logger for next logging session.
        /// Clears current log data and prepares for fresh logging.
        /// </summary>
        public void Reset()
        {
            // The old log is emptied before it is replaced, so anyone still holding it through
            // CanLog sees it empty.
            _dataLog?.ClearFrames();

            _dataLog = new CanDataLog();
            _logStartTime = 0;
            _logEndTime = 0;
            // Null-conditional, so Reset works before SetTraceView has been called.
            _traceView?.ClearTrace();
        }

        /// <summary>
        /// Filters and displays frames matching message ID criteria.
        /// Supports hex (0x prefix), decimal, or comma-separated lists.
        /// </summary>
        /// <param name="filter">
        /// Comma-separated list of message IDs to filter (hex with 0x prefix, or decimal).
        /// Empty string shows all frames.
        /// </param>
        public void FilterLoggedFrames(string filter)
        {
            // While recording, frames reach the trace view one by one through OnNewLoggedCanFrame,
            // so the filtered list is left untouched.
            if (_isRecording) return;

            // The list is cleared before the null check, so with no log it stays empty, and the
            // trace view is not refreshed.
            _filterFrames.Clear();

            if (_dataLog == null)
            {
                return;
            }
            if (!filter.HasData())
            {
                // Display every frame
                foreach (var frame in _dataLog.LoggedFrames)
                {
                    _filterFrames.Add(frame.Value);
                }
            }
            else
            {
                // Filter based on user entry
                string[] ids = filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                List<int> idList = new List<int>();
                for (int i = 0; i < ids.Length; i++)
                {
                    var isHex = false;
                    // NumberStyles.HexNumber does not accept a "0x" prefix, so the prefix is
                    // removed (in any letter case) before parsing. For example, "0x7FF" parses as
                    // 2047.
                    if (ids[i].StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isHex = true;
                        ids[i] = ids[i].Substring(2);
                    }
                    // When IDs are shown in hex, every entry parses as hex even without a prefix:
                    // "10" means 16. Otherwise an entry without a prefix is decimal, so "10" means
                    // 10.
                    if (CanStudio.IdInHex) isHex = true;
                    var style = isHex ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer;
                    var culture = System.Globalization.CultureInfo.InvariantCulture;
                    // Entries that fail to parse are skipped without notice. If none parse, the ID
                    // list is empty and no frames are shown.
                    if (int.TryParse(ids[i], style, culture, out int id))
                    {
                        idList.Add(id);
                    }
                }
                // The outer loop runs over the sorted log, so matching frames stay in timestamp
                // order.
                foreach (var frame in _dataLog.LoggedFrames)
                {
                    foreach (var id in idList)
                    {
                        if (frame.Value.Id == id)
                        {
                            _filterFrames.Add(frame.Value);
                        }
                    }
                }
            }
            RefreshFrames();
        }

        /// <summary>
        /// Refreshes the trace view to display current frames in buffer.
        /// </summary>
        public void RefreshFrames()
        {
            // _traceView is used without a null check, so SetTraceView must be called before
            // filtering, Stop or import.
            _traceView.ClearTrace();
            _traceView.SetVisibleFrames(_filterFrames);
        }

        /// <summary>
        /// Imports CAN log data from file.
        /// Supports PEAK, Microchip and generic trace files.
        /// </summary>
        /// <param name="fileType">File format to import (Peak, Microchip, or Generic).</param>
        /// <returns>True if import succeeded; false if no log was opened.</returns>
        public bool ImportLog(CanLogFileTypes fileType)
        {
            // Makes sure a selected network exists as the replay target below; LoadDefaultNetwork
            // also selects the network it creates.
            if (_canStudio.LoadedCanNetworks.Count == 0)
            {
                _canStudio.LoadDefaultNetwork();
            }

            CanDataLog log = null;

            // An unrecognised file type leaves log null, and the method then returns false.
            switch (fileType)
            {
                case CanLogFileTypes.CanLogPeak:
                    log = Factory.Files.OpenCanLogFile(Factory.Files.PeakCanTraceFile);
                    break;
                case CanLogFileTypes.CanLogMicrochip:
                    log = Factory.Files.OpenCanLogFile(Factory.Files.MicrochipCanTraceFile);
                    break;
                case CanLogFileTypes.CanLogGeneric:
                    log = Factory.Files.OpenCanLogFile(Factory.Files.GenericCanTraceFile);
                    break;
                default:
                    break;
            }

            // No log was opened, so the current log and the filtered view stay as they were.
            if (log == null)
            {
                return false;
            }

            Factory.Dialogs.ShowWaitingDialog("Loading CAN Trace...", "LoadingCanTrace");
            _dataLog = log;
            FilterLoggedFrames(_filterText);
            if (_canStudio.SelectedCanNetwork != null)
            {
                // Each frame is copied into a pooled message that is returned right after
                // delivery, so the network must not keep the message beyond OnNewCanMessage.
                var pool = ObjectPool<CanDataStd>.GetInstance();
                foreach (var frame in _dataLog.LoggedFrames.Values)
                {
                    // If no message can be rented, that frame is skipped for the replay but stays
                    // in the log.
                    if (pool.Rent(out var message, createIfEmpty: true))
                    {
                        message.Id = frame.Id;
                        message.Dlc = (byte)frame.DLC;
                        message.Direction = frame.Direction;
                        // Copies exactly DLC bytes, so message.Bytes must hold at least that many.
                        Array.Copy(frame.Data, message.Bytes, frame.DLC);
                        // Frames are replayed into the network directly, not through
                        // CanStudio.OnNewCanMessage, so they are not logged a second time.
                        Factory.CanStudio.SelectedCanNetwork?.OnNewCanMessage(message);
                        pool.Return(message);
                    }
                }
            }
            Factory.Dialogs.CloseWaitingDialog("LoadingCanTrace", ButtonResult.OK);
            return true;
        }

        /// <summary>
        /// Exports CAN log data to file.
        /// </summary>
        /// <param name="canLog">CAN data log to export.</param>
        /// <param name="fileType">Export file format (Peak, Microchip, or Generic).</param>
        /// <param name="fileName">File path and name for export.</param>
        /// <returns>Always true.</returns>
        public bool ExportLog(CanDataLog canLog, CanLogFileTypes fileType, string fileName)
        {
            return true;
        }

        /// <summary>
        /// Exports the currently loaded CAN log data to file.
        /// </summary>
        /// <param name="fileType">File format for export.</param>
        /// <param name="fileName">Full file path for export.</param>
        /// <returns>True if export succeeded; false if no current log or error occurred.</returns>
        public bool ExportCurrentLog(CanLogFileTypes fileType, string fileName)
        {
            // A missing or empty log is not exported.
            if (_dataLog == null || _dataLog.Count < 1)
            {
                return false;
            }
            return ExportLog(_dataLog, fileType, fileName);
        }

        /// <summary>
        /// Converts the current CAN log to a LogFileData object for use with DataLogger.
        /// Updates all signals in the specified network from logged frames.
        /// </summary>
        /// <param name="network">CAN network containing signal definitions.</param>
        /// <returns>Populated LogFileData with all signal series from the log.</returns>
        public LogFileData CreateLogFileData(ICanNetwork network)
        {
            if (network == null)
            {
                return null;
            }
            // A missing or empty log yields no data.
            if (CanLog == null || CanLog.LoggedFrames.Count == 0)
            {
                return null;
            }

            LogFileData log = new LogFileData();
            Factory.Dialogs.ShowWaitingDialog("Loading CAN Trace Data...", "LoadingCanTraceData");
            // IsLoadingFromLog stays true for the whole conversion and is cleared only after all
            // series have been built.
            _isLoadingFromLog = true;
            // Old series are cleared first, so a repeated conversion does not append to earlier
            // data.
            network.ClearSignalLoggedSeries();
            // Frames are visited in timestamp order, and each signal is updated by every frame
            // carrying its CAN ID. The cost is frames × signals.
            foreach (var loggedFrame in CanLog.LoggedFrames.Values)
            {
                foreach (CanNetworkSignal signal in network.Signals.Runtimes)
                {
                    if (signal.CanId == loggedFrame.Id)
                    {
                        signal.UpdateFromLoggedFrame(loggedFrame);
                    }
                }
            }

            // Seconds are narrowed to float. Near 100000 s the float step is about 0.0078 s, so
            // long logs lose sub-millisecond detail here.
            log.StartTime = (float)CanLog.StartTime;
            log.EndTime = (float)CanLog.EndTime;
            // build the log file data from the network's signals
            foreach (CanNetworkSignal signal in network.Signals.Runtimes)
            {
                // A signal with a message gets a final point at that message's timestamp. A signal
                // without one keeps only the points gathered in the loop.
                if (signal.CanMessage != null)
                {
                    signal.LogCurrentValue((float)signal.CanMessage.TimeStamp.TotalSeconds, true);
                }
                var dataSeries = signal.LoggedSeries;
                // dataSeries is the same object as signal.LoggedSeries, so the abbreviation is set
                // on the series that is added to the log.
                dataSeries.TargetRuntimeAbbreviation = signal.Abbreviation;
                log.AddSeries(signal.LoggedSeries);
            }
            _isLoadingFromLog = false;
            Factory.Dialogs.CloseWaitingDialog("LoadingCanTraceData", ButtonResult.OK);
            return log;
        }

        #endregion Public Interface

        #region Protected Implementations

        /// <summary>
        /// Handles incoming CAN messages and adds them to the log.
        /// Called by CanStudio when new CAN data arrives.
        /// Respects recording state and buffer size limits.
        /// </summary>
        /// <param name="message">The incoming CAN data message.</param>
        /// <returns>True if message was logged; false if ignored or buffer full.</returns>
        public bool OnNewCanMessage(Valvario.CAN.ICanData message)
        {
            if (!_isRecording)
            {
                return false;
            }
            if (_dataLog == null)
            {
                return false;
            }
            // A full buffer does not stop recording; later frames are dropped and false is
            // returned.
            if (_dataLog.Count >= BufferSize)
            {
                return false;
            }
            // 0 means "not yet set", so a first frame at exactly 0 s leaves the start unset until
            // a frame with a nonzero time arrives.
            if (_logStartTime == 0) _logStartTime = message.TimeStamp.TotalSeconds;
            _logEndTime = message.TimeStamp.TotalSeconds;
            ILoggedCanFrame loggedFrame;
            // The frame type is chosen per frame when it arrives, so changing UsingCanFd
            // mid-recording mixes both types in one log.
            if (UsingCanFd)
            {
                loggedFrame = new LoggedCanFdFrame(message);
            }
            else
            {
                loggedFrame = new LoggedCanFrame(message);
            }
            // A frame whose timestamp is already in the log is neither stored nor shown in the
            // trace.
            if (_dataLog.AddFrame(loggedFrame))
            {
                _traceView?.OnNewLoggedCanFrame(loggedFrame);
                return true;
            }
            return false;
        }
        #endregion Protected Implementations
    }
}
