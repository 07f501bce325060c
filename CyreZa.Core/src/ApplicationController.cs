/*
 * Ties the application's CAN adapters, the open device, file events and CAN Studio to one
 * process-wide controller. CanConfig reads and writes adapter settings in the "CAN" section of
 * AppConfig. LoadDependencies must run once at startup: it wires file, device and CAN Studio
 * events, initialises the three adapters (a secondary instance skips this) and selects the stored
 * adapter. Each incoming CAN message goes to the open device, the communications manager, or the
 * boot handler, in that order of preference. File, device and CAN Studio events drive
 * ApplicationStateMachine transitions, and runtime lookups search CAN Studio or the open device
 * first, then user devices.
 */
using Valvario.CAN;
using Valvario.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using Language = CyreZa.Core.Languages.Language;

namespace CyreZa.Core
{
    /// <summary>
    /// Every member reads or writes AppConfig directly under the "CAN" section, passing the value
    /// used as the default for each key.
    /// </summary>
    public static class CanConfig
    {
        public static CanInterfaceTypes SelectedCanInterface
        {
            get
            {
                string strInterface = AppConfig.Read("CAN", "Interface", CanInterfaceTypes.ValvarioMCAN.ToString());
                // If the stored text is not a known name, TryParse leaves the enum at its zero
                // value and the getter returns that instead of the Valvario default.
                Enum.TryParse(strInterface, out CanInterfaceTypes interfaceType);
                return interfaceType;
            }
            set => AppConfig.Write("CAN", "Interface", value);
        }
        public static bool AutoConnect
        {
            get => AppConfig.Read("CAN", "AutoConnect", true);
            set => AppConfig.Write("CAN", "AutoConnect", value);
        }
        /// <summary>
        /// Builds a new CanInterfaceConfig on each call, so callers such as each adapter in
        /// LoadDependencies never share one instance.
        /// </summary>
        public static CanInterfaceConfig Read()
        {
            // Read the CAN interface configuration from the application configuration file
            CanInterfaceConfig config = new CanInterfaceConfig();
            config.DataRateMode = AppConfig.Read("CAN", "DataRateMode", CanDataRateModes.Normal);
            config.BitRateNominal = AppConfig.Read("CAN", "BitRateNominal", CanBitRatesNominal.CAN_500K);
            config.BitRateFast = AppConfig.Read("CAN", "BitRateFast", CanBitRatesFast.CAN_1M);
            config.SilentOnBus = AppConfig.Read("CAN", "SilentOnBus", false);
            config.TerminationResistor = AppConfig.Read("CAN", "TerminationResistor", false);
            return config;
        }
        /// <summary>
        /// A null config writes nothing and only logs a warning; otherwise the same five keys that
        /// Read loads are stored.
        /// </summary>
        public static void Write(CanInterfaceConfig config)
        {
            // Write the CAN interface configuration to the application configuration file
            if (config is null)
            {
                Factory.Logger.Log("CAN Config is null, aborting write.", LogLevel.Warning);
                return;
            }

            AppConfig.Write("CAN", "DataRateMode", config.DataRateMode);
            AppConfig.Write("CAN", "BitRateNominal", config.BitRateNominal);
            AppConfig.Write("CAN", "BitRateFast", config.BitRateFast);
            AppConfig.Write("CAN", "SilentOnBus", config.SilentOnBus);
            AppConfig.Write("CAN", "TerminationResistor", config.TerminationResistor);
        }
    }

    /// <summary>
    /// The single instance is reached through GetInstance; the private constructor only records the
    /// start tick, and LoadDependencies does the remaining setup.
    /// </summary>
    public class ApplicationController
    {
        public event EventHandler<CanInterfaceEventArgs> CanInterfaceChanging;
        public event EventHandler<CanInterfaceEventArgs> CanInterfaceChanged;
        public event EventHandler<DeviceEventArgs> NewDeviceLoaded;
        public event EventHandler<AppClosingEventArgs> ApplicationClosing;
        public event EventHandler<TuningViews> RequestChangeFocusedView;
        public event EventHandler<TuningViews> PreviewRequestChangeFocusedView;
        public event EventHandler<HelpEventArgs> HelpRequested;
        private static readonly ApplicationController _instance = new ApplicationController();
        public static string CoreVersionString
        {
            get
            {
                // Get the version number from the core assembly
                var version = Assembly.GetExecutingAssembly().GetName();
                var ver = version.Version;
                // Build counts days and Revision counts two-second steps from the fixed base date,
                // so a Revision of 21600 adds 43200 seconds, that is 12 hours after midnight of
                // the build day.
                var date = (new DateTime(2000, 1, 1)).AddDays(ver.Build).AddSeconds(ver.Revision * 2);
                return $"{ver}    ({date})";
            }
        }
        public static string[] StartupArgs { get; set; }
        public static ApplicationController GetInstance()
        {
            return _instance;
        }

