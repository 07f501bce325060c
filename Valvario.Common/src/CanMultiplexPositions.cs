/*
 * Where a multiplexor sits: off, one of bytes 0 to 7, or the CAN identifier. Since Off takes 0,
 * ByteN has the value N plus one.
 */
namespace Valvario.Common;

public enum CanMultiplexPositions
{
    Off,
    Byte0,
    Byte1,
    Byte2,
    Byte3,
    Byte4,
    Byte5,
    Byte6,
    Byte7,
    CANID
}
