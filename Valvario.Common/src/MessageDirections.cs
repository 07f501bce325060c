/*
 * Receive or transmit. Receive is 0, the default.
 */
namespace Valvario.Common;

public enum MessageDirections
{
    Receive,
    Transmit,
}
