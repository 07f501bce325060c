#region Usings
using Valvario.Common;
using System.ComponentModel;
#endregion

namespace CyreZa.Core;

[TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
/// <summary>
/// Specifies the logic level considered active for an output
/// </summary>
public enum OutputActiveLevels
{
    [Description("Active Low")] ActiveLow     = 0,
    [Description("Active High")] ActiveHigh     = 1,
}
