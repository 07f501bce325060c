/*
 * Lists the devices that the application controller's comms manager reports, and lets the user
 * open, calibrate or update the firmware of the selected one. OnLoaded subscribes to the
 * device-list and new-device events and fills the list at once. Each event rebuilds the bound
 * collection as a fresh snapshot on the dispatcher. The SelectedDevice setter drives the
 * CanOpenDevice and CanUpdateFirmware flags. The three commands act only on the selected device
 * and return at once when nothing is selected. OnUnloaded or OnNavigatedFrom detach the handlers.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace CyreZa.Core
{
    public class DeviceListViewModel : BindableBase, INavigationAware
    {
        ApplicationController _appController;
        IRegionManager _regionManager;
        IDialogs _dialogs;
        /// <summary>
        /// Each rebuild replaces this field rather than mutating it, so the view only sees a new
        /// list after the AvailableDevices change notification.
        /// </summary>
        private ObservableCollection<IValvarioDevice> _devices;
        private IValvarioDevice _selectedDevice;
        private bool _devicesAreAvailable;
        private bool _canUpdateFirmware;
        private bool _canOpenDevice;

        public ObservableCollection<IValvarioDevice> AvailableDevices => _devices;

        public IValvarioDevice SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                SetProperty(ref _selectedDevice, value);
                // Both flags follow the selection: any non-null device enables them, and clearing
                // the selection disables both.
                if (_selectedDevice != null)
                {
                    CanOpenDevice = true;
                    CanUpdateFirmware = true;
                }
                else
                {
                    CanOpenDevice = false;
                    CanUpdateFirmware = false;
                }
            }
        }

        /// <summary>
        /// True only when the last rebuilt snapshot held at least one device; it stays false until
        /// UpdateDeviceList first runs.
        /// </summary>
        public bool DevicesAreAvailabe
        {
            get { return _devicesAreAvailable; }
            set { SetProperty(ref _devicesAreAvailable, value); }
        }

        public bool CanUpdateFirmware
        {
            get { return _canUpdateFirmware; }
            set { SetProperty(ref _canUpdateFirmware, value); }
        }

        public bool CanOpenDevice
        {
            get { return _canOpenDevice; }
            set { SetProperty(ref _canOpenDevice, value); }
        }

        public DelegateCommand CommandOpenDevice { get; }
        public DelegateCommand CommandUploadCalFile { get; }
        public DelegateCommand CommandUpdateFirmware { get; }

        // Localized UI elements
        public string UpdateFirmwareButtonContent => Languages.StringsGeneral.UpdateFirmware;
        public string UploadCalFileButtonContent => Languages.StringsGeneral.UploadCalFile;
        public string OpenDeviceButtonContent => Languages.StringsGeneral.OpenDevice;

        // For locking devices list
        private readonly object devicesLock = new object();


        public DeviceListViewModel(IRegionManager regionManager, IDialogs dialogs)
        {
            _dialogs = dialogs;
            _regionManager = regionManager;
            CommandOpenDevice = new DelegateCommand(OpenSelectedDevice);
            CommandUploadCalFile = new DelegateCommand(UploadCalFile);
            CommandUpdateFirmware = new DelegateCommand(UpdateFirmware);
            _devices = new ObservableCollection<IValvarioDevice>();
            _appController = Factory.AppController;
        }

        private void UpdateDeviceList()
        {
            // The replacement is posted through Factory.RunDispatcherAction, so the bound
            // collection is swapped via the dispatcher rather than on whichever thread raised the
            // event.
            Factory.RunDispatcherAction(() =>
            {
                lock (devicesLock)
                {
                    // Copies the comms manager's list into a new collection; the lock keeps two
                    // rebuilds from interleaving the swap, the count check and the notification.
                    _devices = new ObservableCollection<IValvarioDevice>(_appController.CommsManager.AvailableDevices);
                    DevicesAreAvailabe = _devices.Count > 0;
                    RaisePropertyChanged(nameof(AvailableDevices));
                }
            });
        }

        private void OnAvailableDevicesChanged(object sender, EventArgs e)
        {
            UpdateDeviceList();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            // Only the list-changed handler is detached here; OnUnloaded detaches both handlers.
            _appController.CommsManager.AvailableDevicesListChanged -= OnAvailableDevicesChanged;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
        }

        public void OnLoaded()
        {
            // Subscribing first and then rebuilding shows the current devices without waiting for
            // the next list-changed event.
            _appController.CommsManager.AvailableDevicesListChanged += OnAvailableDevicesChanged;
            _appController.NewDeviceLoaded += OnNewDeviceLoaded;
            UpdateDeviceList();
        }

        private void OnNewDeviceLoaded(object sender, DeviceEventArgs e)
        {
            UpdateDeviceList();
        }

        public void OnUnloaded()
        {
            _appController.CommsManager.AvailableDevicesListChanged -= OnAvailableDevicesChanged;
            _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
        }

        public void OpenSelectedDevice()
        {
            // Nothing happens without a selection or while CanOpenDevice is false; the device is
            // opened with false as its argument.
            if (SelectedDevice == null) return;
            if (!CanOpenDevice) return;

            SelectedDevice?.Open(false);
        }

        private void UploadCalFile()
        {
            if (SelectedDevice == null) return;

            SelectedDevice?.OpenToUploadCalFile();
        }

        private void UpdateFirmware()
        {
            if (SelectedDevice == null) return;

            // The selected device is handed to the firmware updater dialog, which does the rest.
            _dialogs.ShowFirmwareUpdater(SelectedDevice);
        }
    }
}
