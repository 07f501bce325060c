/*
 * Lists the units standards a user can pick; unlike UnitsStandards it offers Default and has no
 * Universal or User entry.
 */
#region Usings
using Valvario.Common;
using System.ComponentModel;
#endregion

namespace CyreZa.Core;

[TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
public enum UnitsStandardsOptions
{
    [Description("Default")] Default = 0,
    [Description("Metric")] Metric  = 1,
    [Description("Imperial")] Imperial= 2
}
