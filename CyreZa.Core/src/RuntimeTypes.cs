#region Usings
using Valvario.Common;
#endregion

namespace CyreZa.Core;

/// <summary>
/// The RuntimeTypes determine what type of runtime it is.
/// </summary>
public enum RuntimeTypes
{
    /// <summary>
    /// Use to create a base firmware.
    /// </summary>
    Base             = 0,
    /// <summary>
    /// Use to create a CANRuntime.
    /// </summary>
    CAN              = 1,
    /// <summary>
    /// Use to create an EthernetRuntime.
    /// </summary>
    Ethernet         = 2,
    /// <summary>
    /// Use to create a SerialRuntime.
    /// </summary>
    Serial           = 3
}
