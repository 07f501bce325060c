using System.Text.Json.Serialization;
using Valvario.Common;


namespace CyreZa.Core;

#region Device Events

// Second copy of DeviceMessageEventArgs: the fuller one, which its callers use, is in
// DeviceMessageEventArgs.cs, so this one stays out of the build.
#if false
/// <summary>
/// The colour defaults to White when none is given.
/// </summary>
public class DeviceMessageEventArgs(string message, CyreZa.Core.ConsoleColour colour = ConsoleColour.White) : EventArgs
{
    /// <summary>
    /// The message text of the event.
    /// </summary>
    public string Message { get; set; } = message;

    /// <summary>
    /// The text colour of the event.
    /// </summary>
    public CyreZa.Core.ConsoleColour Colour { get; set; } = colour;
}
#endif

#endregion

#region Gauge Tab Events

/// <summary>
/// Carries the gauge that was just added to a gauge tab.
/// </summary>
public class NewGaugeEventArgs(IGauge gauge) : EventArgs
{
    /// <summary>
    /// Event parameter: the new gauge.
    /// </summary>
    public IGauge Gauge { get; set; } = gauge;
}

/// <summary>
/// Carries the gauge that was just removed from a gauge tab.
/// </summary>
public class GaugeRemovedEventArgs(IGauge gauge) : EventArgs
{
    /// <summary>
    /// Event parameter: the removed gauge.
    /// </summary>
    public IGauge Gauge { get; set; } = gauge;
}

#endregion

#region Gauge Events

/// <summary>
/// Event parameters for gauge properties being changed.
/// </summary>
public class GaugePropertiesChangedEventArgs() : EventArgs
{
}

/// <summary>
/// Event parameters for gauge dimensions/position changes.
/// </summary>
public class GaugeDimensionsChangedEventArgs() : EventArgs
{
} 

#endregion

#region Runtime Events

// Second copy of RuntimeEventArgs: the fuller one, which its callers use, is in
// RuntimeEventArgs.cs, so this one stays out of the build.
#if false
/// <summary>
/// Event parameters for runtime property changes.
/// </summary>
public class RuntimeEventArgs(bool isSilent = false) : EventArgs
{
    /// <summary>
    /// Whether the runtime change event should be silent.
    /// </summary>
    public bool IsSilent { get; set; } = isSilent;
}
#endif

#endregion

#region Bootloader Events

/// <summary>
/// Carries the boot code version reported by a device.
/// </summary>
public class BootCodeVersionEventArgs(VersionInfo version) : EventArgs
{
    /// <summary>
    /// The boot code version.
    /// </summary>
    public VersionInfo Version { get; set; } = version;
}

#endregion

#region Firmware Events

/// <summary>
/// Carries the new firmware version after it changes.
/// </summary>
public class FirmwareVersionChangedEventArgs(VersionInfo version) : EventArgs
{
    /// <summary>
    /// The firmware version.
    /// </summary>
    public VersionInfo Version { get; set; } = version;
}

#endregion

#region Connection Events

/// <summary>
/// The device defaults to null, so handlers must allow for a missing device.
/// </summary>
public class DeviceConnectedEventArgs(IDevice device = null) : EventArgs
{
    /// <summary>
    /// The device this event refers to.
    /// </summary>
    public IDevice Device { get; set; } = device;
}

/// <summary>
/// The device defaults to null, so handlers must allow for a missing device.
/// </summary>
public class DeviceDisconnectedEventArgs(IDevice device = null) : EventArgs
{
    /// <summary>
    /// The device this event refers to.
    /// </summary>
    public IDevice Device { get; set; } = device;
}

/// <summary>
/// The device defaults to null, so handlers must allow for a missing device.
/// </summary>
public class DeviceDiscoveredEventArgs(IDevice device = null) : EventArgs
{
    /// <summary>
    /// The device this event refers to.
    /// </summary>
    public IDevice Device { get; set; } = device;
}

#endregion

#region Script Manager Events

/// <summary>
/// Carries the script system information reported by the device.
/// </summary>
public class ScriptSystemInfoEventArgs(DeviceScriptSystemStats info) : EventArgs
{
    /// <summary>
    /// The script system information.
    /// </summary>
    public DeviceScriptSystemStats SystemInfo { get; set; } = info;
}

// Left out of the build: nothing raises or handles this event, and its ScriptType exists nowhere
// in this version (README, "Left out of the build").
#if false
/// <summary>
/// Carries a downloaded script's type together with its text.
/// </summary>
public class ScriptDownloadedEventArgs(ScriptType type, string contents) : EventArgs
{
    /// <summary>
    /// The type of the downloaded script.
    /// </summary>
    public ScriptType ScriptType { get; set; } = type;

    /// <summary>
    /// The downloaded script.
    /// </summary>
    public string Contents { get; set; } = contents;
}
#endif

#endregion

#region Logged CAN Frame Events

/// <summary>
/// Parameters for a logged CAN frame event.
/// </summary>
public class LoggedCanFrameEventArgs(ILoggedCanFrame frame) : EventArgs
{
    /// <summary>
    /// The logged CAN frame that is the event parameter.
    /// </summary>
    public ILoggedCanFrame Frame { get; set; } = frame;
}

#endregion

#region CAN Neworking Events

/// <summary>
/// Event parameters for building manager data change commit events.
/// </summary>
public class BuildManagerCommitEventArgs() : EventArgs
{
}

#endregion



#region Value Holder Events

/// <summary>
/// Event parameters for change events of value holders.
/// </summary>
public class ValueHolderChangedEventArgs(IValueHolder source, bool isSilent) : EventArgs
{
    /// <summary>
    /// The value holder that was changed.
    /// </summary>
    public IValueHolder Source { get; set; } = source;

    /// <summary>
    /// Whether the change was with a holder that flags its event to be silent.
    /// </summary>
    public bool Silent { get; set; } = isSilent;
}

#endregion
