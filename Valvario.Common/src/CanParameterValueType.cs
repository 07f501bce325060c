/*
 * Parameter source kinds. Channel is 0 and Static is set explicitly to 2, which leaves 1 unused.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanParameterValueType
{
    [Description("Channel")]
    Channel,
    [Description("Static")]
    Static = 2
}
