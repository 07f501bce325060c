/*
 * Transmit rates whose values equal 1000 divided by the rate in hertz, which gives the period in
 * milliseconds. For example, Hz_20 is 50 and Hz_100 is 10.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanTxRates
{
    [Description("1 Hz")]
    Hz_1 = 1000,
    [Description("5 Hz")]
    Hz_5 = 200,
    [Description("10 Hz")]
    Hz_10 = 100,
    [Description("20 Hz")]
    Hz_20 = 50,
    [Description("50 Hz")]
    Hz_50 = 20,
    [Description("100 Hz")]
    Hz_100 = 10,
}
