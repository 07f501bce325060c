/*
 * Enumerates reference kinds numbered upward from Setting at 0, ending with Special at 9.
 */
namespace Valvario.Common;

public enum VariableReferenceTypes
{
    Setting = 0,
    Table,
    CAN,
    MappedInputConfig,
    SwitchInputConfig,
    SpeedInputConfig,
    GpLogicConfig,
    Expression,
    Script,
    Special
}
