/*
 * Runs the firmware update screen for one device. Navigation hands in the device, which fills the
 * list of firmware files and flags the newest one. The user then picks a file and starts the
 * upload. While it runs, the view model listens to the device's bootloader events and turns each
 * status change into a line of log text plus a progress value. When an upload fails or completes,
 * file choice is locked and closing is allowed again; completion also raises RequestClose. Side
 * commands show a numeric entry dialog and pass a serial number or calibration value straight to
 * the device.
 */
using CyreZa.Core.Languages;
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.ObjectModel;

namespace CyreZa.Core
{
    public class FirmwareUpdateViewModel : BindableBase, INavigationAware
    {
        ApplicationController _appController;
        IRegionManager _regionManager;
        // --------------------------------------------
        // Private Properties
        private ObservableCollection<IFirmwareFile> _files;
        /// <summary>
        /// Set only through SetDevice and null until navigation supplies a device; most commands
        /// return early while it is null.
        /// </summary>
        private IValvarioDevice? _device = null;
        private IFirmwareFile? _selectedFile;
        private bool _filesAreAvailable;
        private bool _canClose;
        private bool _canChooseFiles;
        private double _uploadProgress;
        private VersionInfo _latestVersion;
        private string? _deviceNameText;
        private string? _deviceVersionText;
        private string? _updateNotes;
        private string? _deviceNotes;

        private string? _buttonCloseText;
        private string? _buttonUploadText;
        private string _uploadText;
        private string _progressText;
        private bool _uploading;
        /// <summary>
        /// Set when an upload fails or completes and never cleared in this class, so
        /// CanUpdateFirmware stays false for the rest of this instance's life, even after
        /// SetDevice.
        /// </summary>
        private bool _finished;
        public event EventHandler? RequestClose;
        // --------------------------------------------
        // Public Properties
        public bool IsDeveloperMode => AppConfig.DeveloperMode;
        public ObservableCollection<IFirmwareFile> AvailableFiles => _files;
        public IFirmwareFile? SelectedFile
        {
            get => _selectedFile;
            set
            {
                // SetProperty returns true only when the value actually changed, so the two
                // dependent computed properties are re-announced only then.
                var first = SetProperty(ref _selectedFile, value);
                if (first == true)
                {
                    RaisePropertyChanged("CanUpdateFirmware");
                    RaisePropertyChanged("HasReleaseNotes");
                }
            }
        }
        public bool FilesAreAvailabe
        {
            set => SetProperty(ref _filesAreAvailable, value);
            get => _filesAreAvailable;
        }

        public bool CanUpdateFirmware
        {
            // True only when a file is chosen, no upload is running and none has finished. Because
            // this is computed, bindings see a new value only through the SelectedFile setter or
            // the empty-name RaisePropertyChanged calls.
            get => !(SelectedFile == null || Uploading || _finished);
        }
        public bool CanClose
        {
            set => SetProperty(ref _canClose, value);
            get => _canClose;
        }
        public DelegateCommand CommandClose { get; }

        public DelegateCommand CommandGetSerial { get; }
        public DelegateCommand CommandProgramSerial { get; }
        public DelegateCommand CommandReleaseNotes { get; }
        public DelegateCommand CommandUpdateFirmware { get; }
        public DelegateCommand CommandCalibrateSupply { get; }

        public DelegateCommand CommandCalibrateADC { get; }

        public DelegateCommand CommandCalibrate5V0 { get; }

        public DelegateCommand CommandResetToDefault { get; }

        public string? DeviceNameText
        {
            set => SetProperty(ref _deviceNameText, value);
            get => _deviceNameText;
        }
        public string? DeviceVersionText
        {
            set => SetProperty(ref _deviceVersionText, value);
            get => _deviceVersionText;
        }

        public string LatestVersionText => _latestVersion.VersionString;
        public string? UpdateNotes
        {
            set => SetProperty(ref _updateNotes, value);
            get => _updateNotes;
        }
        /// <summary>
        /// Depends only on the selection, so its refresh comes from the SelectedFile setter.
        /// </summary>
        public bool HasReleaseNotes => SelectedFile != null;
        public string? DeviceNotes
        {
            set => SetProperty(ref _deviceNotes, value);
            get => _deviceNotes;
        }
        public string? ButtonCloseText
        {
            set => SetProperty(ref _buttonCloseText, value);
            get => _buttonCloseText;
        }
        public string? ButtonUploadText
        {
            set => SetProperty(ref _buttonUploadText, value);
            get => _buttonUploadText;
        }

