/*
 * One-byte command codes. Several share a value with CommsMessageType, such as 0x3F for detect and
 * 0x42 for bootloader.
 */
namespace Valvario.Common;

public enum CommsCommand : byte
{
    ccDetect = 0x3F,
    ccBootloader = 0x42,
    ccReadDeviceConfig = 0x43,
    ccDebugString = 0x44,
    ccError = 0x45,
    ccVariables = 0x56,
    ccRuntimes = 0x52,
    ccScripts = 0x53,
    ccTest = 0x54,
    ccCommand = 0x63
}
