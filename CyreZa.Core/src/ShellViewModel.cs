/*
 * Backs the shell window: it exposes status-bar texts and colours, menu enable flags and menu
 * commands to WPF bindings. Each getter works out its value on demand from the shared application
 * controller, its state machine, the data logger and the CAN interface held in _canInterface. The
 * constructor registers Prism services with Factory, builds the commands and subscribes to
 * logging, file, device, CAN and undo events. Those handlers mostly raise PropertyChanged for the
 * affected names so bindings re-read the getters. State-machine changes move "RegionMain" between
 * WelcomeView, LoadingView and MainWindowView. The view must call OnLoaded to set the first status
 * and start the comms manager.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Valvario.Common;
using Valvario.CAN;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class ShellViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Shared controller taken from Factory; it supplies the current device, the state machine, the
    /// comms manager and the active CAN interface that most getters read.
    /// </summary>
    private readonly ApplicationController _appController;
    /// <summary>
    /// The CAN interface whose events are currently hooked; it changes only through
    /// UnsubscribeCanInterface and SubscribeCanInterface. It stays null in a secondary instance,
    /// and every CAN getter falls back to its "no interface" value when it is null.
    /// </summary>
    private ICanInterface _canInterface;
    /// <summary>
    /// Data logger taken from Factory in the constructor; its Status decides the PC logging text,
    /// its colour and whether recording may start.
    /// </summary>
    private readonly DataLogging _logging;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Application dialog helper used by most menu commands; the Prism dialog service beside it is
    /// only handed on to Factory here.
    /// </summary>
    private readonly IDialogs _dialog;
    private readonly IRegionManager _regionManager;
    /// <summary>
    /// Runtime looked up by name when a device opens and cleared when a device or file closes;
    /// UpdateDtcStatus reads it. Being static, it is shared by every instance of this class.
    /// </summary>
    private static IRuntime _rtDtcCount;
    /// <summary>
    /// Initial menu layout values; the matching properties have private setters, so bindings can
    /// only read them.
    /// </summary>
    private double _menuMinWidth = 150;
    private double _menuIconSize = 14;
    private string _menuIconMargin = "4";
    private string _menuIconColour = "#FF707070";

    private string _messageText;
    private string _deviceStatusText = "";
    private string _deviceStatusBackground;                  // this is bound

    /// <summary>
    /// Read straight from AppConfig on each access, so the binding sees a new value only after a
    /// change notice, such as the blanket one raised on load and on every state change.
    /// </summary>
    public bool DeveloperMode => AppConfig.DeveloperMode;
    public string AppTitle => AppConfig.AppTitleFull;
    // The following strings are bound to the statusbar and menuitems
    // ... Message just sits at the bottom
    public string MessageText
    {
        get => _messageText;
        // SetProperty stores the value and raises PropertyChanged only when the new string differs
        // from the old one.
        set => SetProperty(ref _messageText, value);
    }

    // ... Device Information
    public string DeviceStatusText
    {
        get => _deviceStatusText;
        set => SetProperty(ref _deviceStatusText, value);
    }
    
    public string DeviceStatusBackground
    {
        get => _deviceStatusBackground;
        set => SetProperty(ref _deviceStatusBackground, value);
    }
    
    /// <summary>
    /// Text for the device logging indicator; its getter returns the stopped text in every case.
    /// </summary>
    public string DeviceLoggingMessage       // this is for display only
    {
        get
        {
            // Reading this text also raises a change notice for its background, so the binding
            // re-reads the colour each time it refreshes the text.
            RaisePropertyChanged("DeviceLoggingMessageBackground");
            return StringsGeneral.DeviceLoggingStopped;
        }
    }

    /// <summary>
    /// Status-bar text for PC logging. The logging event handlers notify only this name, so raising
    /// the background notice here is what keeps PcLoggingMessageBackground in step with the text.
    /// </summary>
    public string PcLoggingMessage       // this is for display only
    {
        get
        {
            RaisePropertyChanged("PcLoggingMessageBackground");
            var logStatus = _logging.Status;
            // Only Recording gives the recording text; every other logger status, paused or
            // session states included, shows as stopped.
            if (logStatus == DataLoggingStatus.Recording)
            {
                return StringsGeneral.PCLoggingRecording;
            }

            return StringsGeneral.PCLoggingStopped;

        }
    }
    
    public string DeviceLoggingMessageBackground
    {
        get => "#FF101010";
    }

    /// <summary>
    /// Uses the same Recording test as PcLoggingMessage, so the colour and the text always change
    /// together.
    /// </summary>
    public string PcLoggingMessageBackground
    {
        get
        {
            var logStatus = _logging.Status;
            if (logStatus == DataLoggingStatus.Recording)
            {
                return "#FFFF0000";
            }

            return "#FF101010";
        }
    }
    // this is for handling status or availability of the CAN port
    public string CanStatusText
    {
        // Builds the CAN status-bar text from the interface status; a null interface and any
        // status not tested below both give CANNoInterface.
        get
        {
            if (_canInterface != null)
            {
                if (_canInterface.Status == CanInterfaceStatus.Connected)
                {
                    var trString = "";
                    var silentStr = "";
                    // The nominal bit-rate description is the default detail, read through the
                    // controller's interface; in flexible-data-rate mode it is replaced by "FD".
                    var brStr = _appController.CanInterface.BitRateNominal.GetDescription();
                    if (_canInterface.DataRateMode == CanDataRateModes.FlexibleDataRate)
                    {
                        brStr = "FD";
                    }

                    // The termination suffix is added only for the FD interface class tested here
                    // with its termination resistor on. For example, a connected FD interface in
                    // flexible-data-rate mode with termination and silent mode on gives
                    // "{CANConnected} (FD, TR, {Silent})".
                    if (_canInterface is ValvarioCanFd && _canInterface.Config?.TerminationResistor == true)
                    {
                        trString = ", TR";
                    }

                    if (_canInterface?.Config?.SilentOnBus == true)
                    {
                        silentStr = ", " + StringsGeneral.Silent;
                    }

                    return $"{StringsGeneral.CANConnected} ({brStr}{trString}{silentStr})";
                }

                // The non-connected statuses each map to their own string; a status that matches
                // none of these checks falls through to CANNoInterface.
                if (_canInterface.Status == CanInterfaceStatus.HardwareInUse)
                {
                    return StringsGeneral.CANHardwareInUse;
                }

                if (_canInterface.Status == CanInterfaceStatus.Disconnected)
                {
                    return StringsGeneral.CANDisconnected;
                }

                if (_canInterface.Status == CanInterfaceStatus.DeviceFound)
                {
                    return StringsGeneral.CANAvailable;
                }

                return StringsGeneral.CANNoInterface;
            }

            return StringsGeneral.CANNoInterface;
        }
    }

    /// <summary>
    /// Multi-line tooltip describing the interface: type, driver and status, then mode and bit
    /// rates, switch states, frame counts and error counts in dash-separated blocks.
    /// </summary>
    public string CanStatusTooltipText
    {
        get
        {
            // Stays "NA" unless the interface config is in flexible-data-rate mode, in which case
            // the fast bit-rate description is shown.
            string briFast = "NA";
            if (_canInterface == null)
            {
                return "No Interface";
            }
            
            if (_canInterface?.Config.DataRateMode == CanDataRateModes.FlexibleDataRate)
            {
                briFast = _canInterface?.BitRateFast.GetDescription();
            }

            // Both switch values use the localised On/Off strings; termination is reported On only
            // for the FD interface class, matching CanStatusText.
            var stTr = StringsGeneral.Off;
            if (_canInterface is ValvarioCanFd && _canInterface.Config?.TerminationResistor == true)
            {
                stTr = StringsGeneral.On;
            }
            var stSilent = StringsGeneral.Off;
            if (_canInterface?.Config?.SilentOnBus == true)
            {
                stSilent = StringsGeneral.On;
            }

            // The values are written as-is into one string, with "\n" separating the lines.
            var tooltipStr =  
              $"CAN Interface: {_canInterface?.InterfaceType.GetDescription()}\n" +
              $"-----------------------------------\n" +
              $"Drivers: {_canInterface?.DriverStatus.GetDescription()}\n" +
              $"Status: {_canInterface?.Status.GetDescription()}\n" +
              $"Mode: {_canInterface?.Config?.DataRateMode.GetDescription()}\n" +
              $"Bit Rate Nom: {_canInterface?.BitRateNominal.GetDescription()}\n" +
              $"Bit Rate Fast: {briFast}\n" +
              $"Termination Resistor: {stTr}\n" +
              $"Silent On Bus: {stSilent}\n" +
              $"-----------------------------------\n" +
              $"Rx Count: {_canInterface?.RxCount}\n" +
              $"Tx Count: {_canInterface?.TxCount}\n" +
              $"-----------------------------------\n" +
              $"Rx Error: {_canInterface?.RxError}\n" +
              $"Tx Error: {_canInterface?.TxError}";

            // Add Valvario specific data
            if (_canInterface is ValvarioCanFd mcFd)
            {
                // The FD interface class adds a final block with its USB supply voltage string.
                tooltipStr += $"\n" +
                              $"-----------------------------------\n" +
                              $"USB Supply: {mcFd.SupplyVoltsString}";
            }
            return tooltipStr;
        }
    }

    /// <summary>
    /// Connected, DeviceFound and HardwareInUse each get their own colour; Disconnected, any other
    /// status and a null interface all use the default colour.
    /// </summary>
    public string CanStatusBackground
    {
        get
        {
            if (_canInterface != null)
            {
                if (_canInterface.Status == CanInterfaceStatus.Connected)
                {
                    return "#FF00FF00";
                }

                if (_canInterface.Status == CanInterfaceStatus.DeviceFound)
                {
                    return "#FF0080FF";
                }

                if (_canInterface.Status == CanInterfaceStatus.HardwareInUse)
                {
                    return "#FF7B00FC";
                }
            }

            return "#FF101010";
        }
    }

    /// <summary>
    /// Only Connected switches the text to the alternate foreground, pairing with the Connected
    /// background colour.
    /// </summary>
    public string CanStatusForeground
    {
        get
        {
            if (_canInterface != null)
            {
                if (_canInterface.Status == CanInterfaceStatus.Connected)
                {
                    return "#FF000000";
                }
            }

            return "#FFFFFFFF";
        }
    }

    // Work out if commands can be performed
    public bool CanUndo
    {
        // The null-conditional call with "== true" turns a missing undo manager into false rather
        // than null.
        get => _appController.UndoManager?.CanUndo() == true; 
    }

    public bool CanRedo => 
        _appController.UndoManager?.CanRedo() == true;
    
    // cal file menu
    public bool CanSaveCalFile => _appController.AppStateMachine.CanSaveCalFile;

    /// <summary>
    /// True whenever a current device object exists, so it also holds while a device is online, not
    /// only for an offline calibration file.
    /// </summary>
    public bool CalFileIsOpen => _appController.CurrentDevice != null;
    public bool CanOpenCalFile => _appController.AppStateMachine.CanOpenCalFile;

    /// <summary>
    /// Uploading needs both the DeviceOpen state and the state machine's own upload flag.
    /// </summary>
    public bool CanUploadCalFile => 
        _appController.CurrentAppState == ApplicationStates.DeviceOpen &&
        _appController.AppStateMachine.CanUploadCalFileToDevice;

    public bool CanCloseCalFile => _appController.AppStateMachine.CanCloseCalFile;

    public bool CanImportCalModule => _appController.AppStateMachine.CanImportCalModule;
    
    public bool CanOpenLogFile => _appController.AppStateMachine.CanOpenLogFile;
    public bool CanCloseLogFile => _appController.AppStateMachine.CanCloseLogFile;
    /// <summary>
    /// True while the logger has a loaded log file, independent of whether recording is running.
    /// </summary>
    public bool LogFileIsOpen => _logging.LoadedLogFile != null;
    
    public bool CanSaveLogFile => _appController.AppStateMachine.CanSaveLogFile;
    
    /// <summary>
    /// Checks run in order: a secondary instance never records, then any logger status other than
    /// Stopped blocks recording, then the device must be online. Example: a primary instance with
    /// the logger Stopped and the device online gives true.
    /// </summary>
    public bool CanRecordLogFile
    {
        get
        {
            if (_appController.IsSecondaryInstance)
            {
                return false;
            }
            if (_logging.Status != DataLoggingStatus.Stopped)
            {
                // All non-stopped states don't allow recording.
                return false;
            }
            if (DeviceIsOnline)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// True only for the Recording status; LoggingToggle uses it to choose between stop and start.
    /// </summary>
    public bool LogIsRecording => _logging.Status == DataLoggingStatus.Recording;

    
    /// <summary>
    /// Any one of three sources is enough: a current device (CalFileIsOpen), an online device, or
    /// at least one log file held by the logger.
    /// </summary>
    public bool CanChangeLogLayout
    {
        get
        {
            if (CalFileIsOpen)
            {
                return true;
            }

            if (DeviceIsOnline)
            {
                return true;
            }

            if (_logging.LogFiles.Count > 0)
            {
                return true;
            }

            return false;
        }
    }

    // comms / device menu
    public bool DeviceIsOnline => _appController.DeviceIsOnline;


    /// <summary>
    /// A secondary instance may never connect, whatever the state machine allows.
    /// </summary>
    public bool CanConnectToDevice
    {
        get
        {
            if (_appController.IsSecondaryInstance)
            {
                return false;
            }
            return _appController.AppStateMachine.CanOpenDevice;
        }
    }
    
    /// <summary>
    /// Device information can be shown only in the CalFileOpen or DeviceOpen states; every other
    /// state gives false.
    /// </summary>
    public bool CanGetDeviceInfo => 
        _appController.CurrentAppState == ApplicationStates.CalFileOpen ||
        _appController.CurrentAppState == ApplicationStates.DeviceOpen;
    
    // Can-Device
    public bool CanIsAvailable
    {
        get
        {
            // The ">=" comparison relies on the declaration order of CanInterfaceStatus:
            // DeviceFound and every status declared after it count as available.
            if (_canInterface != null && _canInterface.Status >= CanInterfaceStatus.DeviceFound)
            {
                return true;
            }

            return false;
        }
    }

    public bool CanIsConnected
    {
        get
        {
            if (_canInterface != null && _canInterface.Status == CanInterfaceStatus.Connected)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The "== true" comparison treats a missing device as not supporting data logging.
    /// </summary>
    public bool CanShowDeviceLoggingSetup
    {
        get
        {
            // Is there a device
            if (_appController.CurrentDevice?.SupportsDataLogging == true)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Setting a password has exactly the same rule as changing one.
    /// </summary>
    public bool CanSetPassword
    {
        get
        {
            return CanChangePassword;
        }
    }

    /// <summary>
    /// Removal also needs the current device's metadata to hold a password with data; a missing
    /// device, metadata or password gives false.
    /// </summary>
    public bool CanRemovePassword
    {
        get
        {
            if (CanChangePassword)
            {
                return _appController.CurrentDevice?.MetaData?.Password?.HasData() == true;
            }
            return false;
        }
    }

    /// <summary>
    /// A current device or an online device is enough; since CalFileIsOpen already tests for a
    /// current device, the online test adds nothing unless the two controller properties disagree.
    /// </summary>
    public bool CanChangePassword
    {
        get
        {
            if (CalFileIsOpen)
            {
                return true;
            }
            if (DeviceIsOnline)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Needs an online device whose current device object reports error-code support.
    /// </summary>
    public bool CanClearDeviceErrorCodes 
    {
        get
        {
            if (DeviceIsOnline)
            {
                if (_appController.CurrentDevice?.SupportsErrorCodes == true)
                {
                    return true;
                }
            }
            
            return false;
        }
    }

    /// <summary>
    /// Three conditions must all hold: the device is online, it reports long-term data support, and
    /// it is an Mtc.
    /// </summary>
    public bool CanClearClutchLearning
    {
        get
        {
            if (DeviceIsOnline)
            {
                if (_appController.CurrentDevice?.SupportsLongTermData == true)
                {
                    return _appController.CurrentDevice is Mtc;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Only an online device that reports self-test support enables the menu item; StartSelfTest
    /// re-checks this flag.
    /// </summary>
    public bool CanSelfTest
    {
        get
        {
            if (DeviceIsOnline)
            {
                return _appController.CurrentDevice?.SupportsSelfTest == true;
            }

            return false;
        }
    }

    /// <summary>
    /// Both ShowBuildManager and its menu item rely on this flag: an online device that is an Mtc.
    /// </summary>
    public bool CanShowBuildManager => DeviceIsOnline && _appController.CurrentDevice is Mtc;

    public double MenuMinWidth
    {
        get => _menuMinWidth;
        private set => SetProperty(ref _menuMinWidth, value);
    }
    public double MenuIconSize
    {
        get => _menuIconSize;
        private set => SetProperty(ref _menuIconSize, value);
    }
    public string MenuIconMargin
    {
        get => _menuIconMargin;
        private set => SetProperty(ref _menuIconMargin, value);
    }
    public string MenuIconColour
    {
        get => _menuIconColour;
        private set => SetProperty(ref _menuIconColour, value);
    }

    /// <summary>
    /// Reads the controller's interface rather than the stored one; only the Connected status shows
    /// the disconnect label.
    /// </summary>
    public string MenuCanConnectText
    {
        get
        {
            var ic = _appController.CanInterface;
            if (ic?.Status == CanInterfaceStatus.Connected)
            {
                return StringsGeneral.MenuDisconnect;
            }
            return StringsGeneral.MenuConnect;
        } 
    }
    
    /// <summary>
    /// One of three radio-style options that choose the CAN interface type. Setting true writes the
    /// choice to CanConfig and asks the controller to switch. The controller's changing and changed
    /// events then re-hook _canInterface.
    /// </summary>
    public bool UseValvarioCan
    {
        get => CanConfig.SelectedCanInterface == CanInterfaceTypes.ValvarioMCAN;
        set
        {
            // Setting false changes nothing, but all three notices are still raised so the
            // checkmarks re-read the single selected type.
            if (value)
            {
                CanConfig.SelectedCanInterface = CanInterfaceTypes.ValvarioMCAN;
                _appController.SetCanInterface(CanInterfaceTypes.ValvarioMCAN);
            }

            // The other two option names are notified so their checkmarks clear when this one is
            // picked.
            RaisePropertyChanged();
            RaisePropertyChanged("UseKvaser");
            RaisePropertyChanged("UsePeakCan");
        }
    }
    /// <summary>
    /// Same radio pattern as UseValvarioCan, for its own interface type.
    /// </summary>
    public bool UseKvaser
    {
        get => CanConfig.SelectedCanInterface == CanInterfaceTypes.Kvaser;
        set
        {
            if (value)
            {
                CanConfig.SelectedCanInterface = CanInterfaceTypes.Kvaser;
                _appController.SetCanInterface(CanInterfaceTypes.Kvaser);
            }
            RaisePropertyChanged();
            RaisePropertyChanged("UseValvarioCan");
            RaisePropertyChanged("UsePeakCan");
        }
    }
    /// <summary>
    /// Same radio pattern as UseValvarioCan, for its own interface type.
    /// </summary>
    public bool UsePeakCan
    {
        get => CanConfig.SelectedCanInterface == CanInterfaceTypes.PeakCAN;
        set
        {
            if (value)
            {
                CanConfig.SelectedCanInterface = CanInterfaceTypes.PeakCAN;
                _appController.SetCanInterface(CanInterfaceTypes.PeakCAN);
            }

            RaisePropertyChanged();
            RaisePropertyChanged("UseValvarioCan");
            RaisePropertyChanged("UseKvaser");
        }
    }

    /// <summary>
    /// The CAN studio menu is available only in developer mode; opening and closing it are gated by
    /// the state machine.
    /// </summary>
    public bool CanStudioIsAvailable => AppConfig.DeveloperMode;
    public bool CanStudioIsOpen => Factory.CanStudio.IsOpen;
    public bool CanOpenCanStudio => _appController.AppStateMachine.CanOpenCanStudio;
    public bool CanCloseCanStudio => _appController.AppStateMachine.CanCloseCanStudio;
    public bool ScriptingIsEnabled => AppConfig.ScriptingEnabled;
    public bool CanOpenScripting => _appController.AppStateMachine.CanOpenScripting;
    public bool CanCloseScripting => _appController.AppStateMachine.CanCloseScripting;

    /// <summary>
    /// The clutch tool is offered only when the current device is an Mtc, whether or not it is
    /// online.
    /// </summary>
    public bool CanShowClutchTool => _appController.CurrentDevice is Mtc;
    
    #region Commands
    
    // ReSharper disable UnusedAutoPropertyAccessor.Local
    public DelegateCommand CommandOpenCal { get; }
    /// <summary>
    /// Each command is built in the constructor without a can-execute predicate, so it always
    /// reports executable. Menu items are enabled through the separate Can... properties, and
    /// several handlers re-check those flags themselves.
    /// </summary>
    public DelegateCommand CommandUploadCal { get; }
    public DelegateCommand CommandImportCalModule { get; }
    public DelegateCommand CommandCloseCal { get; }
    public DelegateCommand CommandCloseDevice { get; }
    public DelegateCommand CommandSaveCal { get; }
    public DelegateCommand CommandSaveCalAs { get; }
    public DelegateCommand CommandExitApp { get; }
    public DelegateCommand CommandUndo { get; }
    public DelegateCommand CommandRedo { get; }
    public DelegateCommand CommandOptions { get; }
    public DelegateCommand CommandPaths { get; }
    public DelegateCommand CommandUnits { get; }
    public DelegateCommand CommandLanguages { get; }
    public DelegateCommand CommandComms { get; }
    public DelegateCommand CommandDeviceConnect { get; }
    public DelegateCommand CommandDeviceDisconnect { get; }
    public DelegateCommand CommandDeviceConnectToggle { get; }
    public DelegateCommand CommandDeviceStore { get; }
    public DelegateCommand CommandDeviceFirmware { get; }
    public DelegateCommand CommandDeviceInfo { get; }
    public DelegateCommand CommandDeviceRuntimes { get; }
    public DelegateCommand CommandShowDeviceLoggingSetup { get; }
    public DelegateCommand CommandSetDevicePassword { get; }
    public DelegateCommand CommandRemoveDevicePassword { get; }
    public DelegateCommand CommandClearDeviceErrorCodes { get; }
    public DelegateCommand CommandShowDtcView { get; }
    public DelegateCommand CommandClearClutchMuScalerLearning { get; }
    public DelegateCommand CommandClearClutchTouchPointLearning { get; }
    public DelegateCommand CommandShowBuildManager { get; }
    public DelegateCommand CommandShowCanConfig { get; }
    public DelegateCommand CommandShowCanAnalyzerDialog { get; }
    public DelegateCommand CommandToggleCanConnect { get; }
    public DelegateCommand CommandOpenCanStudio { get; }
    public DelegateCommand CommandCloseCanStudio { get; }
    public DelegateCommand CommandShowCanTpmsConfig { get; }
    public DelegateCommand CommandOpenScripting { get; }
    public DelegateCommand CommandCloseScripting { get; }
    public DelegateCommand CommandScriptingDocs { get; }
    public DelegateCommand CommandShowClutchTool { get; }
    public DelegateCommand CommandOpenLog { get; }
    public DelegateCommand CommandCloseLog { get; }
    public DelegateCommand CommandImportLogFromCsv { get; }
    public DelegateCommand CommandSaveLogAs { get; }
    public DelegateCommand CommandExportLogAsCsv { get; }
    public DelegateCommand CommandLogStart { get; }
    public DelegateCommand CommandLogStop { get; }
    public DelegateCommand CommandLogSetup { get; }
    public DelegateCommand CommandLogToggle { get; }
    public DelegateCommand CommandOpenLogLayout { get; }
    public DelegateCommand CommandSaveLogLayoutAs { get; }
    public DelegateCommand CommandHelpDocs { get; }
    public DelegateCommand CommandHelpTech { get; }
    public DelegateCommand CommandShowAppLogDirectory { get; }
    public DelegateCommand CommandHelpAbout { get; }
    public DelegateCommand CommandDevRuntimes { get; }
    public DelegateCommand CommandDevVariables { get; }
    public DelegateCommand CommandDevStatusLists { get; }
    public DelegateCommand CommandDevReloadLoggingLayout { get; }
    public DelegateCommand CommandDevTestEthernet { get; }
    public DelegateCommand CommandDevGenerateScriptKey { get; }
    public DelegateCommand CommandDevGenerateVehicleIntegrationKey { get; }
    public DelegateCommand CommandDevStartSelfTest { get; }

    // ReSharper restore UnusedAutoPropertyAccessor.Local
    #endregion

    public string DtcStatusMessage { get; private set; } = "No DTCs";
    /// <summary>
    /// These defaults match what UpdateDtcStatus sets when no DTC count runtime is available.
    /// </summary>
    public string DtcStatusBackground { get; private set; } = "#00FFFFFF";

    /// <summary>
    /// Gets the prompts and dialog services from Prism injection and the controller and logger from
    /// Factory. It then builds the commands, hooks events and shows WelcomeView.
    /// </summary>
    public ShellViewModel(IDialogService dialogService, IDialogs dialogs, IRegionManager regionManager)
    {
        // singletons reference
        _appController = Factory.AppController;
        // These injected services are stored here and also registered with Factory below, so code
        // without injection reaches the same instances.
        _dialogService = dialogService;
        _dialog = dialogs;
        _regionManager = regionManager;
        // the only per session reference we need is the data logger, 
        // so that we can handle logging state changes
        _logging = Factory.DataLogger;

        Factory.SetRegionManager(regionManager);
        Factory.SetDialogService(dialogService);
        Factory.SetDialogs(dialogs);
        // Starts with an empty status message; later messages come from event-log entries and file
        // saves.
        MessageText = "";
        
        // Construct Shell View commands
        CommandOpenCal = new DelegateCommand(OpenCalFile);
        CommandUploadCal = new DelegateCommand(UploadCalFile);
        CommandImportCalModule = new DelegateCommand(ImportCalModule);
        CommandCloseCal = new DelegateCommand(CloseCalFile);
        CommandCloseDevice = new DelegateCommand(CloseDevice);
        CommandSaveCal = new DelegateCommand(SaveCalFile);
        CommandSaveCalAs = new DelegateCommand(SaveCalFileAs);
        CommandExitApp = new DelegateCommand(ExitApp);
        CommandUndo = new DelegateCommand(Undo);
        CommandRedo = new DelegateCommand(Redo);
        
        CommandOptions = new DelegateCommand(ShowOptions);
        CommandUnits = new DelegateCommand(ShowOptionsUnits);
        CommandComms = new DelegateCommand(ShowOptionsComms);
        CommandPaths = new DelegateCommand(ShowOptionsPaths);
        CommandLanguages = new DelegateCommand(ShowOptionsLanguage);
        
        CommandOpenLog = new DelegateCommand(OpenLogFile);
        CommandCloseLog = new DelegateCommand(CloseLogFile);
        CommandImportLogFromCsv = new DelegateCommand(ImportLogFromCsv);
        CommandSaveLogAs = new DelegateCommand(SaveLogFileAs);
        CommandExportLogAsCsv = new DelegateCommand(ExportLogFileAsCsv);
        
        CommandLogStart = new DelegateCommand(LoggingStart);
        CommandLogStop = new DelegateCommand(LoggingStop);
        CommandLogToggle = new DelegateCommand(LoggingToggle);
        CommandLogSetup = new DelegateCommand(ShowDeviceLoggingSetup);
        CommandOpenLogLayout = new DelegateCommand(OpenLoggingLayout);
        CommandSaveLogLayoutAs = new DelegateCommand(SaveLoggingLayoutAs);

        CommandDeviceInfo = new DelegateCommand(DeviceInfo);
        CommandDeviceConnect = new DelegateCommand(DeviceConnect);
        CommandDeviceDisconnect = new DelegateCommand(DeviceDisconnect);
        CommandDeviceConnectToggle = new DelegateCommand(DeviceConnectToggle);
        CommandDeviceRuntimes = new DelegateCommand(ToggleRuntimesWindow);
        CommandDeviceStore = new DelegateCommand(DeviceStore);
        CommandDeviceFirmware = new DelegateCommand(DeviceFirmware);
        CommandSetDevicePassword = new DelegateCommand(SetDevicePassword);
        CommandRemoveDevicePassword = new DelegateCommand(RemoveDevicePassword);
        CommandShowDeviceLoggingSetup = new DelegateCommand(ShowDeviceLoggingSetup);
        CommandClearDeviceErrorCodes = new DelegateCommand(ClearDeviceErrorCodes);
        CommandShowDtcView = new DelegateCommand(ShowDtcView);
        CommandClearClutchTouchPointLearning = new DelegateCommand(ClearClutchTouchPointLearning);
        CommandClearClutchMuScalerLearning = new DelegateCommand(ClearClutchMuScalerLearning);
        
        CommandShowCanConfig = new DelegateCommand(ShowCanConfig);
        CommandShowCanAnalyzerDialog = new DelegateCommand(ShowCanAnalyzerDialog);
        CommandToggleCanConnect = new DelegateCommand(ToggleCanConnect);
        CommandOpenCanStudio = new DelegateCommand(OpenCanStudio);
        CommandCloseCanStudio = new DelegateCommand(CloseCanStudio);
        CommandShowCanTpmsConfig = new DelegateCommand(ShowCanTpmsConfig);
        
        CommandHelpDocs = new DelegateCommand(ShowDocumentation);
        CommandHelpTech = new DelegateCommand(ShowTechSupport);
        CommandShowAppLogDirectory = new DelegateCommand(ShowAppLogDirectory);
        CommandHelpAbout = new DelegateCommand(ShowAboutWindow);

        CommandOpenScripting = new DelegateCommand(OpenScripting);
        CommandCloseScripting = new DelegateCommand(CloseScripting);
        CommandScriptingDocs = new DelegateCommand(ShowScriptingDocs);
        
        CommandDevRuntimes = new DelegateCommand(ShowRuntimesList);
        CommandDevVariables = new DelegateCommand(ShowVariablesList);
        CommandDevStatusLists = new DelegateCommand(ShowStatusListsList);
        CommandDevReloadLoggingLayout = new DelegateCommand(ReloadLoggingLayout);
        CommandDevTestEthernet = new DelegateCommand(TestEthernet);
        CommandDevGenerateScriptKey = new DelegateCommand(GenerateScriptKey);
        CommandDevGenerateVehicleIntegrationKey = new DelegateCommand(GenerateVehicleIntegrationKey);
        CommandDevStartSelfTest = new DelegateCommand(StartSelfTest);
        CommandShowBuildManager = new DelegateCommand(ShowBuildManager);
        CommandShowClutchTool = new DelegateCommand(ShowClutchTool);

        // State changes drive both the blanket property refresh and the main-region navigation in
        // OnAppStateChanged.
        _appController.AppStateMachine.StateChanged += OnAppStateChanged;
        
        // FileHandler events are static, so this view model receives every file open, save and
        // close in the application.
        FileHandler.FileOpeningEvent += FileHandler_FileOpeningEvent;
        FileHandler.FileOpenedEvent += FileHandler_FileOpenedEvent;
        FileHandler.FileSavedEvent += FileHandler_FileSavedEvent;
        FileHandler.FileClosedEvent += FileHandler_FileClosedEvent;
        // Logger events keep the logging menu flags and the PC logging text current.
        _logging.LoggingStarted += Logging_LoggingStarted;
        _logging.LoggingStopped += Logging_LoggingStopped;
        _logging.LogFileOpened += Logging_LogFileOpened;
        _logging.LogFileClosed += Logging_LogFileClosed;
        // WelcomeView is the first content of the main region; state changes later replace it.
        _regionManager.RequestNavigate("RegionMain", "WelcomeView");


        // Notify Menu Items of Event Log Events
        EventLogViewModel.NewEventLogEntryPosted += EventLogViewModel_NewEventLogEntryPosted;
        
        // A secondary instance skips all CAN-interface and device-discovery hooks, which leaves
        // _canInterface null and the CAN getters at their defaults.
        if (!_appController.IsSecondaryInstance)
        {
            _appController.CanInterfaceChanging += OnCanInterfaceChanging;
            _appController.CanInterfaceChanged += OnCanInterfaceChanged;
            _appController.CommsManager.AvailableDevicesListChanged += OnAvailableDevicesListChanged;
            // Hooks the interface that is current at construction; later swaps arrive through the
            // changing and changed events hooked just above.
            SubscribeCanInterface(_appController.CanInterface);
        }
        
        // Notify Menu Items of Device events
        if (!_appController.IsSecondaryInstance)
        {
            // Device discovery and open/close events are static on the device base class and are
            // hooked only in the primary instance.
            ValvarioDeviceBase.DeviceDiscovered += Device_DeviceDiscovered;
            ValvarioDeviceBase.DeviceLost += Device_DeviceLost;
            ValvarioDeviceBase.DeviceOpening += Device_DeviceOpening;
            ValvarioDeviceBase.DeviceOpened += Device_DeviceOpened;
            ValvarioDeviceBase.DeviceClosed += Device_DeviceClosed;
        }
        // Password, connection, searching and undo events are hooked in every instance, secondary
        // ones included.
        ValvarioDeviceBase.DevicePasswordChanged += ValvarioDeviceBase_OnDevicePasswordChanged;
        DeviceCommsBase.DeviceConnected += DeviceComms_DeviceConnected;
        DeviceCommsBase.DeviceDisconnected += DeviceComms_DeviceDisconnected;
        DeviceCommsBase.SearchingForDevice += DeviceComms_SearchingForDevice;
        UndoManager.UndoStateChanged += OnUndoStateChanged;

        Factory.Logger.Log("Shell View Opened.", LogLevel.Verbose);
    }

    private void OpenCalFile()
    {
        // The file handlers below pass straight to the state machine, which decides whether the
        // action is allowed and runs it.
        _appController.AppStateMachine.OpenCalFile();
    }

    private void UploadCalFile()
    {
        _appController.AppStateMachine.UploadCalFileToDevice();
    }

    private void ImportCalModule()
    {
        _appController.AppStateMachine.ImportCalModule();
    }

    private void CloseCalFile()
    {
        // Closes the calibration file with no extra closing options.
        _appController.AppStateMachine.CloseCalFile(ClosingOptions.None);
    }

    private void CloseDevice()
    {
        _appController.AppStateMachine.CloseDevice();
    }

    private void SaveCalFile()
    {
        // The flag separates Save (false) from Save As (true), matching CommandSaveCal and
        // CommandSaveCalAs.
        _appController.AppStateMachine.SaveCalFile(false, ClosingOptions.None);
    }

    private void SaveCalFileAs()
    {
        _appController.AppStateMachine.SaveCalFile(true, ClosingOptions.None);
    }

    private void ExitApp()
    {
        // Exit goes through the controller so its own shutdown handling runs.
        _appController.CloseApplication();
    }

    private void Undo()
    {
        // Undo and redo go through the current device's firmware undo manager; without a device,
        // or with firmware that isn't the tested interface, nothing happens.
        if (_appController.CurrentDevice?.Firmware is IValvarioFirmware device)
        {
            device.UndoManager?.Undo();
        }
    }

    private void Redo()
    {
        if (_appController.CurrentDevice?.Firmware is IValvarioFirmware device)
        {
            device.UndoManager?.Redo();
        }
    }

    private void OnUndoStateChanged(object sender, EventArgs e)
    {
        // The undo manager's static state event is the only trigger that refreshes the undo and
        // redo menu flags.
        RaisePropertyChanged("CanUndo");
        RaisePropertyChanged("CanRedo");
    }
    
    private void ShowOptions()
    {
        // Every options command opens the same options dialog and differs only in the tab selected
        // first.
        _dialog.ShowOptions(OptionsTabs.General);
    }

    private void ShowOptionsLanguage()
    {
        _dialog.ShowOptions(OptionsTabs.Language);
    }

    private void ShowOptionsPaths()
    {
        _dialog.ShowOptions(OptionsTabs.Paths);
    }

    private void ShowOptionsComms()
    {
        _dialog.ShowOptions(OptionsTabs.Comms);
    }

    private void ShowOptionsUnits()
    {
        _dialog.ShowOptions(OptionsTabs.Units);
    }

    private void ConfirmOptions()
    {
    }
    
    private void OpenLogFile()
    {
        // Log-file open, close and save-as go through the state machine, while CSV import and
        // export go straight to the logger.
        _appController.AppStateMachine.OpenLogFile();
    }

    private void CloseLogFile()
    {
        _appController.AppStateMachine.CloseLogFile();
    }

    private void ImportLogFromCsv()
    {
        _logging.ImportLogFromCsv();
    }

    private void SaveLogFileAs()
    {
        _appController.AppStateMachine.SaveLogFileAs();
    }
    
    private void ExportLogFileAsCsv()
    {
        _logging.ExportLogFileAsCsv(null);
    }

    private void LoggingStart()
    {
        // Developer mode skips the CanRecordLogFile checks, so recording can start offline or from
        // a secondary instance.
        if (CanRecordLogFile || AppConfig.DeveloperMode)
        {
            _logging.Start();
        }
    }

    private void LoggingStop()
    {
        // Stop is passed to the logger without a check; the logger's stopped event then refreshes
        // the logging flags.
        _logging.Stop();
    }

    private void LoggingToggle()
    {
        // Specifically want to toggle only between the Recording and Session states, and not stop.
        if (LogIsRecording) LoggingStop();
        else LoggingStart();
    }

    private void DeviceInfo()
    {
        // With no current device the command does nothing, so no dialog opens with a null device.
        if (_appController.CurrentDevice == null)
        {
            return;
        }

        _dialog.ShowDeviceInfo(_appController.CurrentDevice);
    }

    private void DeviceConnectToggle()
    {
        // The online state alone picks the direction, so the toggle always does the opposite of
        // what the status bar shows.
        if (DeviceIsOnline)
        {
            DeviceDisconnect();
        }
        else
        {
            DeviceConnect();
        }
    }

    private void DeviceConnect()
    {
        // Opens the device the status bar shows as discovered.
        (_appController.CommsManager.LastDiscoveredDevice as IValvarioDevice)?.Open();
    }

    private void DeviceDisconnect()
    {
        // Disconnecting closes the device through the state machine, the same path as
        // CommandCloseDevice.
        _appController.AppStateMachine.CloseDevice();
    }
    
    private void ToggleRuntimesWindow()
    {
        // The runtimes dialog is toggled, so the same command both opens and closes it.
        _dialog.ToggleRuntimesDialog();
    }

    private void DeviceStore()
    {
        // Storing the calibration into the device goes through the state machine, which decides
        // whether it is allowed.
        _appController.AppStateMachine.StoreCalToDevice();
    }

    private void DeviceFirmware()
    {
        // With no current device the firmware updater is not opened.
        if (_appController.CurrentDevice == null)
        {
            return;
        }

        _dialog.ShowFirmwareUpdater(_appController.CurrentDevice);
    }

    private void ShowDeviceLoggingSetup()
    {
        // The null-conditional chain makes these calls no-ops when no device is open.
        _appController?.CurrentDevice?.ShowDataLoggingSetup();
    }

    private void ClearDeviceErrorCodes()
    {
        _appController?.CurrentDevice?.ClearErrorCodes();
    }

    private void ShowDtcView()
    {
        _dialog.ShowDtcView();
    }

    private void ClearClutchTouchPointLearning()
    {
        // A device that is not an Mtc gives null and the call is skipped; the long-term data ID is
        // passed as its integer value.
        var mtc = _appController.CurrentDevice as Mtc;
        mtc?.ClearLongTermData((int)MtcLongTermDataIds.ClutchTouchPoints);
    }

    private void ClearClutchMuScalerLearning()
    {
        // Same pattern as the touch-point clear, with the mu-scaler ID.
        var mtc = _appController.CurrentDevice as Mtc;
        mtc?.ClearLongTermData((int)MtcLongTermDataIds.ClutchMuScalers);
    }

    private void SetDevicePassword()
    {
        // Both password handlers re-check CanChangePassword because their commands have no
        // can-execute predicate.
        if (CanChangePassword)
        {
            _appController.CurrentDevice?.SetPassword();
        }
    }
    
    private void RemoveDevicePassword()
    {
        if (CanChangePassword)
        {
            _appController.CurrentDevice?.ClearPassword();
        }
    }

    private void ShowBuildManager()
    {
        // Re-checks the online and Mtc rule, so the dialog always receives an online Mtc.
        if (CanShowBuildManager)
        {
            _dialog.ShowBuildManager(_appController.CurrentDevice);
        }
    }
    
    private void ShowCanConfig()
    {
        // The CAN configuration, TPMS configuration and analyzer handlers each open one dialog
        // through the dialog helper.
        _dialog.ShowCanConfig();
    }

    private void ShowCanTpmsConfig()
    {
        _dialog.ShowCanTpmsConfig();
    }

    private void ShowCanAnalyzerDialog()
    {
        _dialog.ShowCANSnifferDialog();
    }
    
    private void ToggleCanConnect()
    {
        // With no interface the status compares unequal to Connected and the else branch's
        // null-conditional Connect does nothing.
        if (_appController.CanInterface?.Status == CanInterfaceStatus.Connected)
        {
            _appController.CanInterface.Disconnect();
        }
        else
        {
            _appController.CanInterface?.Connect();
        }
        // Raised right away rather than waiting for the interface's status event, so the menu
        // label flips as soon as the command runs.
        RaisePropertyChanged("MenuCanConnectText");
    }
    
    private void OpenCanStudio()
    {
        // The studio and scripting handlers check the state machine's flag first and return
        // quietly when the action isn't allowed.
        if (!_appController.AppStateMachine.CanOpenCanStudio)
        {
            return;
        }
        _appController.AppStateMachine?.OpenCanStudio();
    }

    private void CloseCanStudio()
    {
        if (!_appController.AppStateMachine.CanCloseCanStudio)
        {
            return;
        }
        _appController.AppStateMachine?.CloseCanStudio();
    }

    private void OpenScripting()
    {
        if (!_appController.AppStateMachine.CanOpenScripting)
        {
            return;
        }
        _appController.AppStateMachine?.OpenScripting();
    }

    private void CloseScripting()
    {
        if (!_appController.AppStateMachine.CanCloseScripting)
        {
            return;
        }
        _appController.AppStateMachine?.CloseScripting();
    }

    private void ShowScriptingDocs()
    {
        // Opens the scripting documentation page in the browser through Factory.
        Factory.Logger.Log(StringsGeneral.OpeningDocumentation);
        var url = "https://help.vendor.example/mecscript";
        Factory.RunWebBrowser(url);
    }

    private void ShowDocumentation()
    {
        Factory.Logger.Log(StringsGeneral.OpeningDocumentation);
        var url = "https://help.vendor.example/";
        // Without a current device, or when its help root is empty, the fixed default page is
        // used.
        var device = _appController.CurrentDevice;
        if (device != null && device.HelpUrlRoot.HasData())
        {
            url = device.HelpUrlRoot;
            // Check for trailing slash
            if (!url.EndsWith("/"))
            {
                url += "/";
            }
            url += _appController.RequestHelpUrl();
        }
        Factory.RunWebBrowser(url);
    }

    private void ShowTechSupport()
    {
        // Logs the action, then opens the fixed support page in the browser.
        Factory.Logger.Log(StringsGeneral.OpeningTechSupport);
        const string url = "https://vendor.example/pages/support";
        Factory.RunWebBrowser(url);
    }

    private void ShowAppLogDirectory()
    {
        Factory.Logger.Log(StringsGeneral.OpeningAppLogDirectory);
        // The log folder path is normalised through Factory.Files and then passed to explorer.exe
        // as its argument.
        var path = AppFilePaths.AppLoggerFolderPath;
        path = Factory.Files.NormalisePath(path);
        Factory.RunProcess("explorer.exe", path);
    }

    private void ShowAboutWindow()
    {
        _dialog.ShowAboutDialog();
    }

    private void ShowClutchTool()
    {
        _dialog.ShowClutchTool(_appController.CurrentDevice as Mtc);
    }
    
    private void ShowRuntimesList()
    {
        // Each developer list command opens the same object-list dialog with its own title and
        // object type.
        _dialog.ShowObjectList("Runtimes", ObjectTypes.Runtimes);
    }

    private void ShowVariablesList()
    {
        _dialog.ShowObjectList("Variables", ObjectTypes.Variables);
    }

    private void ShowStatusListsList()
    {
        _dialog.ShowObjectList("Status Lists", ObjectTypes.StatusLists);
    }
    
    private void OpenLoggingLayout()
    {
        // Layout open and save-as are handled by the file service; reload asks the logger to read
        // its layout again.
        Factory.Files.OpenLoggingLayout();
    }

    private void SaveLoggingLayoutAs()
    {
        Factory.Files.SaveLoggingLayoutAs();
    }

    private void ReloadLoggingLayout()
    {
        Factory.DataLogger.LoadLoggingLayout();
    }

    private void TestEthernet()
    {
    }

    private void GenerateScriptKey()
    {
        // Asks for a serial number, then builds a key from the script key type, that serial and
        // the options unlock level. The key is copied to the clipboard and shown in a
        // notification.
        uint serial = (uint)_dialog.DirectEntryNumeric("Script Key Gen",
            "",
            0, 0 , 0xFFFF);
        
        uint level = (uint)ValvarioPassword.ValvarioUnlockLevel.Options;
        var scriptKey = KeyGen.GenerateKey((uint)KeyGenTypes.MecScript, serial, level);
        Clipboard.SetText($"{scriptKey}");
        _dialog.Notify("Script Key Gen", $"Script Key for Serial {serial}:\n {scriptKey}\n Copied to clipboard.", "", "#FF000000", "OK", 0);
    }
    
    private void GenerateVehicleIntegrationKey()
    {
        // Asks for a serial number and then a preset ID, and builds a vehicle-integration key from
        // both before copying and showing it like the script key.
        uint serial = (uint)_dialog.DirectEntryNumeric("Enter Serial Number",
            "",0, 0, 0xFFFF);

        uint presetID = (uint)_dialog.DirectEntryNumeric("Enter Preset ID",
            "",0, 0, 0xFFFF);

        var key = KeyGen.GenerateKey((uint)KeyGenTypes.VehicleIntegration, serial, presetID);
        Clipboard.SetText($"{key}");
        _dialog.Notify("Script Key Gen", $"Integration {presetID} Key for Serial {serial}:\n {key}\n Copied to clipboard.",
            "",
            "#FF000000",
            okText: "OK");
    }


    private void StartSelfTest()
    {
        // Re-checks the online and self-test support rule before asking the device to start.
        if (CanSelfTest)
        {
            _appController.CurrentDevice?.StartSelfTest();
        }
    }    

    /// <summary>
    /// OnNavigatedTo is called when the view is navigated to
    /// </summary>
    /// <param name="navigationContext"></param>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Navigation callbacks only write verbose log entries.
        Factory.Logger.Log("Navigated To: Shell View.", LogLevel.Verbose);
    }

    /// <summary>
    /// IsNavigationTarget is called to determine if the view is a navigation target
    /// </summary>
    /// <param name="navigationContext"></param>
    /// <result>True</result>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        // Returning true lets Prism reuse this instance whenever the shell view is navigated to.
        return true;
    }

    /// <summary>
    /// Called when the view is navigated from
    /// </summary>
    /// <param name="navigationContext"></param>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        Factory.Logger.Log("Navigated From: Shell View.", LogLevel.Verbose);
        
    }

    /// <summary>
    /// Navigates the main region to MainWindowView with the chosen views and tab index; the
    /// defaults show tuning and logging without CAN and leave the tab at -1.
    /// </summary>
    private void ShowMainWindow(bool showTuning = true, bool showLogging = true, bool showCAN = false,
        int activateTabIndex = -1)
    {
        // Scripting visibility comes from configuration, not from a parameter, so every state
        // shows it when developer mode or scripting is enabled.
        bool showScripting = AppConfig.DeveloperMode || AppConfig.ScriptingEnabled;

        // The navigation runs inside Factory.RunDispatcherAction, so state-change handlers can
        // call this method without navigating directly.
        Factory.RunDispatcherAction(() =>
        {
            var param = new NavigationParameters();
            param.Add("ShowTuning", showTuning);
            param.Add("ShowScripting", showScripting);
            param.Add("ShowLogging", showLogging);
            param.Add("ShowCANStudio", showCAN);
            param.Add("ActiveTabIndex", activateTabIndex);
            // The parameter keys are passed to MainWindowView, and MainWindowLoaded is the
            // callback for the navigation result.
            _regionManager.RequestNavigate("RegionMain", "MainWindowView", MainWindowLoaded, param);
        });
    }

    private void MainWindowLoaded(NavigationResult result)
    {
        
    }

    private void CloseMainWindow()
    {
        // Return to Welcome View
        Factory.RunDispatcherAction(() =>
        {
            // Returns the main region to WelcomeView through the same dispatcher path as
            // ShowMainWindow.
            _regionManager.RequestNavigate("RegionMain", "WelcomeView");
        });
    }
    
    /// <summary>
    /// Unsubscribe to Can Device Events
    /// </summary>
    public void UnsubscribeCanInterface(ICanInterface oldInterface)
    {
        // Detaches the shared handler from all six events of the stored interface, then clears the
        // field so the CAN getters report no interface until a new one is subscribed.
        if (_canInterface != null)
        {
            _canInterface.InterfaceFound -= OnTorriTiaStatusChanged;
            _canInterface.InterfaceLost -= OnTorriTiaStatusChanged;
            _canInterface.InterfaceConnected -= OnTorriTiaStatusChanged;
            _canInterface.InterfaceDisconnected -= OnTorriTiaStatusChanged;
            _canInterface.StatusChanged -= OnTorriTiaStatusChanged;
            _canInterface.ConfigChanged -= OnTorriTiaStatusChanged;
        }

        _canInterface = null;
    }

    /// <summary>
    /// Subscribe to Can Device Events
    /// </summary>
    public void SubscribeCanInterface(ICanInterface newInterface)
    {
        // A secondary instance never stores or hooks an interface, so its CAN getters keep their
        // null-interface values.
        if (_appController.IsSecondaryInstance)
        {
            return;
        }

        _canInterface = newInterface;
        if (_canInterface != null)
        {
            // All six interface events go to one handler, which refreshes every CAN-related
            // binding.
            _canInterface.InterfaceFound += OnTorriTiaStatusChanged;
            _canInterface.InterfaceLost += OnTorriTiaStatusChanged;
            _canInterface.InterfaceConnected += OnTorriTiaStatusChanged;
            _canInterface.InterfaceDisconnected += OnTorriTiaStatusChanged;
            _canInterface.StatusChanged += OnTorriTiaStatusChanged;
            _canInterface.ConfigChanged += OnTorriTiaStatusChanged;
        }
    }
    
    /// <summary>
    /// OnLoaded - called from the shell view loaded event.
    /// </summary>
    public void OnLoaded()
    {
        // Set Initial State
        SetDeviceStatus();

        if (_appController.IsSecondaryInstance)
        {
            // A secondary instance logs the offline-mode message as an error so the user sees why
            // the device and CAN features are off.
            Factory.Logger.Log(StringsGeneral.AppInOfflineMode, LogLevel.Error);
        }

        // Start all devices
        _appController.CommsManager.Start();
        // An empty property name tells WPF that every property may have changed, so all bindings
        // re-read their getters.
        RaisePropertyChanged(string.Empty);        
        
        // Show Welcome message if this is the first
        // time the user has launched the app after an update.
        if (_appController.IsFirstRunOfNewVersion)
        {
            // This is called with a slight delay to allow
            // the shell window to finish rendering.
            Factory.RunDispatcherAction(() =>
            {
                // First-run work is queued through the dispatcher so the shell window can finish
                // rendering before the defaults are copied.
                OnFirstRunOfNewVersion();
            });
        }
    }

    private void OnAppStateChanged(object sender, AppStateEventArgs e)
    {
        // Handle navigation on AppStateMachine state changes.
        RaisePropertyChanged(string.Empty);        
        // Each state picks its main-region content; a state not listed here leaves the current
        // view as it is.
        switch (e.NewState)
        {
            case ApplicationStates.AllClosed:
                CloseMainWindow();
                break;
            
            case ApplicationStates.DeviceOpen:
            case ApplicationStates.CalFileOpen:
                // Device and calibration states use the defaults: tuning and logging shown, CAN
                // studio hidden, no tab chosen.
                ShowMainWindow();
                break;

            case ApplicationStates.LogFileOpen:
                // Arguments are showTuning, showLogging, showCAN and the tab index. The log-file
                // state opens on tab 3 with only the logging view shown, and scripting is added
                // only in developer mode or when scripting is enabled.
                ShowMainWindow(false, true, false, 3);
                break;
            
            case ApplicationStates.CanStudioOpen:
                // CAN studio shows the logging and CAN views and selects tab 2, with tuning
                // hidden.
                ShowMainWindow(false, true, true, 2);
                break;

            case ApplicationStates.ScriptingOpen:
                // Scripting hides the tuning, logging and CAN views and selects tab 1. The
                // scripting tab itself is shown only when developer mode or scripting is on.
                ShowMainWindow(false, false, false, 1);
                break;
        }
        
        // Device status is refreshed after navigation, since the CalFileOpen state changes the
        // status text.
        SetDeviceStatus();
    }

    private void Device_DeviceOpened(object sender, DeviceEventArgs e)
    {
        SetDeviceStatus();
        UpdateDtcStatus();
        // Looks up the "DtcCount" runtime on the opened device's firmware; when one is found, its
        // value changes keep the DTC indicator current.
        _rtDtcCount = _appController.CurrentDevice?.ValvarioFirmware?.Runtimes?.FindRuntime("DtcCount");
        if (_rtDtcCount != null)
        {
            _rtDtcCount.ValueChanged += OnDtcCountChanged;
        }
    }
    
    private void OnDtcCountChanged(object sender, ValueChangedEventArgs e)
    {
        // Each change of the DTC count runtime refreshes the DTC indicator text and colour.
        UpdateDtcStatus();
    }

    private void Device_DeviceClosed(object sender, DeviceEventArgs e)
    {
        SetDeviceStatus();
        // Dropping the runtime before the update makes the indicator show "No DTCs".
        _rtDtcCount = null;
        UpdateDtcStatus();
    }
    
    private void Device_DeviceOpening(object sender, DeviceEventArgs e)
    {
        // If we are opening up a new device
        if (!e.Cancel && _appController.CurrentDevice == null && e.Device != null)
        {
            // LoadingView fills the main region only when a new device opens with nothing current
            // and the open isn't cancelled; the later DeviceOpen state change replaces it with
            // MainWindowView.
            _regionManager.RequestNavigate("RegionMain", "LoadingView");
        }
    }

    private void UpdateDtcStatus()
    {
        if (_rtDtcCount != null)
        {
            // The display value is cast to int, so a value of 3.7 shows "DTCs: 3" with the alert
            // colour, while 0 or below shows "No DTCs".
            var num = (int)_rtDtcCount.DisplayValue;
            DtcStatusMessage = num > 0 ? $"DTCs: {num}" : "No DTCs";
            DtcStatusBackground = num > 0 ? "#FFFF0000" : "#00FFFFFF";
        }
        else
        {
            DtcStatusMessage = "No DTCs";
            DtcStatusBackground = "#00FFFFFF";
        }
        
        // Both properties are plain auto-properties with private setters, so the change notices
        // have to be raised by hand here.
        RaisePropertyChanged(nameof(DtcStatusMessage));
        RaisePropertyChanged(nameof(DtcStatusBackground));
    }

    #region File Handler events
    
    private void FileHandler_FileOpeningEvent(object sender, FileEventArgs e)
    {
    }

    private void FileHandler_FileOpenedEvent(object sender, FileEventArgs e)
    {
        // Only calibration files affect the device status; other file classes are ignored on open.
        switch (e.FileType.FileClass)
        {
            case FileClasses.CalFile:
                SetDeviceStatus();
                break;
        }
    }
    
    private void FileHandler_FileSavedEvent(object sender, FileEventArgs e)
    {
        switch (e.FileType.FileClass)
        {
            
            case FileClasses.CalFile:
                // The title is re-read from AppConfig, and the status bar shows "{Label}
                // {EventFileSaved}: {FileName}" for the saved calibration.
                RaisePropertyChanged("AppTitle");
                MessageText = $"{e.FileType.Label} {StringsGeneral.EventFileSaved}: {e.FileType.FileName}";
                break;
        }
    }

    private void FileHandler_FileClosedEvent(object sender, FileEventArgs e)
    {
        // Any file close, whatever its class, refreshes the device status and clears the DTC
        // indicator.
        SetDeviceStatus();

        _rtDtcCount = null;
        UpdateDtcStatus();
    }

    #endregion

    #region Logging Events

    private void Logging_LoggingStopped(object sender, LoggingEventArgs e)
    {
        // Start and stop raise the same set of notices, since both change the logger status that
        // these getters read.
        RaisePropertyChanged(nameof(LogIsRecording));
        RaisePropertyChanged(nameof(CanRecordLogFile));
        RaisePropertyChanged(nameof(CanSaveLogFile));
        RaisePropertyChanged(nameof(PcLoggingMessage));
        RaisePropertyChanged(nameof(CanOpenLogFile));
        RaisePropertyChanged(nameof(CanCloseLogFile));
    }

    private void Logging_LoggingStarted(object sender, LoggingEventArgs e)
    {
        RaisePropertyChanged(nameof(LogIsRecording));
        RaisePropertyChanged(nameof(CanRecordLogFile));
        RaisePropertyChanged(nameof(CanSaveLogFile));
        RaisePropertyChanged(nameof(PcLoggingMessage));
        RaisePropertyChanged(nameof(CanOpenLogFile));
        RaisePropertyChanged(nameof(CanCloseLogFile));
    }

    private void Logging_LogFileOpened(object sender, LogFileEventArgs e)
    {
        // Opening a log file also affects the layout and log-file-open flags, so those are added
        // to the set.
        RaisePropertyChanged(nameof(LogIsRecording));
        RaisePropertyChanged(nameof(CanRecordLogFile));
        RaisePropertyChanged(nameof(CanSaveLogFile));
        RaisePropertyChanged(nameof(PcLoggingMessage));
        RaisePropertyChanged(nameof(CanChangeLogLayout));
        RaisePropertyChanged(nameof(LogFileIsOpen));
        RaisePropertyChanged(nameof(CanOpenLogFile));
        RaisePropertyChanged(nameof(CanCloseLogFile));
    }
    
    private void Logging_LogFileClosed(object sender, LogFileEventArgs e)
    {
        RaisePropertyChanged(nameof(LogFileIsOpen));
        RaisePropertyChanged(nameof(CanOpenLogFile));
        RaisePropertyChanged(nameof(CanCloseLogFile));

        // When no calibration, online device or log file remains, the application is set back to
        // AllClosed; OnAppStateChanged handles that state by returning to WelcomeView.
        if (!CalFileIsOpen && !DeviceIsOnline && !LogFileIsOpen)
        {
            _appController.AppStateMachine.SetState(ApplicationStates.AllClosed);
        }
    }

    #endregion
    
    #region Device Events

    private void DeviceComms_SearchingForDevice(object sender, DeviceCommsEventArgs e)
    {
        // Comms and discovery-list events all refresh the status-bar device text.
        SetDeviceStatus();
    }

    private void DeviceComms_DeviceDisconnected(object sender, DeviceCommsEventArgs e)
    {
        SetDeviceStatus();
    }

    private void DeviceComms_DeviceConnected(object sender, DeviceCommsEventArgs e)
    {
        SetDeviceStatus();
    }

    private void OnAvailableDevicesListChanged(object sender, EventArgs e)
    {
        SetDeviceStatus();
    }

    #endregion

    #region Can Device Events

    private void OnCanInterfaceChanging(object sender, CanInterfaceEventArgs e)
    {
        // Runs before the controller replaces its interface, so the old interface's events are
        // detached first.
        UnsubscribeCanInterface(e.CanInterface);
    }

    private void OnCanInterfaceChanged(object sender, CanInterfaceEventArgs e)
    {
        // Hooks the new interface, then refreshes the CAN status bindings and the menu label; the
        // tooltip refreshes on the interface's next event.
        SubscribeCanInterface(e.CanInterface);
        RaisePropertyChanged("CanStatusText");
        RaisePropertyChanged("CanStatusBackground");
        RaisePropertyChanged("CanStatusForeground");
        RaisePropertyChanged("CanIsAvailable");
        RaisePropertyChanged("CanIsConnected");
        RaisePropertyChanged("MenuCanConnectText");
    }
    
    private void OnTorriTiaStatusChanged(object sender, CanInterfaceEventArgs e)
    {
        // Every interface event refreshes all CAN bindings, the tooltip included, whatever the
        // event was.
        RaisePropertyChanged("CanIsAvailable");
        RaisePropertyChanged("CanIsConnected");
        RaisePropertyChanged("CanStatusText");
        RaisePropertyChanged("CanStatusBackground");
        RaisePropertyChanged("CanStatusForeground");
        RaisePropertyChanged("MenuCanConnectText");
        RaisePropertyChanged("CanStatusTooltipText");
        // With AutoConnect on, reaching DeviceFound queues a connect on the controller's current
        // interface through the dispatcher.
        if (e.CanInterface?.Status == CanInterfaceStatus.DeviceFound && CanConfig.AutoConnect)
        {
            Factory.RunDispatcherAction(() =>
            {
                _appController.CanInterface?.Connect();
            });
        }
    }
    #endregion
    
    #region Device Events

    private void Device_DeviceDiscovered(object sender, DeviceEventArgs e)
    {
        // Discovery and loss both rebuild the device text from the comms manager's last discovered
        // device.
        SetDeviceStatus();
    }

    private void Device_DeviceLost(object sender, DeviceEventArgs e)
    {
        // The device's own reconnection handles an open device's loss, so only the status changes.
        SetDeviceStatus();
    }

    private void ValvarioDeviceBase_OnDevicePasswordChanged(object sender, DeviceEventArgs e)
    {
        // A password change affects all three password flags, which depend on the device's stored
        // password.
        RaisePropertyChanged(nameof(CanSetPassword));
        RaisePropertyChanged(nameof(CanRemovePassword));
        RaisePropertyChanged(nameof(CanChangePassword));
    }

    #endregion

    #region Bootloader Events

    private void Bootloader_DiscoveredBootloaderEntered(object sender, BootloaderEventArgs e)
    {
    }

    #endregion

    // Manages the Event Log 
    private void EventLogViewModel_NewEventLogEntryPosted(object sender, EventLogEventArgs e)
    {
        // The newest event-log message replaces the status-bar message text.
        MessageText = e.Message;
    }

    /// <summary>
    /// Builds the device status text and colour, with later rules overriding earlier ones. The
    /// default is "not found"; a last-discovered device replaces it. A secondary instance or an
    /// open calibration file wins outright; otherwise the current device's connection status
    /// decides.
    /// </summary>
    private void SetDeviceStatus()
    {
        // The available-device count decides whether the Disconnected and Lost cases may override
        // the discovered text.
        int availableCount = _appController.CommsManager.AvailableDevices.Count;
        var deviceText = StringsGeneral.DeviceNotFound;
        var deviceBackground = "#FF101010";
        var tempDevice = _appController.CommsManager.LastDiscoveredDevice;
        if (tempDevice != null)
        {
            deviceText = StringsGeneral.DeviceDiscovered + ": " + tempDevice.Name;
            deviceBackground = "#FF0080FF";
        }
        
        var device = _appController.CurrentDevice;

        // Set device string.
        if (_appController.IsSecondaryInstance)
        {
            deviceText = StringsGeneral.OfflineMode;
            deviceBackground = "#FF7B00FC";
        }
        else if (_appController.CurrentAppState == ApplicationStates.CalFileOpen)
        {
            // Editing offline names the current device; with no device the name part is empty.
            deviceText = StringsGeneral.EditingOffline + ": " + device?.Name;
            deviceBackground = "#FF000000";
        }
        else if (device != null)
        {
            // Change Text and Background based on device status
            switch (device.Comms.ConnectionStatus)
            {
                // Disconnected and Lost overwrite the text only when no devices are available.
                // Example: the device is Disconnected, two are available, and "B" was last
                // discovered, so the text stays "{DeviceDiscovered}: B".
                case ConnectionStatuses.Disconnected:
                    if (availableCount >= 1) break;
                    deviceText = StringsGeneral.DeviceDisconnected + ": " + device.Name;
                    deviceBackground = "#FF101010";
                    break;
                
                case ConnectionStatuses.Searching:
                    deviceText = StringsGeneral.Searching + ": " + device.Name;
                    deviceBackground = "#FF0080FF";
                    break;
                
                // Handshaking and downloading are shown the same way as a full connection.
                case ConnectionStatuses.HandShaking:
                case ConnectionStatuses.Downloading:
                case ConnectionStatuses.Connected:
                    deviceText = StringsGeneral.DeviceConnected + ": " + device.Name;
                    deviceBackground = "#FF55B500";
                    break;
                
                case ConnectionStatuses.Lost:
                    if (availableCount >= 1) break;
                    deviceText = StringsGeneral.DeviceLost + ": " + device.Name;
                    deviceBackground = "#FF101010";
                    break;
                
                case ConnectionStatuses.Found:
                    deviceText = StringsGeneral.DeviceDiscovered + ": " + device.Name;
                    deviceBackground = "#FF0080FF";
                    break;
            }
        }
        // Any connection status not handled above keeps the text chosen earlier.
        DeviceStatusText = deviceText;
        DeviceStatusBackground = deviceBackground;
    }

    private void OnFirstRunOfNewVersion()
    {
        // Logs the application title and version, then copies the default logging and gauge
        // layouts for the new version.
        Factory.Logger.Log($"First run of {AppConfig.AppTitle} version: {Factory.AppVersion}", LogLevel.Informative);

        Factory.Files.CopyDefaultLoggingLayouts();

        Factory.Files.CopyDefaultGaugeLayouts();
    }
}