        public bool CanChooseFiles
        {
            set => SetProperty(ref _canChooseFiles, value);
            get => _canChooseFiles;
        }
        public bool Uploading
        {
            set => SetProperty(ref _uploading, value);
            get => _uploading;
        }
        public double UploadProgress
        {
            set => SetProperty(ref _uploadProgress, value);
            get => _uploadProgress;
        }
        public string UploadText
        {
            set => SetProperty(ref _uploadText, value);
            get => _uploadText;
        }
        public string ProgressText
        {
            set => SetProperty(ref _progressText, value);
            get => _progressText;
        }
        // --------------------------------------------
        // CONSTRUCTOR

        public FirmwareUpdateViewModel(IRegionManager regionManager)
        {
            _latestVersion = new VersionInfo(0, 0, 0, 0);
            _regionManager = regionManager;
            
            // Fields are assigned directly here, so no change notifications fire for them; only
            // UpdateNotes goes through its setter.
            _buttonCloseText = StringsGeneral.Close;
            _buttonUploadText = StringsGeneral.Upload;
            _canClose = true;
            _canChooseFiles = true;
            _uploadProgress = 0;
            _uploading = false;
            _uploadText = "";
            UpdateNotes = StringsGeneral.FirmwareUpdateNotes;
            CommandClose = new DelegateCommand(Close);
            CommandGetSerial = new DelegateCommand(GetSerial);
            CommandProgramSerial = new DelegateCommand(ProgramSerial);
            CommandReleaseNotes = new DelegateCommand(ShowReleaseNotes);
            CommandUpdateFirmware = new DelegateCommand(UpdateFirmware);
            CommandCalibrateADC = new DelegateCommand(CalibrateADC);
            CommandCalibrate5V0 = new DelegateCommand(Calibrate5V0);
            CommandCalibrateSupply = new DelegateCommand(CalibrateSupply);
            CommandResetToDefault = new DelegateCommand(ResetToDefault);
            _files = new ObservableCollection<IFirmwareFile>();
            _appController = ApplicationController.GetInstance();
            // No device is set yet at this point, so this call only empties the list, resets the
            // latest version and enables file choice.
            UpdateFilesList();
        }
        // --------------------------------------------
        // GUI Methods

        private void UpdateFilesList()
        {
            // The clear, the refill, the IsLatest flags and the notifications all happen together
            // inside the dispatcher action.
            Factory.RunDispatcherAction(() => 
            { 
                _files.Clear();
                _latestVersion = new VersionInfo(0, 0, 0, 0);
                IFirmwareFile? latestVersion = null;
                if (_device != null)
                {
                    var files = _device.GetFirmwareFiles();
                    foreach (var file in files)
                    {
                        // Every file's flag is cleared first, so at most one file, the final
                        // candidate, ends up with IsLatest set.
                        file.IsLatest = false;
                        _files.Add(file);
                        // A file replaces the candidate only when its version IsNewerThan the best
                        // so far, so an equal version seen later does not take the flag.
                        if (file.Version.IsNewerThan(_latestVersion))
                        {
                            _latestVersion = file.Version;
                            latestVersion = file;
                        }
                    }
                }
                if (latestVersion != null) latestVersion.IsLatest = true;
                CanChooseFiles = true;
                // AvailableFiles always returns the same collection instance; these notifications
                // make bindings re-read it and the latest version text.
                RaisePropertyChanged(nameof(AvailableFiles));
                RaisePropertyChanged(nameof(LatestVersionText));
                return;
            });            
        }

        /// <summary>
        /// Returning true lets the region reuse this instance, so each navigation delivers its
        /// device through OnNavigatedTo into the same object.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // An IDevice that is not an IValvarioDevice becomes null through the as cast, which
            // leaves the screen with no device.
            var device = navigationContext.Parameters.GetValue<IDevice>("DeviceToUpdate");
            SetDevice(device as IValvarioDevice);
        }

