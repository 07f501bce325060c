/*
 * Classic CAN data length codes. Each value equals its byte count from 0 to 8, so casting to int
 * gives the payload length directly, for example Dlc5 gives 5.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanDlc
{
    [Description("No Data")]
    NoData = 0x00,
    [Description("1 Byte")]
    Dlc1 = 0x01,
    [Description("2 Bytes")]
    Dlc2 = 0x02,
    [Description("3 Bytes")]
    Dlc3 = 0x03,
    [Description("4 Bytes")]
    Dlc4 = 0x04,
    [Description("5 Bytes")]
    Dlc5 = 0x05,
    [Description("6 Bytes")]
    Dlc6 = 0x06,
    [Description("7 Bytes")]
    Dlc7 = 0x07,
    [Description("8 Bytes")]
    Dlc8 = 0x08
}
