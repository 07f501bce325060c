/*
 * One-byte channel option bits, one bit per member from bit 0 up to bit 6, meant to be combined
 * with OR.
 */
namespace Valvario.Common;

public enum CanChannelConfigFlags : byte
{
    IsTx = 0b00000001,
    IsExtFrame = 0b00000010,
    IsSequentialId = 0b00000100,
    IsTriggered = 0b00001000,
    IsPgm = 0b00010000,
    MaskEnable = 0b00100000,
    MaskCustom = 0b01000000
}
