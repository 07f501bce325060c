/*
 * Supported CAN adapter kinds with display names. None is 0 and therefore the default.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum CanInterfaceTypes
{
    [Description("None")]
    None,
    [Description("Valvario MCAN-FD")]
    ValvarioMCAN,
    [Description("Kvaser")]
    Kvaser,
    [Description("Peak P-CAN")]
    PeakCAN
}
