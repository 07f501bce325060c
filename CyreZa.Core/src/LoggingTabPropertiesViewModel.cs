/*
 * Edits a logging tab's name and target device, or creates a new tab in a layout when Init is
 * given no tab. TargetDeviceType picks one of four target kinds, and TargetDeviceName reads from
 * whichever backing field matches that kind. Init must run before ButtonOK. ButtonOK creates the
 * tab if needed, adds a new user device to the database when one was typed, and then writes Name
 * and Device onto the tab.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class LoggingTabPropertiesViewModel : BindableBase
{
    ApplicationController _appController;
    LoggingLayout? _layout;
    ILoggingTab? _tab;

    string _header;
    CsvTargetDeviceTypes _deviceType;
    LoggedDevices _selectedValvarioDevice;
    string _selectedUserDevice;
    string _userDeviceName;
    string _canStudioName;

    public string Title => StringsGeneral.TabProperties + ": " + Header;

    public string Header
    {
        get => _header;
        set
        {
            // Title is built from Header and CanClickOk reads it, so both are re-raised only when
            // the header actually changes.
            if (SetProperty(ref _header, value))
            {
                RaisePropertyChanged(nameof(CanClickOk));
                RaisePropertyChanged(nameof(Title));
            }
        }
    }

    public CsvTargetDeviceTypes TargetDeviceType
    {
        get => _deviceType;
        set
        {
            // Unlike the other setters this always raises, even for an unchanged value, and it
            // always clears the typed new-device name, so switching kind and back loses that text.
            _deviceType = value;
            _userDeviceName = "";

            RaisePropertyChanged(nameof(TargetDeviceType));
            RaisePropertyChanged(nameof(IsValvarioDevice));
            RaisePropertyChanged(nameof(IsExistingUserDevice));
            RaisePropertyChanged(nameof(IsNewUserDevice));
            RaisePropertyChanged(nameof(TargetDeviceName));
        }
    }

    //For selecting an existing valvario device
    public LoggedDevices ValvarioDeviceType
    {
        get => _selectedValvarioDevice;
        set
        {
            if (SetProperty(ref _selectedValvarioDevice, value))
            {
                RaisePropertyChanged(nameof(TargetDeviceName));
            }
        }
    }

    //For selecting an existing user device from the db
    public string? SelectedUserDevice
    {
        get => _selectedUserDevice;
        set => SetProperty(ref _selectedUserDevice, value);
    }

    public string[] UserDevices => Factory.AppController?.UserDevices?.GetUserDeviceList()!;

    public bool IsValvarioDevice => TargetDeviceType == CsvTargetDeviceTypes.ValvarioDevice;
    public bool IsExistingUserDevice => TargetDeviceType == CsvTargetDeviceTypes.ExistingUserDevice;
    public bool IsNewUserDevice => TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice;
    public bool IsCanStudio => TargetDeviceType == CsvTargetDeviceTypes.CanStudio;


    /// <summary>
    /// Example: with ValvarioDevice selected the name is the enum member's text; with CanStudio it
    /// is the fixed "_CanStudio_" tag, the same one the chart dialogs pass as a source name for
    /// CAN-Studio lookups.
    /// </summary>
    public string TargetDeviceName
    {
        get
        {
            if (IsValvarioDevice)
            {
                return ValvarioDeviceType.ToString();
            }
            else if (IsExistingUserDevice)
            {
                return _selectedUserDevice;
            }
            else if (IsNewUserDevice)
            {
                return _userDeviceName;
            }
            else if (IsCanStudio)
            {
                return "_CanStudio_";
            }
            else
            {
                return "Invalid!";
            }
        }
        set
        {
            // Writes are kept only for the new-user and CAN-Studio kinds; for the other kinds the
            // name comes from the enum or the selection, and a set is ignored.
            if (IsNewUserDevice)
            {
                SetProperty(ref _userDeviceName, value);
            }
            else if (IsCanStudio)
            {
                SetProperty(ref _canStudioName, value);
            }
        }
    }

    public bool CanClickOk => Header.HasData();


    public LoggingTabPropertiesViewModel()
    {
        _appController = Factory.AppController!;
    }

    //External trigger to open this view with content
    public void Init(ILoggingTab tab, LoggingLayout? layout = null)
    {
        _layout = layout;
        _tab = tab;

        //Set up defaults
        TargetDeviceType = CsvTargetDeviceTypes.ValvarioDevice;

        string? target = null;
        if (_tab != null)
        {
            target = tab?.Device;
            Header = tab?.Name;
        }
        else
        {
            Header = "New Tab";
            if (_appController.CurrentDevice != null)
            {
                target = _appController.CurrentDevice?.DeviceType.ToString();
            }
        }

        //Is this a Valvario device
        if (Enum.TryParse(target, out LoggedDevices targetDevice))
        {
            TargetDeviceType = CsvTargetDeviceTypes.ValvarioDevice;
            ValvarioDeviceType = targetDevice;
        }
        else
        {
            //Is this an existing user device
            if (_appController.UserDevices.UserDevices.Count > 0
                && Array.IndexOf(_appController.UserDevices.GetUserDeviceList(), target) >= 0)
            {
                // In this branch and the next, the kind is set before the name field is written,
                // because the TargetDeviceType setter clears _userDeviceName; the selected name is
                // written to its field directly, without SetProperty.
                TargetDeviceType = CsvTargetDeviceTypes.ExistingUserDevice;
                var ds = _appController.UserDevices.GetUserDeviceList();
                foreach (var d in ds)
                {
                    if (d == target)
                    {
                        _selectedUserDevice = d;
                        break;
                    }
                }
            }
            else
            {
                //If not we should assume it's a new user device
                TargetDeviceType = CsvTargetDeviceTypes.NewUserDevice;
                // When the target is not an existing user device, the target name becomes the new
                // device's name.
                _userDeviceName = target!;
            }
        }
    }

    #region Button methods

    public bool ButtonOK()
    {
        // A null tab means Init got none; the new tab is built with 0, the layout and Header, and
        // is added to the layout's Tabs when a layout was given.
        if (_tab == null)
        {
            //This is a new tab so create it now
            _tab = Factory.CreateLoggingTab(0, _layout!, Header!);
            _layout?.Tabs?.Add(_tab);
        }

        //Was it a new device targeted?
        if (TargetDeviceType == CsvTargetDeviceTypes.NewUserDevice && TargetDeviceName.HasData())
        {
            //Create the new device in the database
            UserDevice newDevice = new UserDevice(TargetDeviceName, null);
            Factory.AppController!.UserDevices.AddUserDevice(newDevice);
        }

        _tab.Name = Header;
        _tab.Device = TargetDeviceName;

        // Always returns true.
        return true;
    }

    public void ButtonCancel()
    {

    }

    #endregion

}
