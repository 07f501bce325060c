/*
 * Single-bit flags that can be combined with bitwise OR to mark how a bit is used.
 */
namespace Valvario.Common;

public enum CanBitUsageFlags
{
    Empty = 0x00,
    Used = 0x01,
    Multiplexor = 0x02,
    Checksum = 0x04,
    Selected = 0x08,
    Conflict = 0x10,
    Overflow = 0x20
}
