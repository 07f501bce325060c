/*
 * Contract for a pooled CAN frame exposing frame-type flags, FD status and DLC.
 */
using Valvario.Common;

namespace Valvario.CAN
{
    public interface ICanData: ICommsData, IPoolObject
    {
        CanMessageTypeFlags Type { get; }
        bool IsFd { get; }
        byte Dlc { get; }
    }
}
