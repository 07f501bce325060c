using System.ComponentModel;
using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
/// How to compare the GP Logic
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum GpLogicComparisonMode
{
    /// <summary>
    /// Compare against a static value
    /// </summary>
    [Description("Value")]
    Value = 0,
    /// <summary>
    /// Compare against a channel value
    /// </summary>
    [Description("Channel")]
    Channel = 1,
}
