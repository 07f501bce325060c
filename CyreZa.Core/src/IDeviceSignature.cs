using Valvario.Common;


namespace CyreZa.Core;

/// <summary>
/// Describes a supported device type and its firmware files.
/// </summary>
public interface IDeviceSignature
{
    /// <summary>
    /// Describes a supported device type and the firmware files for it.
    /// </summary>
    DeviceTypes DeviceType { get; }

    string Name { get; }

    string Description { get; }

    ConnectionTypes ConnectionType { get; }

    /// <summary>
    /// The device instance linked to this signature, if one is set.
    /// </summary>
    IValvarioDevice Device { get; set; }

    /// <summary>
    /// Lists the firmware files found for this type.
    /// </summary>
    List<IFirmwareFile> GetFirmwareFiles();
}
