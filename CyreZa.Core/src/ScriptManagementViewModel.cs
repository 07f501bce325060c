/*
 * Backs the script management page for the current device. It lists the stored scripts, shows
 * script count and code and stack memory use, toggles and times the on-device script system, and
 * forwards add, remove, upload, erase, start, stop and download commands to the device.
 * RefreshView is the central step: it rebuilds the script list, looks up the config and
 * yield-deadline variables and the VmStatus runtime in Valvario firmware, and hooks that runtime's
 * ValueChanged so running state reaches the UI. On arrival, the base class runs InitView and the
 * page subscribes to the static storage-changed event; on leaving, both event sources are unhooked
 * and the looked-up values are dropped.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Valvario.Common;
using Prism.Commands;
using Prism.Regions;

namespace CyreZa.Core
{
    public class ScriptManagementViewModel : TuningNavBase
    {
        IRegionManager _regionManager;
        ObservableCollection<ScriptInstance> _deviceScripts;
        ScriptInstance _selectedScript;
        /// <summary>
        /// Firmware runtime whose raw value is read as a status number; a value above 1 counts as
        /// running.
        /// </summary>
        IRuntime _scriptSystemStatus;
        IVariable _scriptConfigVariable;
        IVariable _scriptYieldDeadlineVariable;
        /// <summary>
        /// Counters filled by UpdateStats and shown only through the three usage strings.
        /// </summary>
        int _scriptCount;
        int _scriptMemoryTotal;
        int _scriptMemoryUsed;
        int _stackMemoryTotal;
        int _stackMemoryUsed;

        public bool ScriptSystemEnabled
        {
            // Reads bit 0 of the low byte of the config raw value: 0x05 gives true and 0x04 gives
            // false; with no variable the result is false.
            get => ((byte)(_scriptConfigVariable?.RawValue ?? 0) & 1) > 0;
            set
            {
                // Only bit 0 is rewritten so the other config bits keep their values; with no
                // variable loaded the raw value falls back to 0 and the write is skipped.
                uint c = ByteConverter.BitWrite((uint)(_scriptConfigVariable?.RawValue ?? 0), 0, (byte)(value ? 1 : 0));
                // Example: a raw value of 0x05 set to false becomes 0x04.
                _scriptConfigVariable?.UpdateRawValue(c);
                RaisePropertyChanged(nameof(this.ScriptSystemEnabled));
            }
        }

        public bool DeviceIsOnline => _appController.DeviceIsOnline;

        public ObservableCollection<ScriptInstance> DeviceScripts
        {
            get => _deviceScripts;
            set => SetProperty(ref _deviceScripts, value);
        }

        public ScriptInstance SelectedScript
        {
            get => _selectedScript;
            set => SetProperty(ref _selectedScript, value);
        }

        /// <summary>
        /// DeviceScripts must not be null here; it starts as an empty collection and RefreshView
        /// only ever replaces it with another collection.
        /// </summary>
        public string ScriptsUsed => $"{Languages.StringsGeneral.ScriptsUsed}: {DeviceScripts.Count} / {_scriptCount}";

        public string MemoryUseage => $"Code Memory Used: {_scriptMemoryUsed} / {_scriptMemoryTotal} Bytes";

        public string StackUseage => $"Stack Memory Used: {_stackMemoryUsed} / {_stackMemoryTotal} Bytes";

        public bool IsRunning
        {
            get
            {
                // A missing runtime counts as status 0, so IsRunning is false; an offline device
                // is never running, whatever the status.
                var status = (ScriptSystemStatus)(int)(_scriptSystemStatus?.RawValue ?? 0);
                return DeviceIsOnline && (int)status > 1;
            }
        }

        public bool IsStopped => !IsRunning;

        /// <summary>
        /// CanRead and CanWrite share one rule: the device is online and scripts are not running.
        /// </summary>
        public bool CanRead => IsStopped && DeviceIsOnline;

        public bool CanWrite => IsStopped && DeviceIsOnline;

        public double YieldDeadline
        {
            // The display value is cast to uint, which drops the fraction: 12.7 reads as 12, and
            // no variable reads as 0.
            get => (uint)(_scriptYieldDeadlineVariable?.DisplayValue ?? 0d);
            set { _scriptYieldDeadlineVariable?.UpdateValue(value); RaisePropertyChanged(nameof(this.YieldDeadline)); }
        }

        public DelegateCommand CommandAddScript { get; }

        public DelegateCommand CommandRemoveScript { get; }

        public DelegateCommand CommandApply { get; }

        public DelegateCommand CommandEraseAll { get; }

        public DelegateCommand CommandStartScripts { get; }

        public DelegateCommand CommandStopScripts { get; }

        public DelegateCommand CommandDownloadFromDevice { get; }

        public ScriptManagementViewModel() : base()
        {
            _deviceScripts = new ObservableCollection<ScriptInstance>();
            _regionManager = Factory.Regions;
            CommandAddScript = new DelegateCommand(AddScript);
            CommandRemoveScript = new DelegateCommand(RemoveScript);
            CommandApply = new DelegateCommand(UploadScripts);
            CommandEraseAll = new DelegateCommand(EraseAllScripts);
            CommandStartScripts = new DelegateCommand(StartScripts);
            CommandStopScripts = new DelegateCommand(StopScripts);
            CommandDownloadFromDevice = new DelegateCommand(DownloadFromDevice);
        }

        public override void InitView()
        {
            base.InitView();
            RefreshView(true);
            SelectedScript = null;
            ShowHelp();
        }

        /// <summary>
        /// reloadScriptVars chooses whether storage is re-read from the device first: InitView and
        /// the storage-changed handler pass true, and the editing commands use the default false.
        /// </summary>
        public void RefreshView(bool reloadScriptVars = false)
        {
            var device = _appController.CurrentDevice;
            if (device == null)
            {
                DeviceScripts = new ObservableCollection<ScriptInstance>();
                return;
            }
            // Firmware that is not a Valvario firmware leaves the view unchanged.
            if (device.Firmware is not IValvarioFirmware firmware)
                return;
            if (reloadScriptVars)
                device.ScriptStorage.RefreshFromDevice(); 
            DeviceScripts = new ObservableCollection<ScriptInstance>(device.ScriptStorage.Scripts);
            _scriptConfigVariable = firmware.FindVariableByName("ScriptSystemConfig");
            _scriptYieldDeadlineVariable = firmware.FindVariableByName("ScriptYieldDeadline");
            // The handler is removed from the previous runtime before the lookup, so repeated
            // refreshes never stack a second subscription on the same runtime.
            if (_scriptSystemStatus != null)
                _scriptSystemStatus.ValueChanged -= OnScriptSystemStatusChanged;
            _scriptSystemStatus = firmware.Runtimes.FindRuntime("VmStatus");
            if (_scriptSystemStatus != null)
                _scriptSystemStatus.ValueChanged += OnScriptSystemStatusChanged;
            UpdateStats();
            // Refreshes every binding, including the derived IsRunning and Can* flags.
            RaisePropertyChanged(string.Empty);
        }

        void UpdateStats()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            if (device.Firmware is not IValvarioFirmware firmware)
                return;
            _scriptCount = firmware.ScriptConfigs.Count;
            _scriptMemoryTotal = device.ScriptMemorySize;
            _scriptMemoryUsed = device.ScriptStorage.BytesUsed;
            // Stack capacity is a fixed 65536 bytes, and usage is the sum of each script's
            // StackSize: scripts of 1024 and 2048 show 3072 / 65536.
            _stackMemoryTotal = 65536;
            _stackMemoryUsed = 0;
            foreach (var s in DeviceScripts)
            {
                _stackMemoryUsed += s.StackSize;
            }
            RaisePropertyChanged(nameof(this.MemoryUseage));
            RaisePropertyChanged(nameof(this.StackUseage));
            RaisePropertyChanged(nameof(this.ScriptsUsed));
        }

        /// <summary>
        /// AddFromFile performs the whole addition; the list is then rebuilt from local storage
        /// without re-reading the device.
        /// </summary>
        void AddScript()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            device.ScriptStorage.AddFromFile();
            RefreshView();
        }

        void RemoveScript()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            if (SelectedScript == null)
                return;
            // Declining the confirmation leaves storage untouched.
            if (!Factory.Dialogs.AskQuestion("Script Manager", $"Remove Script: {SelectedScript.FileName}?", Languages.StringsGeneral.Yes, Languages.StringsGeneral.No))
                return;
            device.ScriptStorage.RemoveScript(SelectedScript);
            RefreshView();
        }

        void UploadScripts()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            device.UploadScripts();
            RefreshView();
        }

        void EraseAllScripts()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            // Local storage is cleared before the device erase, and the view then rebuilds from
            // the emptied storage.
            device.ScriptStorage.EraseAll();
            device.EraseScripts();
            RefreshView();
        }

        /// <summary>
        /// Start and stop do not refresh the view; IsRunning and the Can* flags change when the
        /// VmStatus runtime raises ValueChanged.
        /// </summary>
        void StartScripts()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            device.StartScripts();
        }

        void StopScripts()
        {
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            device.StopScripts();
        }

        /// <summary>
        /// Unlike the editing commands, this does not call RefreshView itself.
        /// </summary>
        void DownloadFromDevice()
        { 
            var device = _appController.CurrentDevice;
            if (device == null)
                return;
            device.DownloadScripts();
        }


        /// <summary>
        /// Opens the ScriptManagement help text in this page's help region.
        /// </summary>
        void ShowHelp()
        {
            NavigationParameters navParams = new NavigationParameters();
            navParams.Add("HelpTitle", $"{Languages.StringsGeneral.Help}: {Languages.StringsGeneral.ScriptManagement}");
            navParams.Add("HelpKey", "ScriptManagement");
            _regionManager.RequestNavigate("RegionHelpScriptManager", "HelpView", navParams);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // The event is static, so it holds this instance until OnNavigatedFrom removes the
            // handler.
            ValvarioDeviceBase.DeviceScriptStorageChanged += OnDeviceScriptStorageChanged;
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
            ValvarioDeviceBase.DeviceScriptStorageChanged -= OnDeviceScriptStorageChanged;
            // The status runtime's ValueChanged handler is removed before the runtime is set to
            // null, so no handler outlives the visit.
            if (_scriptSystemStatus != null)
                _scriptSystemStatus.ValueChanged -= OnScriptSystemStatusChanged;
            _scriptSystemStatus = null;
            _scriptConfigVariable = null;
        }

        /// <summary>
        /// The sender is not checked, so a storage change on any device refreshes this page from
        /// the current device, re-reading its storage.
        /// </summary>
        void OnDeviceScriptStorageChanged(object? sender, DeviceEventArgs e)
        {
            RefreshView(true);
        }

        void OnScriptSystemStatusChanged(object? sender, ValueChangedEventArgs e)
        {
            // The raw value is cast to the status enum only to log its name; the four derived
            // flags are then raised so bindings read them again.
            var t = (ScriptSystemStatus)(int)e.ValueHolder.RawValue;
            Factory.Logger.Log($"{t}");
            RaisePropertyChanged(nameof(this.IsRunning));
            RaisePropertyChanged(nameof(this.IsStopped));
            RaisePropertyChanged(nameof(this.CanRead));
            RaisePropertyChanged(nameof(this.CanWrite));
        }
    }
}
