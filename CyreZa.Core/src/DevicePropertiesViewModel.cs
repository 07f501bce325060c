/*
 * Supplies a device-information dialog: Init stores a device and sets the title from its name, and
 * the serial number and version properties read their text from the selected device on every get.
 * They return empty text when there is no device or, for the three versions, when the device is
 * not an IValvarioDevice. Because that text is computed rather than stored, setting SelectedDevice
 * re-raises all four properties. WriteToXML passes an IValvarioDevice to XMLHandler and reports
 * the outcome in a notification, and WriteButtonVisible follows AppConfig.DeveloperMode.
 */
using System;
using CyreZa.Core.Languages;
using Prism.Commands;

namespace CyreZa.Core
{
    /// <summary>
    /// Device properties dialog view model
    /// </summary>
    public class DevicePropertiesViewModel : StandardDialogBase
    {
        private IDevice _selectedDevice;
        private ApplicationController _appController;

        public DelegateCommand CommandWriteXML { get; }

        public IDevice SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // The four text properties below are computed from the device, so each needs its
                // own change notification whenever the device changes.
                SetProperty(ref _selectedDevice, value);
                RaisePropertyChanged(nameof(SerialNumber));
                RaisePropertyChanged(nameof(FirmwareVersion));
                RaisePropertyChanged(nameof(BootCodeVersion));
                RaisePropertyChanged(nameof(HardwareVersion));
            }
        }

        public String SerialNumber
        {
            get
            {
                if (SelectedDevice == null)
                    return "";

                return SelectedDevice.SerialNumber.ToString();
            }
        }

        public String FirmwareVersion
        {
            get
            {
                // Version strings exist only on IValvarioDevice; any other device shows empty
                // text.
                if (SelectedDevice is IValvarioDevice)
                    return (SelectedDevice as IValvarioDevice).FirmwareString;

                return "";
            }
        }

        public String BootCodeVersion
        {
            get
            {
                if (SelectedDevice is IValvarioDevice)
                    return (SelectedDevice as IValvarioDevice).BootCodeString;

                return "";
            }
        }

        public String HardwareVersion
        {
            get
            {
                if (SelectedDevice is IValvarioDevice)
                    return (SelectedDevice as IValvarioDevice).HardwareVersionString;

                return "";
            }
        }

        public bool WriteButtonVisible => AppConfig.DeveloperMode;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DevicePropertiesViewModel() : base()
        {
            _appController = Factory.AppController;

            // The command has no can-execute condition; WriteToXML itself checks the device type
            // and does nothing for other devices.
            CommandWriteXML = new DelegateCommand(WriteToXML);
        }

        public void Init(IDevice device)
        {
            // A null device leaves the current selection and the title unchanged.
            if (device == null)
                return; // nothing to do

            SelectedDevice = device;

            Title = StringsGeneral.DeviceInfo + ": " + SelectedDevice.Name;
        }

        public void WriteToXML()
        {
            // Non-Valvario devices do nothing and show no notification.
            if (SelectedDevice is IValvarioDevice)
            {
                XMLHandler xml = new XMLHandler();

                // The boolean result alone decides which of the two notifications is shown.
                bool result = xml.WriteValvarioDeviceFirmwareToXml(SelectedDevice as IValvarioDevice,false);

                if(result)
                    Factory.Dialogs.Notify("XML Written", "Device firmware written to XML File.");
                else
                    Factory.Dialogs.Notify("XML Failed", "Failed to write device firmware to XML file");
            }
        }
    }
}