        /// <summary>
        /// Clears the upload log and progress, fills the device labels and the file list,
        /// subscribes to device messages and requests the boot code version. The final empty-name
        /// notification tells bindings that every property may have changed.
        /// </summary>
        public void SetDevice(IValvarioDevice? device)
        {
            _device = device;
            UploadText = "";
            ProgressText = "";
            UploadProgress = 0;
            Uploading = false;
            if (_device != null)
            {
                DeviceNameText = $"{StringsGeneral.Device}: {_device.Name}";
                DeviceVersionText = $"{StringsGeneral.CurrentFirmwareVersion}: {_device.FirmwareString}";
                DeviceNotes = _device.Bootloader?.DeviceNotes;
                UpdateFilesList();
                // Removed again in DetachBootloader, which acts only while the device has a
                // Bootloader.
                _device.NewDeviceMessage += OnNewDeviceMessage;
                // Any NewDeviceMessage that follows is appended to UploadText by the handler
                // subscribed just above.
                _device.RequestBootCodeVersion();
            }
            base.RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// Hooks the three bootloader events for an update. It does nothing when the device has no
        /// bootloader, in which case no status or progress reaches the screen.
        /// </summary>
        private void AttachBootloader()
        {
            if (_device?.Bootloader == null) return;
            _device.Bootloader.BootloaderMessage += OnBootloaderMessage;
            _device.Bootloader.StatusChanged += OnBootloaderStatusChanged;
            _device.Bootloader.ProgressUpdated += OnBootloaderProgressUpdated;
        }
        /// <summary>
        /// Undoes AttachBootloader and also drops the device-message subscription made in
        /// SetDevice. It runs on failure, on completion and from CloseWindow.
        /// </summary>
        private void DetachBootloader()
        {
            if (_device?.Bootloader == null) return;
            _device.Bootloader.BootloaderMessage -= OnBootloaderMessage;
            _device.Bootloader.StatusChanged -= OnBootloaderStatusChanged;
            _device.Bootloader.ProgressUpdated -= OnBootloaderProgressUpdated;
            _device.NewDeviceMessage -= OnNewDeviceMessage;
        }

        private void GetSerial()
        {
            if (_device == null) return;
            _device.RequestSerialNumber();
        }
        private void ProgramSerial()
        {
            if (_device == null) return;
            // A dialog result of 0 ends the command without writing anything; any other value is
            // truncated to uint by the cast.
            uint text = (uint)Factory.Dialogs.DirectEntryNumeric("New Serial Number", "", 0, 1000, uint.MaxValue);
            if (text == 0) return;
            _device.SetSerialNumber(text);
        }
        private void CalibrateADC()
        {
            if (_device == null) return;
            // The entered value is truncated to an int before it is sent as the CalADC value, so
            // 12.7 becomes 12.
            int text = (int)Factory.Dialogs.DirectEntryNumeric("New ADC Offset", "", 0.0, 0.0, 500.0);
            _device.Calibrate(CalibrationTypes.CalADC, text);
        }

        private void Calibrate5V0()
        {
            if (_device == null) return;
            double volts = Factory.Dialogs.DirectEntryNumeric("Current 5V0 Voltage", "", 0, 3.0, 7.0);
            // Values outside 3.0 to 7.0 V, including a result of 0, send nothing. In range, volts
            // become whole millivolts by truncation: 5.0123 V gives 5012 mV.
            if (volts < 3.0) return;
            if (volts > 7.0) return;
            var mV = (int)(volts * 1000);
            _device.Calibrate(CalibrationTypes.Cal5V0Int, mV);
        }

        private void CalibrateSupply()
        {
            if (_device == null) return;
            double volts = Factory.Dialogs.DirectEntryNumeric("Current Supply Voltage", "", 0, 5.0, 25.0);
            // Same pattern with a 5 to 25 V window: 12.5 V becomes 12500 mV, while 4.9 V or a
            // result of 0 sends nothing.
            if (volts < 5.0) return;
            if (volts > 25.0) return;
            var mV = (int)(volts * 1000);
            _device.Calibrate(CalibrationTypes.CalSupply, mV);
        }

        private void ResetToDefault()
        {
            if (_device == null) return;
            _device.ResetToDefault();
        }

        /// <summary>
        /// Builds a help page address from the lower-cased device abbreviation and the selected
        /// version's Major, Minor and Build joined without separators, so version 1.2.3 gives an
        /// anchor ending in -v123. It then logs the address and opens it in the browser.
        /// </summary>
        private void ShowReleaseNotes()
        {
            if (SelectedFile == null) return;
            string type = _device.Abbreviation.ToLower();
            string url = $"https://help.devicevendor.example/{type}/{type}-release-notes/#{type}-v{SelectedFile.Version.Major}{SelectedFile.Version.Minor}{SelectedFile.Version.Build}";
            Factory.Logger.Log($"Opening Release Notes URL: {url}", LogLevel.Warning);
            Factory.RunWebBrowser(url);
        }
        /// <summary>
        /// Asks for confirmation first; declining leaves everything unchanged.
        /// </summary>
        private void UpdateFirmware()
        {
            if (SelectedFile == null) return;
            if (!Factory.Dialogs.AskQuestion(title: "Update Firmware?", string.Format(StringsGeneral.FirmwareUpdateConfirmation, SelectedFile.VersionString), StringsGeneral.Yes, StringsGeneral.No)) return;
            // Subscribing before calling the device matters, because any bootloader event raised
            // before this line would be missed.
            AttachBootloader();
            Uploading = true;
            CanChooseFiles = false;
            // This also re-evaluates CanUpdateFirmware, which now reads false because Uploading is
            // true.
            RaisePropertyChanged(string.Empty);
            AppendUploadText(string.Format(StringsGeneral.FirmwareUpdatingDeviceTo, SelectedFile.VersionString));
            _device.UpdateFirmware(SelectedFile.FilePath);
        }

        // ----- Event Handlers  ---------------------
        void OnNewDeviceMessage(object? sender, DeviceMessageEventArgs e)
        {
            AppendUploadText(e.Message);
        }
        void OnBootloaderMessage(object? sender, BootloaderEventArgs e)
        {
            AppendUploadText(e.Message);
        }
        /// <summary>
        /// Maps each bootloader status either to a log line or to one of the handlers below.
        /// Statuses not listed here fall through to a generic line built from the enum's
        /// description.
        /// </summary>
        void OnBootloaderStatusChanged(object? sender, BootloaderEventArgs e)
        {
            switch (e.Status)
            {
                case Bootloader.BootloaderStatus.Entered:
                    OnBootloaderEntered(e);
                    break;
                case Bootloader.BootloaderStatus.InitialisedOk:
                    AppendUploadText(StringsGeneral.BootloaderInitialised);
                    break;
                case Bootloader.BootloaderStatus.Unlocked:
                    AppendUploadText(StringsGeneral.BootloaderUnlocked);
                    break;
                case Bootloader.BootloaderStatus.UploadStarted:
                    OnUploadStarted(e);
                    break;
                case Bootloader.BootloaderStatus.UploadFailed:
                    OnUploadFailed(e);
                    break;
                case Bootloader.BootloaderStatus.UploadComplete:
                    AppendUploadText(StringsGeneral.FirmwareUploadDone);
                    break;
                case Bootloader.BootloaderStatus.VerifyFailed:
                    OnVerifyFailed(e);
                    break;
                case Bootloader.BootloaderStatus.VerifyPassed:
                    OnVerifyPassed(e);
                    break;
                case Bootloader.BootloaderStatus.RebootRequested:
                    AppendUploadText(StringsGeneral.FirmwareRebooting);
                    break;
                // RunOk completes the update with an empty message, while VerifyPassed completes
                // it with the event's message.
                case Bootloader.BootloaderStatus.RunOk:
                    BootloaderComplete();
                    break;
                default:
                    AppendUploadText("Bootloader: " + e.Status.GetDescription());
                    break;
            }
        }

        /// <summary>
        /// During upload, progress is read from the bootloader object and shown as a byte count
        /// such as "2048 / 65536 Bytes". Verify and erase use the event's own Progress with one
        /// decimal, so 37.26 gives "Verifying 37.3%". Any other status clears the text.
        /// </summary>
        void OnBootloaderProgressUpdated(object? sender, BootloaderEventArgs e)
        {
            if (e.Status == Bootloader.BootloaderStatus.UploadInProgress)
            {
                UploadProgress = e.Bootloader.Progress;
                ProgressText = $"{e.Bootloader.BytesDone} / {e.Bootloader.BytesTotal} Bytes";
            }
            else if (e.Status == Bootloader.BootloaderStatus.VerifyInProgress)
            {
                UploadProgress = e.Progress;
                ProgressText = $"Verifying {e.Progress:0.0}%";
            }
            else if (e.Status == Bootloader.BootloaderStatus.EraseInProgress)
            {
                UploadProgress = e.Progress;
                ProgressText = $"Erasing {e.Progress:0.0}%";
            }
            else
            {
                UploadProgress = e.Progress;
                ProgressText = "";
            }
        }

        // --------------------------------------------
        // Private Parts

        void OnUploadStarted(BootloaderEventArgs? e)
        {
            CanClose = false;
            CanChooseFiles = false;
            Uploading = true;
            AppendUploadText(StringsGeneral.FirmwareUpdateStarted);
            UploadProgress = 0.0;
            AppendUploadText(StringsGeneral.FirmwareUpdatePleaseWait);
            RaisePropertyChanged(string.Empty);
        }
        /// <summary>
        /// Leaves the screen in a final state: handlers detached, closing allowed, selection
        /// cleared and _finished set, so this screen cannot start another upload.
        /// </summary>
        void OnUploadFailed(BootloaderEventArgs? e)
        {
            AppendUploadText(Errors.FirmwareUpdateFailed);

            UploadProgress = 0.0;
            DetachBootloader();
            CanChooseFiles = false;
            CanClose = true;
            Uploading = false;
            SelectedFile = null;
            _finished = true;
            RaisePropertyChanged(string.Empty);
        }
        void OnBootloaderEntered(BootloaderEventArgs? e)
        {
            UploadProgress = 0.0;
        }
        /// <summary>
        /// Logs the pass, then finishes through BootloaderComplete with the event's message
        /// appended.
        /// </summary>
        void OnVerifyPassed(BootloaderEventArgs? e)
        {
            AppendUploadText(StringsGeneral.FirmwareVerificationPass);
            BootloaderComplete(e.Message);
        }
        void OnVerifyFailed(BootloaderEventArgs? e)
        {
            AppendUploadText(StringsGeneral.FirmwareVerificationFailed);
        }
        /// <summary>
        /// Every entry ends with a newline, so a null or empty text still adds a blank line. Each
        /// append goes through the setter and raises a change notification.
        /// </summary>
        private void AppendUploadText(string? text)
        {
            UploadText += text + "\n";
        }
        /// <summary>
        /// Logs that the new firmware runs, then takes the same completion path with the event's
        /// message.
        /// </summary>
        void Bootloader_NewFirmwareRunning(object? sender, BootloaderEventArgs e)
        {
            AppendUploadText(StringsGeneral.FirmwareRunning);
            BootloaderComplete(e.Message);
        }

        // ***************************
        // Update Complete
        void BootloaderComplete(string? message = "")
        {
            AppendUploadText(StringsGeneral.FirmwareUpdateComplete);
            UploadProgress = 100;
            CanChooseFiles = false;
            CanClose = true;
            Uploading = false;
            SelectedFile = null;
            _finished = true;
            AppendUploadText(message);
            RaisePropertyChanged(string.Empty);
            Factory.Dialogs.Notify(
                StringsGeneral.FirmwareUpdater,
                StringsGeneral.FirmwareUpdateComplete, "", "#FF000000", "OK", 0);
            DetachBootloader();
            Close();
        }
        /// <summary>
        /// Raises RequestClose on the dispatcher without consulting CanClose; that check lives only
        /// in CloseWindow.
        /// </summary>
        void Close()
        {
            Factory.RunDispatcherAction(() =>
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            });
        }
        /// <summary>
        /// Returns false and changes nothing while CanClose is false. Otherwise it restores the
        /// bootloader gateway, drops all event subscriptions and navigates the main region back to
        /// WelcomeView.
        /// </summary>
        public bool CloseWindow()
        {
            if (CanClose == false) return false;
            _device?.Bootloader?.RestoreGateway();
            DetachBootloader();
            _regionManager.RequestNavigate("RegionMain", "WelcomeView");
            return true;
        }
    }
}
