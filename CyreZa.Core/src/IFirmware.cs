namespace CyreZa.Core;

/// <summary>
/// Firmware contents owned by a device: version, runtimes, enumerations, units and navigation.
/// </summary>
public interface IFirmware : IDisposable
{
    /// <summary>
    /// Parent device that owns the firmware collection.
    /// </summary>
    IDevice ParentDevice { get; }

    /// <summary>
    /// Version of the device's firmware.
    /// </summary>
    VersionInfo Version { get; set; }

    /// <summary>
    /// Returns a display string for the version of  two digit numbers, like E.g. "02.01.77".
    /// </summary>
    string VersionString { get; }

    /// <summary>
    /// Runtimes defined by this firmware.
    /// </summary>
    public RuntimesCollection Runtimes { get; }

    /// <summary>
    /// Enumeration lists defined by this firmware.
    /// </summary>
    public EnumListCollection EnumLists { get; }

    IUnitsCollection Units { get; }

    /// <summary>
    /// Navigation tree items built from the firmware, which tabs use as triggers.
    /// </summary>
    List<INavTreeItem> AllNavigationItems { get; set; }
}

/// <summary>
/// One firmware file on disk together with its version details.
/// </summary>
public interface IFirmwareFile
{
    /// <summary>
    /// The full path and file name of the firmware file.
    /// </summary>
    string FilePath { get; }

    /// <summary>
    /// Version that is compared when deciding IsLatest.
    /// </summary>
    VersionInfo Version { get; }

    string VersionString { get; }

    /// <summary>
    /// Release notes that go with the file.
    /// </summary>
    string Notes { get; }

    /// <summary>
    /// Indicates whether the firmware file has an incremented version number or higher revision
    /// compared to other files of the same type in the same directory.
    /// </summary>
    bool IsLatest { get; set; }
}
