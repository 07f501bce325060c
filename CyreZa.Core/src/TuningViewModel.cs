/*
 * Supplies the header of the tuning dock and keeps it current. While the view is navigated to, it
 * listens for device loads and for changes to the list of available devices; a device load raises
 * change for every property, so TuningDockHeader1 is read again.
 */
using System;
using System.Windows;
using Valvario.Common;
using Prism.Commands;
using Prism.Regions;
using Prism.Mvvm;

namespace CyreZa.Core
{
    public class TuningViewModel : BindableBase,
        INavigationAware
    {
        ApplicationController _appController;

        /// <summary>
        /// Gives the localized "Tuning - &lt;device name&gt;" when a device is loaded, and
        /// otherwise the fixed English "Tuning".
        /// </summary>
        public string TuningDockHeader1
        {
            get 
            {
                if (_appController.CurrentDevice != null)
                    return Languages.StringsGeneral.Tuning + " - " + _appController.CurrentDevice.Name;
                return "Tuning";
            }
        }

        public TuningViewModel()
        {

            _appController = Factory.AppController;
        }

        /// <summary>
        /// Always true, so Prism reuses this instance.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _appController.NewDeviceLoaded -= OnNewDeviceLoaded;
            _appController.CommsManager.AvailableDevicesListChanged -= OnAvailableDevicesListChanged;
        }

        /// <summary>
        /// The handlers attached here are detached in OnNavigatedFrom, and the header is raised at
        /// once so it matches the device present on arrival.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
           _appController.NewDeviceLoaded += OnNewDeviceLoaded;
           _appController.CommsManager.AvailableDevicesListChanged += OnAvailableDevicesListChanged;
           RaisePropertyChanged(nameof(this.TuningDockHeader1));
        }



        void OnNewDeviceLoaded(object? sender, DeviceEventArgs e)
        {
            RaisePropertyChanged(string.Empty);
        }


        void OnAvailableDevicesListChanged(object? sender, EventArgs e)
        {
        
        }
    }
}
