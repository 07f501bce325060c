/*
 * Chooses standard or extended CAN identifiers. Standard is 0 and therefore the default.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanIdentifierTypes
{
    [Description("Standard ID")]
    Standard,
    [Description("Extended ID")]
    Extended
}