        public bool IsSecondaryInstance { get; set; }
        public bool IsFirstRunOfNewVersion { get; private set; }
        public DateTime LastRunTime { get; set; }

        /// <summary>
        /// The adapter whose events are routed into this controller; change it only through the
        /// CanInterface setter so the handlers move with it.
        /// </summary>
        private ICanInterface _canInterface;
        public ICanInterface CanInterface
        {
            get => _canInterface;
            // Handlers are detached from the outgoing adapter before CanInterfaceChanging fires
            // and attached to the incoming one before CanInterfaceChanged fires, so assigning the
            // same adapter again still leaves one subscription of each handler. Changing receives
            // the old adapter, possibly null, and Changed receives the new one.
            set
            {
                if (_canInterface is not null)
                {
                    // Unsubscribe from the events of the current CAN interface
                    _canInterface.InterfaceFound -= OnCanInterfaceFound;
                    _canInterface.InterfaceLost -= OnCanInterfaceLost;
                    _canInterface.InterfaceConnected -= OnCanInterfaceConnected;
                    _canInterface.InterfaceDisconnected -= OnCanInterfaceDisconnected;
                    _canInterface.NewCanMessageReceived -= OnNewCommsMessageReceived;
                    _canInterface.ErrorDetected -= OnCanErrorDetected;
                }

                CanInterfaceChanging?.Invoke(this, new CanInterfaceEventArgs(_canInterface));

                _canInterface = value;

                if (_canInterface is not null)
                {
                    // Subscribe to the events of the new CAN interface
                    _canInterface.InterfaceFound += OnCanInterfaceFound;
                    _canInterface.InterfaceLost += OnCanInterfaceLost;
                    _canInterface.InterfaceConnected += OnCanInterfaceConnected;
                    _canInterface.InterfaceDisconnected += OnCanInterfaceDisconnected;
                    _canInterface.NewCanMessageReceived += OnNewCommsMessageReceived;
                    _canInterface.ErrorDetected += OnCanErrorDetected;
                }

                CanInterfaceChanged?.Invoke(this, new CanInterfaceEventArgs(_canInterface));
            }
        }
        public ApplicationStateMachine AppStateMachine { get => _applicationStateMachine; }
        /// <summary>
        /// Reads through the state machine; the controller keeps no copy of the state.
        /// </summary>
        public ApplicationStates CurrentAppState { get => AppStateMachine.CurrentState; }
        public CommunicationsManager CommsManager { get => _commsManager; }
        public UndoManager UndoManager
        {
            // Null when no device is open or its firmware is not an IValvarioFirmware.
            get => (CurrentDevice?.Firmware as IValvarioFirmware)?.UndoManager;
        }
        private IValvarioDevice _currentDevice = null;
        public IValvarioDevice CurrentDevice
        {
            get => _currentDevice;
            // Only SetDevice assigns this, so its close-and-notify steps run on every change of
            // device.
            private set => _currentDevice = value;
        }
        
