/*
 * One-byte message type codes. cmtConfigRead shares 0x52 with CommsCommand.ccRuntimes, so a raw
 * byte alone does not show which enum it came from.
 */
namespace Valvario.Common;

public enum CommsMessageType : byte
{
    cmtDetect = 0x3F,
    cmtBootloader = 0x42,
    cmtConfigCmd = 0x43,
    cmtDebug = 0x44,
    cmtConfigRead = 0x52,
    cmtConfigWrite = 0x57,
    cmtStreamRead = 0x53,
    cmtLogging = 0x4C,
    cmtTest = 0x54
}
