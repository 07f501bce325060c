/*
 * Physical link kinds reported by ICommsData and ICommsMessage. None is 0, the default.
 */
namespace Valvario.Common;

public enum ConnectionTypes
{
    None,
    Ethernet,
    CAN,
    USB
}
