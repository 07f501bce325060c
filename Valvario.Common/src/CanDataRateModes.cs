/*
 * Selects classic CAN 2.0B or CAN FD, shown through the Description text.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanDataRateModes
{
    [Description("CAN 2.0B")]
    Normal,
    [Description("CAN FD")]
    FlexibleDataRate
}
