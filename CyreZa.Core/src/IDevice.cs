using Valvario.Common;
using System.Text.Json.Serialization;


namespace CyreZa.Core;

/// <summary>
/// A device is disposable and also exposes logged data through IDataLoggable.
/// </summary>
public interface IDevice : IDataLoggable, IDisposable
{
    #region Events

    /// <summary>
    /// Event raised when the device receives a message from a serial connection
    /// </summary>
    event EventHandler<DeviceMessageEventArgs> NewDeviceMessage;
    #endregion

    #region Attributes

    /// <summary>
    /// Assigns the comms interface for this device. Required before Open.
    /// </summary>
    IDeviceComms Comms { get; set; }

    /// <summary>
    /// The connection type of the device.
    /// </summary>
    ConnectionTypes ConnectionType { get; }

    /// <summary>
    /// The type of device type.
    /// </summary>
    DeviceTypes DeviceType { get; }

    /// <summary>
    /// Reference to the firmware collection.
    /// </summary>
    IFirmware Firmware { get; set; }

    /// <summary>
    /// Absolute path to device directory
    /// </summary>
    string RootPath { get; }

    /// <summary>
    /// Unique ID of the device
    /// (may not be unique across many instance)
    /// </summary>
    int ID { get; }

    /// <summary>
    /// Full descriptive name of the device.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 3 character abbreviation of the device name.
    /// </summary>
    string Abbreviation { get; }

    /// <summary>
    /// The device's unique hardwaare serial number.
    /// </summary>
    uint SerialNumber { get; set; }

    /// <summary>
    /// The device address which is hardware implementation dependent.
    /// </summary>
    string Address { get; }

    /// <summary>
    /// Default or base address to use when discovering the device
    /// </summary>
    int BaseAddress { get; }

    /// <summary>
    /// Maximum address when searching for/discovering the device
    /// </summary>
    int AddressMaximum { get; }

    /// <summary>
    /// Display string for the firmware version.
    /// </summary>
    string FirmwareString { get; }

    /// <summary>
    /// Additional device data tracking
    /// </summary>
    DeviceMetaData MetaData { get; set; }
    #endregion

    #region Methods

    /// <summary>
    /// Calling this method for device will create a new <see cref="DeviceMessageEventArgs"/>
    /// with the message and color supplied and store it into the messages list to be
    /// displayed in the device message console.
    /// </summary>
    void RaiseDeviceMessageEvent(string message, string colour = "White");

    /// <summary>
    /// Calling this method for a device indicates that a message was received from the
    /// serial interface.
    /// </summary>
    bool OnNewCommsMessageReceived(ICommsData message);

    /// <summary>
    /// Called when the firmware version has changed.
    /// </summary>
    void OnFirmwareVersionChanged(VersionInfo newVersion);
    #endregion

}
