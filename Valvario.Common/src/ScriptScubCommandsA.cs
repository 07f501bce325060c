/*
 * One-byte sub-command codes for script control and for erasing, reading and writing blocks.
 */
namespace Valvario.Common;

public enum ScriptScubCommandsA : byte
{
    sscaHalt = 0x68,
    sscaReset = 0x72,
    sscaStart = 0x73,
    sscaEraseBlock = 0x45,
    sscaReadInfo = 0x49,
    sscaReadBlock = 0x52,
    sscaWriteBlock = 0x57,
}
