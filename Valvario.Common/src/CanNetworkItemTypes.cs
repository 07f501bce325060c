/*
 * Kinds of item in a CAN network description, listed from Group to Signal.
 */
namespace Valvario.Common;

public enum CanNetworkItemTypes
{
    Group,
    Network,
    Node,
    Stream,
    Frame,
    Message,
    Signal
}
