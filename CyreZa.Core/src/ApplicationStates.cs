namespace CyreZa.Core;

/// <summary>
/// Possible application states
/// </summary>
public enum ApplicationStates
{
    /// <summary>
    /// Nothing opened
    /// </summary>
    AllClosed,

    /// <summary>
    /// Device open
    /// </summary>
    DeviceOpen,

    /// <summary>
    /// Cal file opened
    /// </summary>
    CalFileOpen,

    /// <summary>
    /// Log file open
    /// </summary>
    LogFileOpen,

    /// <summary>
    /// CAN Studio open
    /// </summary>
    CanStudioOpen,

    /// <summary>
    /// Scripting app open
    /// </summary>
    ScriptingOpen
}
