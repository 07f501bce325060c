/*
 * Byte-sized bootloader sub-command codes running from 0x00 to 0x03, with 0xFF reserved for an
 * error reply.
 */
namespace Valvario.Common;

public enum BootloaderSubCommandsA : byte
{
    bscaBootloaderStatus = 0x00,
    bscaBootloaderEnable = 0x01,
    bscaBootloaderEnableAndEnter = 0x02,
    bscaBootlodaerDisable = 0x03,
    bscaBootloaderError = 0xFF
}
