/*
 * Connection states of a CAN interface, with display text. Values follow declaration order from 0,
 * so NoInterface is the default, and inserting a member shifts the number of every later state,
 * such as Connected at 8.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanInterfaceStatus
{
    [Description("No Interface")]
    NoInterface,
    [Description("Searching...")]
    Searching,
    [Description("Error")]
    Error,
    [Description("Hardware In Use")]
    HardwareInUse,
    [Description("Device Found")]
    DeviceFound,
    [Description("Disconnected")]
    Disconnected,
    [Description("Connecting...")]
    Connecting,
    [Description("Connected (Read Only)")]
    ConnectedReadOnly,
    [Description("Connected")]
    Connected,
    [Description("Updating Config")]
    UpdatingConfig
}
