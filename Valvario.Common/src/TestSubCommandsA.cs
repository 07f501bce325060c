/*
 * One-byte sub-command codes for test operations, with 0x45 for an error.
 */
namespace Valvario.Common;

public enum TestSubCommandsA : byte
{
    tscaReadData = 0x64,
    tscaRunTest = 0x72,
    tscaSetOutput = 0x6F,
    tscaSetSerialNumber = 0x73,
    tscaError = 0x45,
    tscaReset = 0x5A,
}
