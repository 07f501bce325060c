/*
 * Two byte orders: least significant byte first, or most significant byte first.
 */
namespace Valvario.Common;

public enum ByteOrders
{
    LSB,
    MSB
}
