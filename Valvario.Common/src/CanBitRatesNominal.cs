/*
 * Nominal CAN bit rates shown through their Description text. CAN_1M holds 0x0F, the same value as
 * CanBitRatesFast.CAN_1M.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanBitRatesNominal
{
    [Description("125 Kbps")]
    CAN_125K = 0x04,
    [Description("250 Kbps")]
    CAN_250K = 0x09,
    [Description("500 Kbps")]
    CAN_500K = 0x0C,
    [Description("1.0 Mbps")]
    CAN_1M = 0x0F,
}
