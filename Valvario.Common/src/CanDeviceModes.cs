/*
 * Device modes packed into two bits: bit 0 set means FD and bit 1 set means listen-only. So 0x03
 * is listen-only FD, while 0xFF stands apart as unknown.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanDeviceModes
{
    [Description("Active 2.0B")]
    CAN_Active_Normal = 0x00,
    [Description("Active FD")]
    CAN_Active_FD = 0x01,
    [Description("Listen Only 2.0B")]
    CAN_Listen_Normal = 0x02,
    [Description("Listen Only FD")]
    CAN_Listen_FD = 0x03,
    [Description("Unknown")]
    CAN_UNKNOWN = 0xFF
}
