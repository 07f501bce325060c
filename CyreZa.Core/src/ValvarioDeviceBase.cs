/*
 * Holds the behaviour shared by one family of devices: discovery and loss, opening and closing,
 * loading a firmware definition, downloading calibration data, sending variable updates, bulk
 * uploads, storing, passwords, script transfer and choosing firmware files. Derived classes supply
 * the transport through the abstract members, and this class keeps the state around them. Open
 * clears the queues and calls OpenDevice. A download finishes in OnCalDataDownloaded or
 * OnCalDataDownloadFailed, and a one-shot 5000 ms timer turns a stall into a failure. Variable
 * changes go through StageVariableForUpdate into UpdateQueue, and a derived SendVariableUpdates
 * drains it through GetNextVariableForUpdate. Static events report each step to listeners, with
 * the device as sender.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

using Valvario.Common;

using Prism.Mvvm;

namespace CyreZa.Core
{

    /// <summary>
    /// Base implemenation of a device based on the Valvario Octopus MCU and firmware
    /// </summary>
    public abstract class ValvarioDeviceBase : DeviceBase, IValvarioDevice
    {
        #region EVENTS

        /// <summary>
        /// These events are static, so a handler added once hears every device of every derived
        /// type and must read the sender or the Device in the event args to tell them apart.
        /// </summary>
        public static event EventHandler<DeviceEventArgs>? DeviceDiscovered;
        public static event EventHandler<DeviceEventArgs>? DeviceLost;
        public static event EventHandler<DeviceEventArgs>? DeviceOpening;
        public static event EventHandler<DeviceEventArgs>? DeviceOpened;
        public static event EventHandler<DeviceEventArgs>? DeviceClosed;
        public static event EventHandler<DeviceEventArgs>? DevicePasswordChanged;
        public static event EventHandler<DeviceEventArgs>? DeviceScriptStorageChanged;
        /// <summary>
        /// Unlike the other events, this one carries a ScriptSystemStatus instead of
        /// DeviceEventArgs, so the device is known only from the sender.
        /// </summary>
        public static event EventHandler<ScriptSystemStatus>? DeviceScriptSystemStatusChanged;

        #endregion

        /// <summary>
        /// Stages of a bulk calibration upload. Off is declared first, so the checks "&gt; Off" in
        /// OnDeviceLost mean that an upload stage is active. Only Off, Begin and Error are set or
        /// tested in this class.
        /// </summary>
        public enum BulkUploadState
        {
            Off,
            Begin,
            InProgress,
            End,
            Done,
            Error
        };

        /// <summary>
        /// Used as the length limit for the current-password prompts and copied into
        /// MetaData.MaxPasswordLength by UpdateMetaData, so the new-password prompts get the same
        /// limit once metadata has been refreshed.
        /// </summary>
        public const int DefaultMaxPasswordLength = 32;

        /// <summary>
        /// Static, so one flag is shared by all device instances. OnStoreComplete clears it for all
        /// of them.
        /// </summary>
        private static bool _storeRequired;

        private int _flashPageSize = 64; // Less Octopus Header, only applicable to Hydra
        private int _flashPageCount = 128; // max of 128 total variables per PCB

        /// <summary>
        /// Set to EditingOffline once a firmware definition loads, to EditingOnline once
        /// calibration data has downloaded, and to Closed by Close. OnCalDataDownloadFailed reads
        /// it to decide whether to close the cal file.
        /// </summary>
        private DeviceEditModes _editingMode;
        /// <summary>
        /// Holds the firmware definition. It is replaced and disposed only through the Firmware
        /// setter, which keeps a value only when it implements IValvarioFirmware.
        /// </summary>
        protected IValvarioFirmware? pFirmware = null;
        protected bool pDiscovered = false;
        protected int _detectedVendorID = 0;
        protected int _detectedDeviceID = 0;
        protected int _detectedUserID = 0;
        protected VersionInfo _detectedFirmware = new VersionInfo();
        protected int _detectedBootcode = 0;
        /// <summary>
        /// Starts at -1 and is exposed read-only through DetectionPortOrId. Only derived classes
        /// can change it.
        /// </summary>
        protected int _detectionPortOrId = -1;
        /// <summary>
        /// Packets waiting to be written to the device. It is a concurrent queue because staging
        /// happens on the caller's thread while draining can happen on comms threads.
        /// </summary>
        protected readonly ConcurrentQueue<VariableDataPacket> _updateQueue;
        /// <summary>
        /// Cleared by Open and by a failed download. Only derived classes add items to it.
        /// </summary>
        protected readonly ConcurrentQueue<IVariable> _downloadQueue;
        /// <summary>
        /// True while the device is open only to push a cal file. This skips layout saving and the
        /// opened event, uses the ConnectedToUpload status, and closes the device after a store or
        /// after a cancelled upload.
        /// </summary>
        protected bool _openingToUploadOnly = false;
        protected string? _filePathToUpload;
        /// <summary>
        /// Toggled only by CalDataImportBegin and CalDataImportEnd, and exposed as
        /// CalImportInProgress.
        /// </summary>
        protected bool _importingCalData = false;
        protected string _manufacturedDateString = "";

        protected int _hardwareVersionMajor;
        protected int _hardwareVersionMinor;
        protected System.Timers.Timer? _downloadTimer = null;
        /// <summary>
        /// -1 means no variable download is running. OnDeviceReconnected starts a fresh download
        /// only in that state, and both the success path and the failure path put it back to -1.
        /// </summary>
        protected int _currentVariableDownloadID = -1;
        protected IProgressDialog? _progressDialog;
        protected IProgressDialog? _scriptProgressDialog;
        /// <summary>
        /// A nonzero value marks a download in progress, so OnDeviceLost treats a lost connection
        /// as a failed download and calls OnCalDataDownloadFailed.
        /// </summary>
        protected int _downloadCount = 0;
        protected int _downloadRetryCount = 0;

        /// <summary>
        /// Cleared on open, on device loss and on a failed download, so no packet from an earlier
        /// session is treated as still pending.
        /// </summary>
        protected VariableDataPacket? _variableBeingUpdated = null;
        protected bool pUpdatesPaused = false;
        /// <summary>
        /// Set to Begin by PauseUpdates(true). While it is above Off, a drained queue ends the
        /// upload in OnUpdateQueueComplete, and a lost device abandons it in OnDeviceLost.
        /// </summary>
        protected BulkUploadState pCalFileUploadStatus = BulkUploadState.Off;
        protected int _lastStreamRxTime = 0;
        protected int _streamsThisSecond = 0;
        protected double _streamHz = 0.0;
        /// <summary>
        /// Starts at 100. Every later set is blended with the previous value through
        /// Filtering.LowPass, so the value only moves from 100 gradually.
        /// </summary>
        protected double _streamCompressionFactor = 100.0;
        protected uint _updateCounter;
        protected DeviceScriptManager _scriptStorage;

        /// <summary>
        /// Stored in the "Paths" config section under a key that ends with the device abbreviation.
        /// For abbreviation "AB", the key is LoggingLayoutPath_AB and the default is
        /// logging_default_AB.llf in the logging layout file's initial directory.
        /// </summary>
        public string LoggingLayoutPath
        {
            set
            {
                AppConfig.Write("Paths", "LoggingLayoutPath_" + Abbreviation, value);
            }
            get
            {
                return AppConfig.Read("Paths", "LoggingLayoutPath_" + Abbreviation, Path.Combine(Factory.Files.LoggingLayoutFile.InitialDirectory, "logging_default_" + Abbreviation + ".llf"));
            }
        }

        public string GaugeLayoutPath
        {
            set
            {
                AppConfig.Write("Paths", "GaugeLayoutPath_" + Abbreviation, value);
            }
            get
            {
                return AppConfig.Read("Paths", "GaugeLayoutPath_" + Abbreviation, Path.Combine(Factory.Files.GaugeLayoutFile.InitialDirectory, "gauges_default_" + Abbreviation + ".glf"));
            }

        }

        /// <summary>
        /// Has no setter and no config entry. The path is always built from the application base
        /// directory, the device's RootPath and its abbreviation.
        /// </summary>
        public string RuntimesLayoutPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"Device\\{RootPath}\\layouts\\runtimes_view_{Abbreviation}.rlf");
            }
        }

        /// <summary>
        /// Derived classes implement these members for their hardware. The open and close sequences
        /// in this class call OpenDevice and CloseDevice between their own state resets and events.
        /// </summary>
        public abstract int DiscoveryTimeout { get; }

        public abstract IBootloader? Bootloader { get; }

        public abstract bool DetectDevice();

        protected abstract void OpenDevice();

        protected abstract void CloseDevice();

        protected abstract bool ConnectComms();

        protected abstract bool DisconnectComms();

        public abstract void DownloadCalData();

        protected abstract void SendVariableUpdates();

        /// <summary>
        /// Assigning a new value disposes the previous firmware first. An assigned object that is
        /// not an IValvarioFirmware leaves the field null, so both Firmware and ValvarioFirmware
        /// read null afterwards.
        /// </summary>
        public override IFirmware? Firmware
        {
            get
            {
                return pFirmware;
            }
            set
            {
                if (pFirmware != null)
                {
                    pFirmware.Dispose();
                }
                pFirmware = value as IValvarioFirmware;
            }
        }

        public IValvarioFirmware? ValvarioFirmware
        {
            get
            {
                return pFirmware;
            }
        }

        public virtual int MaxCommsBufferSize { get => 8; }

        public virtual int CommsHeaderSize { get => 0; }

        /// <summary>
        /// This is the room left for payload in one comms buffer. With the base values it is 8 - 0
        /// = 8. A derived class with a 2-byte header and the same buffer would get 6.
        /// </summary>
        public virtual int MaxCommsDataLength
        {
            get
            {
                return MaxCommsBufferSize - CommsHeaderSize;
            }
        }



        /// <summary>
        /// Creates the script manager, both queues and the download timer before any event can
        /// reach the instance. The base constructor runs first with the same identity arguments.
        /// </summary>
        protected ValvarioDeviceBase(int id, string name, string abbreviation, DeviceTypes deviceType, ConnectionTypes connectionType, string rootPath, string fwExtension, uint serial = 0) : base(id, name, abbreviation, deviceType, connectionType, rootPath, fwExtension, serial)
        {
            _scriptStorage = new DeviceScriptManager(this);
            _downloadQueue = new ConcurrentQueue<IVariable>();
            _updateQueue = new ConcurrentQueue<VariableDataPacket>();
            pDiscovered = false;
            UpdateAvailable = false;
            // The timer is one-shot (AutoReset false) and set to 5000 ms. If it is not stopped
            // before it elapses, OnCalDataDownloadTimedOut runs on a timer thread and fails the
            // download. Stop() here leaves it idle until a derived class starts it.
            _downloadTimer = new System.Timers.Timer();
            _downloadTimer.Interval = 5000;
            _downloadTimer.AutoReset = false;
            _downloadTimer.Stop();
            _downloadTimer.Elapsed += OnCalDataDownloadTimedOut;
            // The handler receives every reported variable change. OnVariableChanged acts only on
            // mapped input sources.
            Variable.VariableChanged += OnVariableChanged;
        }


        /// <summary>
        /// Defaults to 1. Its use as a multiplier is left to derived classes.
        /// </summary>
        public virtual int CommsTimeoutScalar { get; set; } = 1;


        public int DetectionPortOrId { get => _detectionPortOrId; }
        /// <summary>
        /// Setting this does not simply assign the field. It runs DiscoveryChanged, which handles
        /// the lost and found transitions before the field is updated.
        /// </summary>
        public bool Discovered
        {
            get => pDiscovered;
            set => DiscoveryChanged(value);
        }

        public int FlashPageCount
        {
            get => _flashPageCount;
            protected set
            {
                _flashPageCount = value;
            }
        }

        public int FlashPageSize
        {
            get => _flashPageSize;
            protected set
            {
                _flashPageSize = value;
            }
        }

        public int BootCode
        {
            get => _detectedBootcode;
            set => _detectedBootcode = value;
        }

        /// <summary>
        /// Formats as uppercase hex, at least two digits. For example 10 gives "0A" and 300 gives
        /// "12C", because X2 sets a minimum width, not a maximum.
        /// </summary>
        public virtual string BootCodeString
        {
            get
            {
                return _detectedBootcode.ToString("X2");
            }
        }

        public int HardwareVersion { set; get; }

        public int Revision { protected set; get; }

        public virtual string HardwareVersionString
        {
            get
            {
                return HardwareVersion.ToString("X2");
            }
        }

        public virtual int ManufacturedDay { set; get; }

        public virtual int ManufacturedMonth { set; get; }

        public virtual int ManufacturedYear { set; get; }

        /// <summary>
        /// Some older Octopus devices are only able to read MD/Y from their manufactured date
        /// but without any year info
        /// </summary>
        public string ManufacturedDate
        {
            get
            {
                // With no year known, this returns the stored raw string, which stays empty unless
                // a derived class fills it. Otherwise day, month and year are joined with slashes,
                // with no zero padding.
                if (ManufacturedYear < 1)
                {
                    return _manufacturedDateString;
                }
                return $"{ManufacturedDay}/{ManufacturedMonth}/{ManufacturedYear}";
            }
        }

        public ConcurrentQueue<VariableDataPacket> UpdateQueue => _updateQueue;

        /// <summary>
        /// Compares against the order in which ConnectionStatuses is declared: Connected and every
        /// status declared after it count as connected.
        /// </summary>
        public virtual bool IsConnected
        {
            get
            {
                if (Comms != null && Comms.ConnectionStatus >= ConnectionStatuses.Connected)
                {
                    return true;
                }
                return false;
            }
        }

        public virtual DeviceEditModes EditingMode
        {
            get => _editingMode;
            set
            {
                _editingMode = value;
            }
        }


        /// <summary>
        /// The first nonzero reading is taken as it is, so the average does not start from the
        /// initial 0. Later readings are blended with the previous rate through Filtering.LowPass.
        /// </summary>
        public double StreamFrequency
        {
            get => _streamHz;
            protected set
            {
                _streamHz = _streamHz == 0 ? value : Filtering.LowPass(_streamHz, value, 90);
            }
        }

        public double StreamCompressionFactor
        {
            get => _streamCompressionFactor;
            protected set
            {
                _streamCompressionFactor = Filtering.LowPass(_streamCompressionFactor, value, 95);
            }
        }

        public virtual uint UpdateCounter => _updateCounter;

        public bool CalImportInProgress => _importingCalData;

        public virtual string CalFileExtension { get => Abbreviation; }

        public DeviceScriptManager ScriptStorage => _scriptStorage;


        public abstract int ScriptMemorySize { get; protected set; }

        #region SUPPORT_FLAGS

        public virtual bool SupportsCanFd => false;

        public virtual bool SupportsDataLogging => false;

        public virtual bool SupportsErrorCodes => false;

        public virtual bool SupportsLongTermData => false;

        public virtual bool SupportsSelfTest => false;

        /// <summary>
        /// Capability flags default to off. Derived classes override the flags their hardware
        /// supports.
        /// </summary>
        public virtual bool SupportsUploadFromClosed => false;

        /// <summary>
        /// Defaults to true, so calibration data is read from the device before a write is
        /// expected, unless a derived class overrides it.
        /// </summary>
        public virtual bool MustDownloadBeforeUploading => true;

        public virtual bool UpdateAvailable { get; protected set; }

        public virtual string HelpUrlRoot => "";

        #endregion

        #region DISCOVERY_OPENING_CLOSING

        /// <summary>
        /// Static wrapper over the shared flag, so setting it through any device affects them all.
        /// </summary>
        public static bool StoreRequired { get => _storeRequired; set => _storeRequired = value; }


        /// <summary>
        /// Acts only on a real change in state. A repeated report of the same state only reassigns
        /// the field. For example, while the device is open and Connected, a loss report sets Lost,
        /// raises DeviceLost, runs OnDeviceLost and shows a reconnection wait dialog. A later
        /// discovery sees Lost, returns to Connected, calls OnDeviceReconnected and closes that
        /// same dialog.
        /// </summary>
        protected virtual void DiscoveryChanged(bool discovered)
        {
            if (!discovered && pDiscovered)
            {
                // Cleared first, so a second loss report while this one runs (the detection timer
                // ticks again while the dialog waits on the UI thread) finds the device already lost.
                pDiscovered = false;
                // A live connection becomes Lost, so a later discovery can resume it. Any other
                // state above Disconnected drops back to Searching. Disconnected is left as it is.
                if (Comms.ConnectionStatus == ConnectionStatuses.Connected)
                {
                    Comms.ConnectionStatus = ConnectionStatuses.Lost;
                }
                else if (Comms.ConnectionStatus > ConnectionStatuses.Disconnected)
                {
                    Comms.ConnectionStatus = ConnectionStatuses.Searching;
                }

                RaiseDeviceLostEvent(new DeviceEventArgs { Device = this, Message = CyreZa.Core.Languages.Errors.DeviceConnectionLost });
                // Reconnection handling and the wait dialog happen only when this device is the
                // app's current one and the app is in DeviceOpen. Any other device just raises the
                // event and refreshes bindings.
                if (Factory.AppController.AppStateMachine!.CurrentState == ApplicationStates.DeviceOpen && Factory.AppController.CurrentDevice == this)
                {
                    OnDeviceLost();
                    // The dialog key joins the dialog type, the name and the unique ID.
                    // CloseWaitingDialog in the discovery branch builds the same string, so the
                    // two must stay identical. The dialog's button runs
                    // OnSearchForDeviceCancelled.
                    Factory.Dialogs.ShowWaitingDialog(CyreZa.Core.Languages.StringsGeneral.SearchingForDevice,
                        $"{WaitingDialogTypes.DeviceReconnection} {Name} {UniqueID}",
                        CyreZa.Core.Languages.StringsGeneral.EditOffline,
                        OnSearchForDeviceCancelled);
                }
                RaisePropertyChanged(string.Empty);
            }
            else if (discovered && !pDiscovered)
            {
                // The status on rediscovery picks what to resume. Lost restores the connection,
                // Downloading restarts the calibration download, Connected needs nothing, and any
                // other status is treated as a fresh find.
                switch (Comms.ConnectionStatus)
                {
                    case ConnectionStatuses.Lost:
                        Comms.ConnectionStatus = ConnectionStatuses.Connected;
                        OnDeviceReconnected();
                        break;
                    case ConnectionStatuses.Downloading:
                        DownloadCalData();
                        break;
                    case ConnectionStatuses.Connected:
                        break;
                    default:
                        Comms.ConnectionStatus = ConnectionStatuses.Found;
                        OnDiscovered();
                        break;
                }

                RaiseDeviceDiscoveredEvent(new DeviceEventArgs { Device = this, Message = CyreZa.Core.Languages.StringsGeneral.DeviceDiscovered });
                // Uses the same key as the reconnection dialog opened in the loss branch. The
                // null-conditional lets this run when no dialog service is set.
                Factory.Dialogs?.CloseWaitingDialog($"{WaitingDialogTypes.DeviceReconnection} {Name} {UniqueID}");
                RaisePropertyChanged(string.Empty);
            }
            // This is set last so the discovery branch above can compare against the previous state.
            pDiscovered = discovered;
        }

        protected virtual void OnDiscovered()
        {

        }

        /// <summary>
        /// Drops the pending packet and abandons any bulk upload, clearing its queue and dialog. A
        /// download still counting (_downloadCount &gt; 0) goes through the normal failure path, so
        /// the timer, queues and progress dialog are reset together.
        /// </summary>
        protected virtual void OnDeviceLost()
        {
            _variableBeingUpdated = null;
            if (pCalFileUploadStatus > BulkUploadState.Off)
            {
                pCalFileUploadStatus = BulkUploadState.Off;
                UpdateQueue.Clear();
                Factory.WaitingDialogs.CloseWaitingDialog(WaitingDialogTypes.UploadCalFile.ToString());
                Factory.Logger.Log("Connection lost during cal file upload.", LogLevel.Warning);
            }
            if (_downloadCount > 0)
            {
                OnCalDataDownloadFailed();
            }
        }

        /// <summary>
        /// Restarts the calibration download only when none is marked as running (ID below 0). A
        /// download that was mid-way keeps its current ID.
        /// </summary>
        protected virtual void OnDeviceReconnected()
        {
            if (_currentVariableDownloadID < 0)
            {
                DownloadCalData();
            }
        }

        /// <summary>
        /// Runs when the reconnection wait dialog is dismissed. It drops the comms link and, if a
        /// device was open, moves the app back to plain cal-file editing.
        /// </summary>
        private void OnSearchForDeviceCancelled()
        {
            Comms.DisconnectFromDevice();
            if (Factory.AppController.CurrentAppState == ApplicationStates.DeviceOpen)
            {
                Factory.AppController.SetAppState(ApplicationStates.CalFileOpen);
            }
        }

        /// <summary>
        /// Logs the message (empty when null) before any listener runs, so the log entry comes
        /// before any follow-up the listeners log.
        /// </summary>
        public void RaiseDeviceDiscoveredEvent(DeviceEventArgs e)
        {
            Factory.Logger.Log(e.Message ?? "");
            DeviceDiscovered?.Invoke(this, e);
        }

        public void RaiseDeviceLostEvent(DeviceEventArgs e)
        {
            Factory.Logger.Log(e.Message ?? "");
            DeviceLost?.Invoke(this, e);
        }

        public virtual bool CanOpen()
        {
            return true;
        }

        /// <summary>
        /// Returns quietly if the file dialog is dismissed. Otherwise it remembers the chosen path
        /// for derived classes and opens the device in upload-only mode.
        /// </summary>
        public virtual void OpenToUploadCalFile()
        {
            IFileType calFile = Factory.Files.CalFile;
            bool gotFile = calFile.OpenFileDialog();
            if (!gotFile)
            {
                return;
            }

            _filePathToUpload = calFile.FullPath;
            Open(true);
        }

        /// <summary>
        /// CanOpen and DeviceOpening subscribers can each stop the open before any state changes.
        /// Once past both, every queue and flag from a previous session is reset before OpenDevice
        /// starts the device-specific sequence.
        /// </summary>
        public virtual void Open(bool openToUploadOnly = false)
        {
            if (!CanOpen())
            {
                return;
            }
            DeviceEventArgs openingArgs = new DeviceEventArgs { Device = this };
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DeviceOpening?.Invoke(this, openingArgs);
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            // A listener sets Cancel on the shared args to stop the open. Because the check
            // follows the invoke, every subscriber has run by the time it is read.
            if (openingArgs.Cancel)
            {
                return;
            }
            _openingToUploadOnly = openToUploadOnly;
            pCalFileUploadStatus = BulkUploadState.Off;
            pUpdatesPaused = false;
            UpdateQueue.Clear();
            _variableBeingUpdated = null;
            _downloadQueue.Clear();
            OpenDevice();
        }

        /// <summary>
        /// Ends a successful download. It stops the timeout first, so a late tick cannot turn
        /// success into failure. It then resets the counters, finishes the progress dialog and sets
        /// the connected status, which depends on upload-only mode.
        /// </summary>
        public virtual void OnCalDataDownloaded()
        {
            _downloadTimer!.Stop();
            _downloadCount = 0;
            _currentVariableDownloadID = -1;
            if (_progressDialog != null)
            {
                _progressDialog.CloseOnComplete = true;
                _progressDialog.UpdateProgress(100d);
                _progressDialog = null;
            }
            Comms.ConnectionStatus = _openingToUploadOnly ? ConnectionStatuses.ConnectedToUpload : ConnectionStatuses.Connected;
            // Reads the CalFileName string variable from the device data. A name of "Track" with
            // CalFileExtension "AB" becomes the working file name "Track.AB". An empty name leaves
            // the working file name unchanged.
            string calName = GetCalFileName();
            if (calName.HasData())
            {
                Factory.Logger.Log("Calibration file name on device: " + calName, LogLevel.Debug);
                AppConfig.WorkingFileName = calName + "." + CalFileExtension;
            }
            if (!_openingToUploadOnly)
            {
                // The download ends on a comms thread; the opened event belongs on the UI thread.
                Factory.RunDispatcherActionAndWait(RaiseDeviceOpenedEvent);
                // Streaming is started only for a full open. An upload-only session raises no
                // opened event and starts no runtimes.
                foreach (IRuntime? runtime in Firmware?.Runtimes?.Runtimes!)
                {
                    runtime?.StartStream();
                }
            }
            Factory.Logger.Log("Calibration data downloaded.", LogLevel.Informative);
            // Editing switches to online and undo recording resumes only after the data is in
            // place, so the download itself is not recorded as edits.
            EditingMode = DeviceEditModes.EditingOnline;
            Factory.AppController.UndoManager?.Resume(true);
            pUpdatesPaused = false;
        }

        protected void RaiseDeviceOpenedEvent()
        {
            // Debug builds check that the event is raised on managed thread 1, which
            // OnCalDataDownloaded arranges by dispatching this method and waiting for it.
            Debug.Assert(Thread.CurrentThread.ManagedThreadId == 1);
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DeviceOpened?.Invoke(this, new DeviceEventArgs { Device = this });
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        }

        protected void RaiseDeviceClosedEvent()
        {
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DeviceClosed?.Invoke(this, new DeviceEventArgs { Device = this });
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        }

        /// <summary>
        /// A full session saves the gauge, runtime and logging layouts before anything is torn
        /// down. After that, the flags are reset, the device is closed, listeners are told, and the
        /// firmware is released before the cal file is closed.
        /// </summary>
        public virtual void Close()
        {
            if (!_openingToUploadOnly)
            {
                GaugesViewModel.SaveLayout();
                RuntimesDialogViewModel.SaveLayout();
                Factory.DataLogger.SaveLoggingLayout();
            }
            EditingMode = DeviceEditModes.Closed;
            _openingToUploadOnly = false;
            _filePathToUpload = null;
            pUpdatesPaused = false;
            pCalFileUploadStatus = BulkUploadState.Off;
            // The device-specific close runs after the state is reset and before DeviceClosed is
            // raised, so listeners see a device that is already closed.
            CloseDevice();
            RaiseDeviceClosedEvent();
            Firmware?.Dispose();
            Firmware = null;
            Factory.WaitingDialogs.CloseWaitingDialog();
            // A device replaced by another (SetDevice) leaves the new device's cal file open.
            if (Factory.AppController.CurrentDevice == null || Factory.AppController.CurrentDevice == this)
            {
                Factory.Files.CloseCalFile(ClosingOptions.SkipSave);
            }
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DeviceClosed?.Invoke(this, new DeviceEventArgs { Device = this });
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        }

        /// <summary>
        /// Stops the download timer and detaches its handler before dropping it, so a pending tick
        /// cannot call into a disposed device.
        /// </summary>
        protected override void OnDispose()
        {
            if (UpdateQueue != null)
            {
                UpdateQueue.Clear();
            }
            if (_downloadTimer != null)
            {
                _downloadTimer.Stop();
                _downloadTimer.Elapsed -= OnCalDataDownloadTimedOut;
                _downloadTimer = null;
            }
        }

        public virtual void CalDataImportBegin()
        {
            _importingCalData = true;
        }

        public virtual void CalDataImportEnd()
        {
            _importingCalData = false;
        }

        /// <summary>
        /// Returns an empty string when there is no firmware, no variable with that name, or a
        /// variable that is not a VariableString.
        /// </summary>
        public string GetCalFileName()
        {
            IVariable? variable = ValvarioFirmware?.FindVariableByName("CalFileName");
            if (variable is VariableString)
            {
                return ((VariableString)variable).GetString();
            }
            return "";
        }

        /// <summary>
        /// Does nothing when the variable is missing or not a string variable. Only a successful
        /// set is logged.
        /// </summary>
        public void SetCalFileName(string calFileName)
        {
            IVariable? variable = ValvarioFirmware?.FindVariableByName("CalFileName");
            if (variable is VariableString)
            {
                ((VariableString)variable).SetString(calFileName);
                Factory.Logger.Log("Set cal file name to: " + calFileName, LogLevel.Debug);
            }
        }
        #endregion

        #region DATA_LOGGING

        /// <summary>
        /// The base version only tells the user that data logging is not supported. Derived classes
        /// that support it override this.
        /// </summary>
        public virtual void ShowDataLoggingSetup()
        {
            Factory.Dialogs.Notify("Data Logging", CyreZa.Core.Languages.StringsGeneral.DataLoggingNotSupported, "", "#FF000000", "OK", 0);
        }

        #endregion

        #region FIRMWARE_UPDATE

        /// <summary>
        /// Only a version of 0.0 is rejected. For example 0.1 and 1.0 both pass, and the revision
        /// is ignored.
        /// </summary>
        public virtual bool FirmwareVersionIsValid(VersionInfo version)
        {
            if (version.Major > 0 || version.Minor > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the firmware definition on a worker task behind a progress dialog, then reports
        /// the outcome through OnFirmwareDefinitionLoaded. The working file path is cleared and the
        /// name is set to a placeholder, since nothing has been downloaded yet.
        /// </summary>
        protected virtual void LoadFirmwareDefinition(int versionMajor, int versionMinor, int versionRevision = -1)
        {
            Factory.Logger.Log($"Loading Firmware Definition: {versionMajor}.{versionMinor}", LogLevel.Debug);
            AppConfig.WorkingFilePath = string.Empty;
            AppConfig.WorkingFileName = Name + " " + CyreZa.Core.Languages.StringsGeneral.DownloadedData;
            // Stops any running download timeout, so it cannot fire while the definition is still
            // loading.
            _downloadTimer?.Stop();
            IProgressDialog progress = Factory.Dialogs.CreateProgressDialog(CyreZa.Core.Languages.StringsGeneral.ProgLoadingCalFile);
            progress.CloseOnComplete = true;
            progress.Show();
            progress.UpdateProgress(0);
            bool loaded = false;
            // The worker sets the captured flag "loaded". The Await continuation reads it after
            // the task ends, so a cancel or any exception leaves it false and leads to Close.
            Task.Run(() =>
            {
                try
                {
                    progress.CancelToken.ThrowIfCancellationRequested();
                    XMLHandler xmlHandler = new XMLHandler();
                    // Only major and minor appear in the file name. Version 2.5 reads
                    // fw_{Abbreviation}_2.5.mdef from Device\{RootPath} under the application base
                    // directory, and the revision is passed separately to the reader.
                    string fileName = $"{AppDomain.CurrentDomain.BaseDirectory}\\Device\\{RootPath}\\fw_{Abbreviation}_{versionMajor}.{versionMinor}.mdef";
                    IValvarioDevice? device = xmlHandler.ReadValvarioDeviceFirmwareFromXml(DeviceType, progress, fileName, versionMajor, versionMinor, versionRevision, this);
                    if (device != null)
                    {
                        if (this != null)
                        {
                            Factory.AppController.SetDevice(this);
                        }
                        loaded = true;
                    }
                    else
                    {
                        loaded = false;
                        throw new NullReferenceException("Device loaded from file as null");
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled progress dialog is logged without a warning. "loaded" stays
                    // false, so the device is still closed afterwards.
                    Factory.Logger.Log("Firmware loading cancelled");
                }
                catch (Exception ex)
                {
                    Factory.Logger.Log(ex, LogLevel.Warning);
                }
            }
            ).Await(
                () =>
                {
                    // Completes the progress dialog whatever the outcome, then hands the result
                    // on.
                    progress.CloseOnComplete = true;
                    progress.UpdateProgress(100);
                    OnFirmwareDefinitionLoaded(loaded);
                });
        }

        /// <summary>
        /// A failed load closes the device before logging the error. A successful one only switches
        /// to offline editing, leaving any download to derived classes.
        /// </summary>
        protected override void OnFirmwareDefinitionLoaded(bool loadedOk)
        {
            if (!loadedOk)
            {
                Close();
                Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.FirmwareDefinitionFailed, LogLevel.Error);
                return;
            }

            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.FirmwareDefinitionOK, LogLevel.Informative);
            EditingMode = DeviceEditModes.EditingOffline;
        }

        public virtual void UpdateFirmware(string filePathToUpload)
        {
        }

        #endregion

        #region DEVICE_FUNCS

        #region POLLING
        /// <summary>
        /// Puts all download and update state back to idle, so a new open or download starts clean.
        /// Then it cancels the progress dialog unless a cancel was already requested, logs any
        /// message given and resumes undo.
        /// </summary>
        protected virtual void OnCalDataDownloadFailed(string? message = null)
        {
            _downloadTimer?.Stop();
            _currentVariableDownloadID = -1;
            _downloadQueue.Clear();
            _downloadCount = 0;
            _updateQueue.Clear();
            _variableBeingUpdated = null;
            if (_progressDialog != null && !_progressDialog.IsCancelRequested)
            {
                _progressDialog.Cancel();
            }
            if (message != null)
            {
                Factory.Logger.Log(message, LogLevel.Error);
            }
            Factory.AppController.UndoManager?.Resume(true);
            // The cal file is closed without saving only when no device is open and nothing is
            // being edited online. An offline or already-closed session would otherwise keep a
            // partial file.
            if (Factory.AppController.CurrentAppState != ApplicationStates.DeviceOpen)
            {
                if (EditingMode == DeviceEditModes.Closed || EditingMode == DeviceEditModes.EditingOffline)
                {
                    Factory.Files.CloseCalFile(ClosingOptions.SkipSave | ClosingOptions.CloseFile);
                }
            }
        }

        /// <summary>
        /// Runs when the user cancels the download progress dialog. It logs the percentage reached,
        /// rounded to one decimal place, for example 42.37 becomes 42.4.
        /// </summary>
        protected virtual void OnCalDownloadCancelled(object? sender, IProgressDialog? e)
        {
            Factory.Logger.Log($"Download cancelled at {System.Math.Round(e!.PercentComplete, 1)}%.", LogLevel.Warning);
#pragma warning disable CS8601 // Possible null reference assignment.
            // Detaches itself from the dialog before failing the download, so a second cancel on
            // the same dialog does not repeat the handling.
            e.Cancelled -= OnCalDownloadCancelled;
#pragma warning restore CS8601 // Possible null reference assignment.
            OnCalDataDownloadFailed();
        }

        /// <summary>
        /// Runs on a timer thread when no download completion stopped the timer within its
        /// interval. The failure carries a timeout message, so it is logged as an error.
        /// </summary>
        protected virtual void OnCalDataDownloadTimedOut(object? sender, System.Timers.ElapsedEventArgs e)
        {
            OnCalDataDownloadFailed(CyreZa.Core.Languages.StringsGeneral.CalDownloadTimedOut);
        }

        /// <summary>
        /// These device commands have empty bodies here. Derived classes that support them send the
        /// actual requests.
        /// </summary>
        public virtual void EnableBootloader()
        {
        }

        public virtual void DisableBootloader()
        {
        }

        public virtual void RequestBootCodeVersion()
        {
        }

        public virtual void RebootDevice()
        {
        }

        public virtual void RequestSerialNumber()
        {
        }

        public virtual void SetSerialNumber(uint newSerial)
        {
        }

        public virtual void Calibrate(CalibrationTypes calType, int value)
        {
        }

        public virtual void ResetToDefault()
        {
        }

        public virtual void RequestUpdateCounter()
        {
        }

        protected virtual void OnUpdateCounterError()
        {

        }

        /// <summary>
        /// The base version only checks for an exact Connected status, so ConnectedToUpload and the
        /// other states are refused quietly, and then it logs the request. Derived classes send the
        /// store command and report through OnStoreComplete or OnStoreFailed.
        /// </summary>
        public virtual void Store()
        {
            if (Comms == null || Comms.ConnectionStatus != ConnectionStatuses.Connected)
            {
                return;
            }
            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.StoreRequested);
        }

        /// <summary>
        /// After a successful store, each firmware variable is told it has been saved and the
        /// shared StoreRequired flag is cleared for every device. The update counter resets to zero
        /// and the user gets a three-second notice.
        /// </summary>
        protected virtual void OnStoreComplete()
        {
            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.StoreComplete);
            if (pFirmware?.Variables != null)
            {
                foreach (IVariable variable in pFirmware?.Variables!)
                {
                    variable.OnVariableStored();
                }
            }

            StoreRequired = false;
            _updateCounter = 0;
            Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.Store.ToString());
            Factory.Dialogs.Notify(CyreZa.Core.Languages.StringsGeneral.MenuStore, CyreZa.Core.Languages.StringsGeneral.StoreComplete ?? "", "\uF0C7", "#FF008000", "", 3000);
            // An upload-only session ends once the data is stored. Close is dispatched rather than
            // called directly, so it runs through the dispatcher.
            if (_openingToUploadOnly)
            {
                Factory.RunDispatcherAction(() =>
                {
                    Close();
                });
            }
        }

        /// <summary>
        /// Closes the store wait dialog with a Cancel result. A code of 0 means no error code is
        /// given, so the log line leaves it out.
        /// </summary>
        protected virtual void OnStoreFailed(int code = 0)
        {
            Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.Store.ToString(), Prism.Services.Dialogs.ButtonResult.Cancel);
            if (code != 0)
            {
                Factory.Logger.Log($"{CyreZa.Core.Languages.StringsGeneral.StoreFailed}! Error Code: {code}", LogLevel.Error);
            }
            else
            {
                Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.StoreFailed + "!", LogLevel.Error);
            }

            // An upload-only session is closed here too, but directly on the calling thread rather
            // than through the dispatcher.
            if (_openingToUploadOnly)
            {
                Close();
            }
        }

        /// <summary>
        /// Does nothing without metadata. The serial is cast to int, the boot code and hardware
        /// version are written in decimal rather than the hex of their *String properties, and the
        /// password limit is reset to the default.
        /// </summary>
        public virtual void UpdateMetaData()
        {
            if (MetaData == null)
            {
                return;
            }
            MetaData.DeviceType = DeviceType.ToString();
            MetaData.SerialNumber = (int)SerialNumber;
            MetaData.FirmwareVersionString = Firmware?.VersionString;
            MetaData.BootCodeVersionString = BootCode.ToString();
            MetaData.HardwarePrimaryVersionString = HardwareVersion.ToString();
            MetaData.ManufacturedDate = ManufacturedDate;
            MetaData.MaxPasswordLength = DefaultMaxPasswordLength;
        }

        /// <summary>
        /// An existing password must be confirmed before a new one is asked for. The new password
        /// is asked for twice. The confirmation prompt appears only when the first entry is not
        /// empty, so a blank entry fails without a second prompt.
        /// </summary>
        public virtual bool SetPassword()
        {
            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.SettingDevicePassword);
            if (MetaData.Password.HasData())
            {
                Factory.Logger.Log("Password already set, confirming old password to continue...");
#pragma warning disable CS8604 // Possible null reference argument.
                string pass = Factory.Dialogs.GetPassword(CyreZa.Core.Languages.StringsGeneral.EnterCurrentPassword, DefaultMaxPasswordLength);
                if (pass != MetaData.Password)
                {
                    Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.FilePasswordIncorrect, LogLevel.Error);
                    return false;
                }
                Factory.Logger.Log("Current password confirmed.");
            }

            string? newPass = Factory.Dialogs.GetPassword(CyreZa.Core.Languages.StringsGeneral.EnterNewPassword, MetaData.MaxPasswordLength);
            string? confirmNewPass = null;
            if (newPass.HasData())
            {
                confirmNewPass = Factory.Dialogs.GetPassword(CyreZa.Core.Languages.StringsGeneral.ConfirmNewPassword, MetaData.MaxPasswordLength);
#pragma warning restore CS8604 // Possible null reference argument.
            }
#pragma warning disable CS8604 // Possible null reference argument.
            if (!newPass.HasData())
            {
                Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.PasswordCannotBeBlank, LogLevel.Error);
                return false;
            }
            // A cancelled or different confirmation (null or unequal) fails here, and the stored
            // password stays unchanged.
            if (newPass != confirmNewPass)
            {
#pragma warning restore CS8604 // Possible null reference argument.
                Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.NewPasswordNotConfirmed, LogLevel.Error);
                return false;
            }

            MetaData.Password = newPass;
            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.PasswordSetPassed, LogLevel.Informative);
            Factory.Dialogs.Notify("New Password Set", CyreZa.Core.Languages.StringsGeneral.PasswordSetPassed, "", "#FF000000", "OK", 0);
            RaisePasswordChanged();
            return true;
        }

        /// <summary>
        /// When no password is set, removal succeeds at once with no prompt and still raises
        /// DevicePasswordChanged. Otherwise the current password must match before it is cleared.
        /// </summary>
        public virtual bool ClearPassword()
        {
            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.RemovingDevicePassword);
            if (!MetaData.Password.HasData())
            {
                MetaData.Password = null;
                Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.PasswordRemovePassed, LogLevel.Informative);
                RaisePasswordChanged();
                return true;
            }
            Factory.Logger.Log("Confirming old password to continue...");
#pragma warning disable CS8604 // Possible null reference argument.
            string pass = Factory.Dialogs.GetPassword(CyreZa.Core.Languages.StringsGeneral.EnterCurrentPassword, DefaultMaxPasswordLength);
            if (pass != MetaData.Password)
#pragma warning restore CS8604 // Possible null reference argument.
            {
                Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.FilePasswordIncorrect, LogLevel.Error);
                return false;
            }
            Factory.Logger.Log("Current password confirmed.");

            MetaData.Password = null;
            Factory.Logger.Log(CyreZa.Core.Languages.StringsGeneral.PasswordRemovePassed, LogLevel.Informative);
            Factory.Dialogs.Notify("Password Removed", CyreZa.Core.Languages.StringsGeneral.PasswordRemovePassed, "", "#FF000000", "OK", 0);
            RaisePasswordChanged();
            return true;
        }

        protected void RaisePasswordChanged()
        {
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DevicePasswordChanged?.Invoke(this, new DeviceEventArgs { Device = this });
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        }
        public virtual void ClearErrorCodes()
        {
        }

        public virtual void ClearLongTermData(int dataId)
        {
        }

        public virtual void StartSelfTest()
        {
        }


        /// <summary>
        /// Queues a packet and sends the pending variable updates.
        /// If the packet is already queued, nothing more is done.
        /// </summary>
        /// <param name="dataPacket"></param>
        public virtual void StageVariableForUpdate(VariableDataPacket dataPacket)
        {

            // Below Connected the packet is dropped without a log entry. At or above Connected it
            // is queued unless an equal packet is already waiting, and sending is attempted right
            // away.
            if (Comms.ConnectionStatus >= ConnectionStatuses.Connected)
            {
                Factory.Logger.Log("Staging Variable for update: " + dataPacket.ID, LogLevel.Verbose);
                // Contains scans the queue with the packet's equality, so staging the same packet
                // twice sends it once. The scan and the Enqueue below are two separate steps.
                if (UpdateQueue.Contains(dataPacket))
                {
                    Factory.Logger.Log("Variable already in update queue: " + dataPacket.ID, LogLevel.Debug);
                    return;
                }
                UpdateQueue.Enqueue(dataPacket);
                Factory.Logger.Log("Updating Device Variable(s)", LogLevel.Verbose);
                SendVariableUpdates();
            }
        }

        /// <summary>
        /// Returns null in three cases: the queue is empty, which also ends any bulk upload;
        /// updates are paused while packets wait; or the dequeue fails. Callers stop sending on
        /// null either way.
        /// </summary>
        protected VariableDataPacket? GetNextVariableForUpdate()
        {
            VariableDataPacket? dataPacket = null;
            int updateCount = UpdateQueue.Count;
            if (updateCount > 0 && !pUpdatesPaused)
            {
                bool gotIt = UpdateQueue.TryDequeue(out dataPacket);
                if (!gotIt)
                {
                    Factory.Logger.Log($"Failed to Dequeue variable from update queue. Length = {updateCount}.", LogLevel.Debug);
                }
            }
            else if (updateCount == 0)
            {
                // Reached only when the queue is empty, not when it is paused, so a paused bulk
                // upload is not reported as finished while packets are still held back.
                OnUpdateQueueComplete();
            }
            return dataPacket;
        }

        /// <summary>
        /// Ends a bulk upload once its queue drains. Outside an upload it does nothing. After a
        /// clean upload, the user is asked on the UI thread whether to store the data now.
        /// </summary>
        protected virtual void OnUpdateQueueComplete()
        {
            if (pCalFileUploadStatus == BulkUploadState.Off)
            {
                return;
            }
            Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.UploadCalFile.ToString());
            if (pCalFileUploadStatus != BulkUploadState.Error)
            {
                Factory.RunDispatcherAction(() =>
                {
                    if (Factory.Dialogs.AskQuestion("Upload Complete", CyreZa.Core.Languages.StringsGeneral.CalFileUploadComplete, CyreZa.Core.Languages.StringsGeneral.Yes, CyreZa.Core.Languages.StringsGeneral.No))
                    {
                        Store();
                    }
                });
            }
            // Reset right away, without waiting for the dispatched question. A later drained queue
            // returns early instead of asking again.
            pCalFileUploadStatus = BulkUploadState.Off;
        }

        /// <summary>
        /// Pausing first holds every packet that the variables stage, and Begin marks the bulk
        /// upload. ResumeUpdates then starts sending, and the upload ends when
        /// GetNextVariableForUpdate finds the queue empty.
        /// </summary>
        public virtual void UploadAllVariables()
        {
            Factory.Logger.Log("Uploading Cal file to device...");
            PauseUpdates(true);
            Factory.Dialogs.ShowWaitingDialog("Uploading data...", WaitingDialogTypes.UploadCalFile.ToString(), Languages.StringsGeneral.Cancel, OnUploadCancelled);
            foreach (IVariable? variable in ValvarioFirmware?.Variables!)
            {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                variable.UpdateDevice();
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            }
            ResumeUpdates();
        }

        /// <summary>
        /// Runs from the upload wait dialog's cancel button. It drops the upload state and both
        /// dialogs. Then it either closes an upload-only session or, while still connected,
        /// downloads the calibration data again.
        /// </summary>
        public virtual void OnUploadCancelled()
        {
            Factory.Logger.Log("Uploading Cal file cancelled!", LogLevel.Warning);
            pCalFileUploadStatus = BulkUploadState.Off;
            Factory.Dialogs.CloseWaitingDialog();
            if (_progressDialog != null)
            {
                _progressDialog?.Close();
                _progressDialog = null;
            }

            if (_openingToUploadOnly)
            {
                Close();
                return;
            }
            if (IsConnected)
            {
                DownloadCalData();
            }
        }

        /// <summary>
        /// Only a mass update sets Begin, so ordinary pauses do not trigger the completion prompt
        /// in OnUpdateQueueComplete.
        /// </summary>
        public virtual void PauseUpdates(bool isMassUpdate = false)
        {
            if (isMassUpdate)
            {
                pCalFileUploadStatus = BulkUploadState.Begin;
            }
            pUpdatesPaused = true;
        }

        /// <summary>
        /// Clears the pause before calling SendVariableUpdates, so GetNextVariableForUpdate can
        /// hand out the packets queued during the pause.
        /// </summary>
        public virtual void ResumeUpdates()
        {
            pUpdatesPaused = false;
            SendVariableUpdates();
        }
        #endregion POLLING_DEVICE_UPDATE
        #endregion DEVICE_FUNCS

        #region SCRIPTS

        /// <summary>
        /// Only opens and wires the progress dialog. Derived classes do the transfer and finish
        /// with OnScriptDownloadCompete or OnScriptDownloadFailed.
        /// </summary>
        public virtual void DownloadScripts()
        {
            _scriptProgressDialog = Factory.Dialogs.CreateProgressDialog("Downloading Script Memory...");
            _scriptProgressDialog.Cancelled += OnScriptProgressDialogCancelled; ;
            _scriptProgressDialog.Show();
        }


        /// <summary>
        /// Shared by the script download and upload dialogs. It detaches from the dialog, then
        /// always takes the download-failed path, whichever transfer was cancelled.
        /// </summary>
        protected virtual void OnScriptProgressDialogCancelled(object? sender, IProgressDialog? e)
        {
            Factory.Logger.Log($"Script download cancelled at {System.Math.Round(e!.PercentComplete, 1)}%.", LogLevel.Warning);
#pragma warning disable CS8601 // Possible null reference assignment.
            e.Cancelled -= OnScriptProgressDialogCancelled;
#pragma warning restore CS8601 // Possible null reference assignment.
            OnScriptDownloadFailed();
        }



        /// <summary>
        /// Completes the dialog and drops the reference, then raises DeviceScriptStorageChanged so
        /// listeners reload what the script manager holds.
        /// </summary>
        protected virtual void OnScriptDownloadCompete()
        {
            if (_scriptProgressDialog != null)
            {
                _scriptProgressDialog.CloseOnComplete = true;
                _scriptProgressDialog.UpdateProgress(100);
                _scriptProgressDialog = null;
            }
            RaiseScriptStorageChanged();
        }

        /// <summary>
        /// Cancels the dialog unless a cancel was already requested, then clears it. Storage
        /// listeners are still notified, so views refresh after a partial transfer.
        /// </summary>
        protected virtual void OnScriptDownloadFailed()
        {
            if (_scriptProgressDialog != null && !_scriptProgressDialog.IsCancelRequested)
            {
                _scriptProgressDialog.Cancel();
            }
            _scriptProgressDialog = null;
            RaiseScriptStorageChanged();
        }

        /// <summary>
        /// Creates and shows the upload dialog with the same cancel handler as downloads. Derived
        /// classes send the data and report the result.
        /// </summary>
        public virtual void UploadScripts()
        {
            _scriptProgressDialog = Factory.Dialogs.CreateProgressDialog("Uploading Script Memory...");
            _scriptProgressDialog.Cancelled += OnScriptProgressDialogCancelled; ;
            _scriptProgressDialog.Show();
        }

        /// <summary>
        /// Unlike a completed download, a completed upload raises no DeviceScriptStorageChanged
        /// event.
        /// </summary>
        protected virtual void OnScriptUploadComplete()
        {
            if (_scriptProgressDialog != null)
            {
                _scriptProgressDialog.CloseOnComplete = true;
                _scriptProgressDialog.UpdateProgress(100);
                _scriptProgressDialog = null;
            }
        }

        protected virtual void OnScriptUploadFailed()
        {
            if (_scriptProgressDialog != null && !_scriptProgressDialog.IsCancelRequested)
            {
                _scriptProgressDialog.Cancel();
            }
            _scriptProgressDialog = null;
            RaiseScriptStorageChanged();
        }

        public virtual void EraseScripts()
        {
        }

        public virtual void StartScripts()
        {
        }

        public virtual void StopScripts()
        {

        }

        public virtual void RequestScriptSystemInfo()
        {
        }

        /// <summary>
        /// Raises the static storage event with this device in the args, so listeners can find the
        /// device's ScriptStorage.
        /// </summary>
        protected void RaiseScriptStorageChanged()
        {
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DeviceScriptStorageChanged?.Invoke(this, new DeviceEventArgs { Device = this });
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        }

        protected void RaiseScriptSystemStatusChanged(ScriptSystemStatus status)
        {
#pragma warning disable CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
            DeviceScriptSystemStatusChanged?.Invoke(this, status);
#pragma warning restore CS8622 // Nullability of reference types in type of parameter doesn't match the target delegate (possibly because of nullability attributes).
        }
        #endregion SCRIPTS

        #region FIRMWARE_DETECTION
        /// <summary>
        /// Get all firmware files for the device
        /// </summary>
        /// <returns></returns>
        public List<IFirmwareFile> GetFirmwareFiles()
        {
            List<IFirmwareFile> files = new List<IFirmwareFile>();

            // Signatures are looked up by device type and hardware revision. Without a match, an
            // empty list is returned and a warning is logged.
            IDeviceSignature? sig = Devices.GetDeviceSignature(DeviceType, Revision);
            if (sig == null)
            {
                Factory.Logger.Log($"No device signature found for Device Type {DeviceType} Revision {Revision}.", LogLevel.Warning);
                return files;
            }

            // Keeps files within the bootloader's version range, ends included. For example, with
            // a minimum of 2.0 and a maximum of 3.0, version 1.9 is skipped, 2.0 and 3.0 are kept,
            // and 3.1 is skipped.
            foreach (IFirmwareFile file in sig.GetFirmwareFiles())
            {
                if (file.Version.IsOlderThan(Bootloader.MinFirmwareVersion))
                {
                    continue;
                }
                if (file.Version.IsNewerThan(Bootloader.MaxFirmwareVersion))
                {
                    continue;
                }
                files.Add(file);
            }
            return files;
        }


        /// <summary>
        /// Get the newest firmware file available for the device
        /// </summary>
        /// <returns></returns>
        public IFirmwareFile? GetLatestFirmwareFile()
        {
            // A fresh list is fetched on every call, so the latest file is picked again each time
            // from whatever the signature now offers.
            List<IFirmwareFile> files = GetFirmwareFiles();
            if (files.Count == 0)
            {
                return null;
            }
            IFirmwareFile latest = files[0];
            // Every file has its IsLatest flag cleared on the way through. A file replaces the
            // current pick only when it is strictly newer, so among equal versions the first one
            // in the list wins. For example, 1.2, 1.4, 1.4 picks the first 1.4.
            foreach (IFirmwareFile file in files)
            {
                file.IsLatest = false;
                if (file.Version.IsNewerThan(latest.Version))
                {
                    latest = file;
                }
            }
            latest.IsLatest = true;
            return latest;
        }

        /// <summary>
        /// An update is offered only when a permitted file is strictly newer than the version just
        /// detected. With no files, no update is shown.
        /// </summary>
        public override void OnFirmwareVersionChanged(VersionInfo newVersion)
        {
            var file = GetLatestFirmwareFile();
            UpdateAvailable = file == null ? false : file.Version.IsNewerThan(newVersion);
            RaisePropertyChanged(nameof(UpdateAvailable));
        }
        #endregion

        #region STREAM_VARIABLES_TRANSLATION
        /// <summary>
        /// Ignores changes with no variable. Of the special variable types, only mapped input
        /// sources are acted on, and they reconfigure their translation table.
        /// </summary>
        private void OnVariableChanged(object? sender, VariableEventArgs e)
        {
            IVariable? variable = e.Variable;
            if (variable == null)
            {
                return;
            }

            switch (variable.SpecialVariableType)
            {
                case SpecialVariableTypes.MappedInputSource:
                    Factory.Logger.Log("Mapped Input Source changed: " + variable.Abbreviation + " = " + variable.DisplayValueString, LogLevel.Debug);
                    SetupTranslationTable(variable);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A source whose name ends in MiSrc drives the table named alike but ending in Translate.
        /// A source with any other name finds no table and is skipped.
        /// </summary>
        protected virtual void SetupTranslationTable(IVariable? varSrc)
        {
            // Needs both a source and a loaded firmware definition. Without them nothing is
            // changed and nothing is logged.
            if (varSrc == null || ValvarioFirmware == null)
            {
                return;
            }

            ITable4D? varTable = null;
            string table = "";
            if (varSrc.Abbreviation.EndsWith("MiSrc"))
            {
                // Strips the five-character "MiSrc" suffix and adds "Translate". "ThrMiSrc"
                // becomes "ThrTranslate". A variable that is not a four-axis table counts as not
                // found.
                table = varSrc.Abbreviation.Substring(0, varSrc.Abbreviation.Length - 5) + "Translate";
                varTable = ValvarioFirmware?.FindVariableByName(table) as ITable4D;
            }
            
            if (varTable == null)
            {
                Factory.Logger.Log("Couldn't find input translation table \"" + table + "\"", LogLevel.Debug);
                return;
            }

            // The source's raw value picks the X axis mode. A negative value is clamped to 0, so
            // for example -1 becomes mode 0.
            int type = (int)varSrc.RawValue;
            if (type < 0)
            {
                type = 0;
            }
            varTable.AxisModeX = type;
            varTable.EnableX = true;
            // A table with fewer than two X points is widened to two, with axis values 0.5 and
            // 4.5, so the axis has a range. Larger tables keep their axis values.
            if (varTable.SizeX < 2)
            {
                varTable.SizeX = 2;
                varTable.SetAxisValueX(0, 0.5);
                varTable.SetAxisValueX(1, 4.5);
            }
            // Pushes the table to the device after the axis changes, through the variable's own
            // update path.
            varTable.UpdateDevice();
        }




        #endregion
    }
}
