/*
 * Stream option bits combined with OR. DetectOnly is zero, meaning no bit is set.
 */
namespace Valvario.Common;

public enum CommsStreamFlags : byte
{
    DetectOnly = 0b00000,
    StreamEnable = 0b00001,
    DiagEnable = 0b00010,
    DebugEnable = 0b00100
}
