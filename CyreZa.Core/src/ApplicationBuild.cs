using Valvario.Common.MVVM;

namespace CyreZa.Core;

/// <summary>
/// An optional application build that the build server can enable for one device serial number.
/// </summary>
public class ApplicationBuild : BindableBase
{
    private bool _isAvailable;

    /// <summary>
    /// Serial number of the device the builds are shown for; shared by all builds.
    /// </summary>
    public static uint SerialNumber { get; set; }

    public string Name { get; }

    /// <summary>
    /// The id the build server knows the build by.
    /// </summary>
    public uint BuildId { get; }

    public int BuildNumber { get; }

    /// <summary>
    /// Name of the device variable that takes the build's activation key.
    /// </summary>
    public string KeyVariableName { get; }

    /// <summary>
    /// True when the build server reports the build enabled for <see cref="SerialNumber"/>.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        set => SetProperty(ref _isAvailable, value);
    }

    public ApplicationBuild(string name, uint buildId, int buildNumber, string keyVariableName)
    {
        Name = name;
        BuildId = buildId;
        BuildNumber = buildNumber;
        KeyVariableName = keyVariableName;
    }
}
