/*
 * Navigation item kinds. Only some members carry Description text, and values follow declaration
 * order from Folder at 0, so inserting a member renumbers every later one. CANStream and
 * CanStreamAdv are separate members with their own display text.
 */
using System.ComponentModel;

namespace Valvario.Common;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum NavItemTypes
{
    Folder,
    Setting,
    Table,

    [Description("CAN Stream (uPDM4 v1)")]
    CANStream,
    [Description("CAN Stream")]
    CanStreamAdv,

    [Description("CAN Channel")]
    CanChannel,

    [Description("Mapped Input Config")]
    MappedInputConfig,

    [Description("Switch Input Config")]
    SwitchInputConfig,

    [Description("Speed Input Config")]
    SpeedInputConfig,

    [Description("GP Logic Config")]
    GpLogicConfig,
    Code,

    [Description("Script Management")]
    ScriptManagement,

    Special
}
