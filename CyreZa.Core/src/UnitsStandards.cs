#region Usings
using Valvario.Common;
using System.ComponentModel;
#endregion

namespace CyreZa.Core;

[TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
public enum UnitsStandards
{
    /// <summary>
    /// Universal is for units the same in every standard; User holds custom units.
    /// </summary>
    [Description("Universal")] Universal     = 0,
    [Description("Metric")] Metric        = 1,
    [Description("Imperial")] Imperial      = 2,
    [Description("User")] User          = 3  //Used to create a set of custom units
}
