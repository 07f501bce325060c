/*
 * Two value origins, with PcData at 0 and DeviceData at 1.
 */
namespace Valvario.Common;

public enum VariableValueSources
{
    PcData = 0,
    DeviceData,
}
