/*
 * One-byte device sub-command codes for reboot, bootloader control, clearing stored data and
 * changing the baud rate, with 0xFF for an error.
 */
namespace Valvario.Common;

public enum DeviceSubCommandsA : byte
{
    dscaClearErrorCodes = 0x43,
    dscaBootloaderEnableAndReboot = 0x46,
    dscaClearLongTermData = 0x4C,
    dscaReboot = 0x52,
    dscaSetBaudRate = 0x62,
    dscaBootloaderDisable = 0x65,
    dscaBootloaderEnable = 0x66,
    dscaBootloaderEnableAfterReboot = 0x67,
    dscaBootloaderStatus = 0x6C,
    dscaError = 0xFF,
}
