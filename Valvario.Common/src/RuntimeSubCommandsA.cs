/*
 * One-byte sub-command codes for runtime data requests.
 */
namespace Valvario.Common;

public enum RuntimeSubCommandsA : byte
{
    rscaReadCount = 0x63,
    rscaNormalList = 0x6C,
    rscaDiagList = 0x64,
    rscaSteam = 0x73,
}
