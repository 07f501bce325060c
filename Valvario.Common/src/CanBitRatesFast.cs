/*
 * CAN FD data-phase bit rates. EnumDescriptionTypeConverter shows the Description text, because
 * the numeric values are codes and not rates.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanBitRatesFast
{
    [Description("1.0 Mbps")]
    CAN_1M = 0x0F,
    [Description("2.0 Mbps")]
    CAN_2M = 0x11,
    [Description("4.0 Mbps")]
    CAN_4M = 0x15,
    [Description("5.0 Mbps")]
    CAN_5M = 0x17,
}
