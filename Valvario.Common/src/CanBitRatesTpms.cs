/*
 * Bit rates with their own numbering from 1 to 3, ordered fastest first, so a higher value means a
 * slower rate.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanBitRatesTpms
{
    [Description("1.0 Mbps")]
    CanTpms_1M = 0x01,
    [Description("500 Kbps")]
    CanTpms_500K = 0x02,
    [Description("250 Kbps")]
    CanTpms_250K = 0x03
}