        public bool DeviceIsOnline
        {
            get => CurrentDevice is not null && CurrentDevice.IsConnected;
        }
        private readonly object _overridesLock = new object();
        /// <summary>
        /// Each read copies the current values into a new list, so callers hold a snapshot that
        /// later adds and removes do not alter.
        /// </summary>
        public IReadOnlyCollection<RuntimeUserOverrides> RuntimeUserOverrides => _runtimeUserOverrides.Values.ToList().AsReadOnly();
        public UserDeviceCollection UserDevices { get => _userDevices; }
        public RuntimesCollection ActiveLogRuntimeCollection
        {
            // With no log loaded the result is null. The open device is used only when its
            // DeviceType name equals the log's MetaData.TargetDeviceName; otherwise the user
            // device named in the log's CsvImportOptions is looked up, and null comes back when
            // none matches.
            get
            {
                var logFile = Factory.DataLogger.LoadedLogFile;
                if (logFile == null)
                    return null;

                if (CurrentDevice != null)
                {
                    if (CurrentDevice.DeviceType.ToString() == logFile.Data.MetaData.TargetDeviceName)
                        return CurrentDevice?.Firmware?.Runtimes;
                }
                
                return UserDevices.FindUserDevice(logFile?.Data?.CsvImportOptions?.TargetDeviceName)?.Runtimes;
            }
        }
        private readonly ApplicationStateMachine _applicationStateMachine = ApplicationStateMachine.GetInstance();
        private readonly CommunicationsManager _commsManager = CommunicationsManager.GetInstance();
        private CanStudio _canStudio = CanStudio.GetInstance();
        private readonly UserDeviceCollection _userDevices = new UserDeviceCollection();
        private readonly ConcurrentDictionary<string, RuntimeUserOverrides> _runtimeUserOverrides = new ConcurrentDictionary<string, RuntimeUserOverrides>();
        private readonly int _appStartTimeStamp;
        /// <summary>
        /// Unchecked int subtraction keeps the difference right across a single TickCount wrap, up
        /// to about 24.8 days of elapsed time.
        /// </summary>
        public int ElapsedMilliseconds { get => Environment.TickCount - _appStartTimeStamp; }
        public TimeSpan ElapsedTime { get => TimeSpan.FromMilliseconds(ElapsedMilliseconds); }
        private ApplicationController()
        {

            _appStartTimeStamp = Environment.TickCount;
        }
        /// <summary>
        /// Call once at startup, after IsSecondaryInstance has been set, because that flag decides
        /// whether the adapters are set up.
        /// </summary>
        public void LoadDependencies()
        {
            Factory.Files.InitFileTypes();

            FileHandler.FileOpenedEvent += FileHandlerOnFileOpened;
            FileHandler.FileClosedEvent += FileHandlerOnFileClosed;
          
            Devices.CreateDeviceSignatures();

            // This class loads language definitions and assigns the Language Instance
            // This Instance is used through the entire project when we need to assign language to a StringContainer
            Language language = Language.Instance;
            language.SetAppLanguage(Thread.CurrentThread);

            // The marker file's presence alone turns developer mode on; its contents are not read.
            if (File.Exists(AppFilePaths.AppDataCyreZaPath + @"mdev.mdev"))
                AppConfig.DeveloperMode = true;

            Factory.CreateStartupItems();
            CommsManager.LoadDevices();
            UserDevices.LoadDevices();

            // A secondary instance skips adapter setup, so CanInterface stays null and no CAN
            // messages reach this controller unless SetCanInterface is called later.
            if (!IsSecondaryInstance)
            {
                Factory.ValvarioCanInterface.SetAppLogger(Factory.Logger);
                Factory.ValvarioCanInterface.SetConfig(CanConfig.Read());
                Factory.ValvarioCanInterface.Init();

                Factory.KvaserCanInterface.SetAppLogger(Factory.Logger);
                // The Kvaser adapter takes a configuration only once its driver is loaded.
                Factory.KvaserCanInterface.Init();
                Factory.KvaserCanInterface.SetConfig(CanConfig.Read());

                Factory.PeakCanInterface.SetAppLogger(Factory.Logger);
                Factory.PeakCanInterface.SetConfig(CanConfig.Read());
                Factory.PeakCanInterface.Init();

                // Selects the adapter stored in CanConfig, applies the configuration to it again
                // and starts its scan for hardware.
                SetCanInterface(CanConfig.SelectedCanInterface);
            }

            ValvarioDeviceBase.DeviceOpening += OnDeviceOpening;
            ValvarioDeviceBase.DeviceOpened += OnDeviceOpened;
            _canStudio.CanStudioOpened += OnCanStudioOpened;
            _canStudio.CanStudioClosed += OnCanStudioClosed;

            Version oldVersion;
            Version.TryParse(AppConfig.Read("", "AppVersion", ""), out oldVersion);

            var newVersion = Factory.AppVersion;

            if (oldVersion == null
                || oldVersion.Major != newVersion.Major
                || oldVersion.Minor != newVersion.Minor
                || oldVersion.Build != newVersion.Build)
            {
                IsFirstRunOfNewVersion = true;
            }

            // The current version is stored immediately, so IsFirstRunOfNewVersion is true only on
            // the first launch of a given version.
            AppConfig.Write("", "AppVersion", newVersion.ToString());

            Factory.Files.LoadUserRuntimeOverrides();

            this.Testing();
        }
        public bool SetAppState(ApplicationStates newState)
        {
            return AppStateMachine.SetState(newState);
        }
        /// <summary>
        /// The new device is stored before the previous one is closed, so the replaced device's
        /// close leaves the new one's cal file alone; a forced collection follows only when a
        /// device was replaced.
        /// </summary>
        public void SetDevice(IValvarioDevice newDevice)
        {
            var oldDevice = CurrentDevice;

            CurrentDevice = newDevice;

            oldDevice?.Close();

            if (oldDevice != null)
                GC.Collect();

            // The args capture newDevice, so handlers see the device passed here even if
            // CurrentDevice has changed again before the event is raised; Message tells a set from
            // a clear.
            Factory.Task.Run(() =>
            {
                var deviceMessage = new DeviceEventArgs();
                deviceMessage.Device = newDevice;

                if (newDevice != null)
                {
                    deviceMessage.Message = Core.Languages.StringsGeneral.DeviceSet;
                }
                else
                {
                    deviceMessage.Message = Core.Languages.StringsGeneral.DeviceCleared;
                }

                NewDeviceLoaded?.Invoke(this, deviceMessage);
            });
        }
        public void ClearDevice()
        {
            // Goes through the dispatcher so the close and the collection run on the UI thread.
            // Only the device open now is cleared: a file opened before the queued clear runs
            // (closing one cal file to open another) keeps its new device.
            var device = CurrentDevice;
            Factory.RunDispatcherAction(() =>
            {
                if (CurrentDevice == device)
                    SetDevice(null);
            });
        }
        /// <summary>
        /// The open device is matched by abbreviation or DeviceType name first, then the first user
        /// device with exactly that name; an empty name or no match returns the empty list. Item
        /// IDs are runtime IDs, and user-device labels get the device name as a prefix, for example
        /// "Sensor1: RPM".
        /// </summary>
        public IEnumList GetLoggingChannelsList(string device)
        {
            IEnumList channels = Factory.CreateEnumList(-3, "Logged Channels");

            if (!device.HasData())
                return channels;

            if (CurrentDevice?.Abbreviation == device || CurrentDevice?.DeviceType.ToString() == device)
            {
                var runtimes = CurrentDevice?.Firmware?.Runtimes?.Runtimes;
                
                foreach (IRuntime itm in runtimes)
                {
                    channels.AddEnumItem(Factory.CreateEnumItem(channels, itm.ID, itm.Label), false);
                }
                return channels;
            }

            foreach (UserDevice userDevice in UserDevices?.UserDevices)
            {
                if (userDevice.Name == device)
                {
                    // User devices aren't treated the same as connected devices for logging 
                    // as they don't have values for all of their runtimes.
                    foreach (IRuntime itm in userDevice.Runtimes.Runtimes)
                    {
                        channels.AddEnumItem(Factory.CreateEnumItem(channels, itm.ID, userDevice.Name + ": " + itm.Label), false);
                    }

                    return channels;
                }
            }

            return channels;
        }
        /// <summary>
        /// The preview event is raised before the main one, so preview handlers run first for the
        /// same view.
        /// </summary>
        public void RequestFocus(TuningViews view)
        {

            PreviewRequestChangeFocusedView?.Invoke(this, view);
            RequestChangeFocusedView?.Invoke(this, view);
        }
        /// <summary>
        /// Handlers fill NavItemHelpUrl on the shared args; with no handler, or none that sets it,
        /// the value HelpEventArgs starts with is returned.
        /// </summary>
        public string RequestHelpUrl()
        {
            HelpEventArgs args = new HelpEventArgs();
            HelpRequested?.Invoke(this, args);
            return args.NavItemHelpUrl;
        }
        /// <summary>
        /// Three gates must pass before Shutdown: closing the cal file (false stops here), the
        /// user's confirmation, and AllowClose being true once the ApplicationClosing handlers have
        /// run.
        /// </summary>
        public void CloseApplication()
        {
            var closeCalled = Factory.Files.CloseCalFile(ClosingOptions.CloseFile | ClosingOptions.CloseApp);
            if (closeCalled == false)
            {
                return;
            }
            bool closeConfirmed = Factory.Dialogs.AskQuestion(Core.Languages.StringsGeneral.Close + "?", Core.Languages.StringsGeneral.CloseQuestionMessage,
                                                Core.Languages.StringsGeneral.Exit, Core.Languages.StringsGeneral.Cancel);
            if (closeConfirmed)
            {
                AppClosingEventArgs closingArgs = new AppClosingEventArgs();
                ApplicationClosing?.Invoke(null, closingArgs);

                if (closingArgs.AllowClose)
                    Shutdown();
            }
        }
        /// <summary>
        /// Teardown order: logging stops, the device and comms disconnect, CAN Studio closes, the
        /// three adapters shut down, then the log file closes, layouts and user devices are saved,
        /// and the user interface is shut down last.
        /// </summary>
        public void Shutdown()
        {
            Factory.Logger.Log("Closing application.", LogLevel.Warning);

            Factory.DataLogger.Stop(false);

            CurrentDevice?.Comms.DisconnectFromDevice();
            CommsManager.Stop();

            Factory.CanStudio.Close();

            Factory.ValvarioCanInterface.Shutdown();
            Factory.PeakCanInterface.Shutdown();
            Factory.KvaserCanInterface.Shutdown();

            Factory.DataLogger.CloseLogFile();

            GaugesViewModel.SaveLayout();
            RuntimesDialogViewModel.SaveLayout();

            UserDevices.SaveDevices();

            Factory.Logger.Log("Application closed by user");

            System.Threading.Thread.Sleep(10);

            Factory.ShutdownUserInterface();
        }
        /// <summary>
        /// A type other than the three handled leaves the old adapter selected; it has already been
        /// disconnected and stopped, and the last two calls restart its scan with a fresh
        /// configuration.
        /// </summary>
        public void SetCanInterface(CanInterfaceTypes interfaceType)
        {
            // Disconnect the current CAN interface before switching to a new one
            if (CanInterface is not null)
            {
                CanInterface?.Disconnect();
                CanInterface?.StopScanningForHardware();
            }

            if (interfaceType == CanInterfaceTypes.ValvarioMCAN)
                CanInterface = Factory.ValvarioCanInterface;
            else if (interfaceType == CanInterfaceTypes.Kvaser)
                CanInterface = Factory.KvaserCanInterface;
            else if (interfaceType == CanInterfaceTypes.PeakCAN)
                CanInterface = Factory.PeakCanInterface;

            CanInterface?.SetConfig(CanConfig.Read());
            CanInterface?.StartScanningForHardware();
        }
        /// <summary>
        /// While CAN Studio is open, its selected network is searched whatever device is named.
        /// Otherwise the open device is searched when device is empty or names it by abbreviation
        /// or DeviceType. A miss falls back to user devices, but only to the first one named
        /// device, or to the very first user device when none is named, even if that one lacks the
        /// ID.
        /// </summary>
        public IRuntime FindRuntime(int id, string device = null)
        {
            IRuntime runtime = null;
            if (device == "_CanStudio_" || CurrentAppState == ApplicationStates.CanStudioOpen)
            {
                runtime = Factory.CanStudio.SelectedCanNetwork?.Signals?.GetRuntime(id);
            }
            else if (!device.HasData() || device == CurrentDevice?.Abbreviation || device == CurrentDevice?.DeviceType.ToString())
            {
                runtime = CurrentDevice?.Firmware?.Runtimes?.GetRuntime(id);
            }

            if (runtime == null)
            {
                foreach (UserDevice device2 in UserDevices.UserDevices)
                {
                    if (!device.HasData() || device2.Name == device)
                    {
                        runtime = device2.Runtimes.GetRuntime(id);
                        break;
                    }
                }
            }

            return runtime;
        }
        /// <summary>
        /// Routing matches the ID overload, but the user-device fallback keeps going until a
        /// candidate returns a match, so with no device named every user device can be tried in
        /// list order.
        /// </summary>
        public IRuntime FindRuntime(string abbreviation, string device = null)
        {
            IRuntime runtime = null;
            if (device == "_CanStudio_" || CurrentAppState == ApplicationStates.CanStudioOpen)
            {
                runtime = Factory.CanStudio.SelectedCanNetwork?.Signals?.FindRuntime(abbreviation);
            }
            else if (!device.HasData() || device == CurrentDevice?.Abbreviation || device == CurrentDevice?.DeviceType.ToString())
            {
                runtime = CurrentDevice?.Firmware?.Runtimes?.FindRuntime(abbreviation);
            }

            if (runtime == null)
            {
                foreach (UserDevice device2 in UserDevices.UserDevices)
                {
                    if (!device.HasData() || device2.Name == device)
                    {
                        runtime = device2.Runtimes.FindRuntime(abbreviation);
                        if (runtime != null)
                            break;
                    }
                }
            }

            return runtime;
        }
        /// <summary>
        /// Routing matches the ID overload; requireBoth is passed through to each collection, and
        /// the user-device fallback stops at the first candidate device whether or not it matched.
        /// </summary>
        public IRuntime FindRuntime(int id, string abbreviation, bool requireBoth = false, string device = null)
        {
            IRuntime runtime = null;
            if (device == "_CanStudio_" || CurrentAppState == ApplicationStates.CanStudioOpen)
            {
                runtime = Factory.CanStudio.SelectedCanNetwork?.Signals?.FindRuntime(id, abbreviation, requireBoth);
            }
            else if (!device.HasData() || device == CurrentDevice?.Abbreviation || device == CurrentDevice?.DeviceType.ToString())
            {
                runtime = CurrentDevice?.Firmware?.Runtimes?.FindRuntime(id, abbreviation, requireBoth);
            }

            if (runtime == null)
            {
                foreach (UserDevice device2 in UserDevices.UserDevices)
                {
                    if (!device.HasData() || device2.Name == device)
                    {
                        runtime = device2.Runtimes.FindRuntime(id, abbreviation, requireBoth);
                        break;
                    }
                }
            }

            return runtime;
        }
        /// <summary>
        /// CAN Studio is never searched here, even while it is open; the open-device and
        /// user-device steps match the ID overload.
        /// </summary>
        public IRuntime FindRuntimeByLabel(string label, string device)
        {
            IRuntime runtime = null;
            if (!device.HasData() || device == CurrentDevice?.Abbreviation || device == CurrentDevice?.DeviceType.ToString())
            {
                runtime = CurrentDevice?.Firmware?.Runtimes?.FindRuntimeByLabel(label);
            }

            if (runtime == null)
            {
                foreach (UserDevice device2 in UserDevices.UserDevices)
                {
                    if (!device.HasData() || device2.Name == device)
                    {
                        runtime = device2.Runtimes.FindRuntimeByLabel(label);
                        break;
                    }
                }
            }

            return runtime;
        }
        /// <summary>
        /// Returns null when nothing is stored under name.
        /// </summary>
        public RuntimeUserOverrides FindRuntimeUserOverrides(string name)
        {
            RuntimeUserOverrides val = null;
            _runtimeUserOverrides.TryGetValue(name, out val);
            return val;
        }
        /// <summary>
        /// Keyed by userOverrides.Name; when that name is already present, the existing entry is
        /// kept and false is returned.
        /// </summary>
        public bool AddRuntimeUserOverrides(RuntimeUserOverrides userOverrides)
        {
            return _runtimeUserOverrides.TryAdd(userOverrides.Name, userOverrides);
        }
        /// <summary>
        /// Returns false when nothing is stored under name.
        /// </summary>
        public bool DeleteRuntimeUserOverrides(string name)
        {
            RuntimeUserOverrides val = null;
            return _runtimeUserOverrides.TryRemove(name, out val);
        }
        private void LoadRuntimeUserOverrides()
        {
        }
        /// <summary>
        /// Only cal and log files change state; other file classes leave it alone. SetAppState can
        /// refuse the log state, for example while a device is open.
        /// </summary>
        private void FileHandlerOnFileOpened(object sender, FileEventArgs e)
        {
            if (e.FileType.FileClass == FileClasses.CalFile)
                SetAppState(ApplicationStates.CalFileOpen);
            else if (e.FileType.FileClass == FileClasses.LogFile)
                SetAppState(ApplicationStates.LogFileOpen);
        }
        /// <summary>
        /// The data logger is stopped on every close. Closing a log file returns to AllClosed only
        /// when LogFileOpen is the current state, so closing one while a device is open leaves
        /// DeviceOpen in place.
        /// </summary>
        private void FileHandlerOnFileClosed(object sender, FileEventArgs e)
        {
            Factory.DataLogger.Stop();
            if (e.FileType.FileClass == FileClasses.CalFile)
                SetAppState(ApplicationStates.AllClosed);
            else if (e.FileType.FileClass == FileClasses.LogFile && AppStateMachine.CurrentState == ApplicationStates.LogFileOpen)
                SetAppState(ApplicationStates.AllClosed);
        }
        /// <summary>
        /// Runs through the dispatcher: the adapter that was lost is disconnected and then starts
        /// scanning for hardware again.
        /// </summary>
        private void OnCanInterfaceLost(object sender, CanInterfaceEventArgs e)
        {
            Factory.RunDispatcherAction(() =>
            {
                CanInterface?.Disconnect();
                CanInterface?.StartScanningForHardware();
            });
        }
        private void OnCanInterfaceFound(object sender, CanInterfaceEventArgs e)
        {
        }
        private void OnCanInterfaceDisconnected(object sender, CanInterfaceEventArgs e)
        {
            // Don't clear the devices if CAN interface connection failed and we are now scanning
            // but keep the current app state.
            if (CanInterface is not null && CanInterface.Status >= CanInterfaceStatus.Searching)
                return;

            // Reached only when no adapter is set or its status is below Searching, so the check
            // relies on the order of the CanInterfaceStatus values; connected CAN devices are then
            // dropped from the communications manager.
            CommsManager.ClearConnectedCanDevices();
        }
        private void OnCanInterfaceConnected(object sender, CanInterfaceEventArgs e)
        {
        }
        /// <summary>
        /// A message goes to the open device only in the DeviceOpen state and when its CommsType
        /// equals the device's ConnectionType; otherwise CommsManager gets it, and when
        /// CommsManager returns false it is passed to uPDM4BootRev1.Instance.
        /// </summary>
        private void OnNewCommsMessageReceived(object sender, ICommsData message)
        {
            if (AppStateMachine.CurrentState == ApplicationStates.DeviceOpen && CurrentDevice is not null && message.CommsType == CurrentDevice.ConnectionType)
            {
                CurrentDevice?.OnNewCommsMessageReceived(message);
            }
            else if (CommsManager.OnNewCommsMessageReceived(message, false))
            { }

            else
            {
                uPDM4BootRev1.Instance.OnNewCommsMessageReceived(message);
            }
        }
        private void OnCanErrorDetected(object sender, CanInterfaceEventArgs e)
        {
        }
        /// <summary>
        /// Cancels the open when the device is null or one is already current, so a device must be
        /// cleared through SetDevice(null) or ClearDevice before another can open.
        /// </summary>
        private void OnDeviceOpening(object sender, DeviceEventArgs e)
        {
            if (e.Device == null || CurrentDevice != null)
            {
               e.Cancel = true;
            }
        }
        private void OnDeviceOpened(object sender, DeviceEventArgs e)
        {
            SetAppState(ApplicationStates.DeviceOpen);
        }
        private void OnCanStudioOpened(object sender, CanStudioEventArgs e)
        {
            SetAppState(ApplicationStates.CanStudioOpen);
        }
        private void OnCanStudioClosed(object sender, CanStudioEventArgs e)
        {
            // Requests AllClosed, which SetState never rejects as a repeat of the current state.
            SetAppState(ApplicationStates.AllClosed);
        }
        private void Testing()
        {
        }
    }
}
