/*
 * Device kinds with display names. The uPDM4 value 0x96 equals CanNodeIDs.uPDM4, and 0xFF stands
 * for a whole CAN network rather than one device.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum DeviceTypes
{
    [Description("None")]
    None = 0x00,
    [Description("μPDM4")]
    uPDM4 = 0x96,
    [Description("MVIC")]
    MVIC = 0xA0,
    [Description("MTC")]
    MTC = 0xC5,
    [Description("CAN Network")]
    CANNetwork = 0xFF
}
