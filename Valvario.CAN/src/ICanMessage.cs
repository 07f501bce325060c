/*
 * Contract for a disposable, editable CAN message that can be refreshed in place from an incoming
 * ICanData frame.
 */
using System;
using System.Collections.Generic;
using Valvario.Common;

namespace Valvario.CAN
{
    public interface ICanMessage: ICommsMessage, IDisposable
    {
        CanMessageTypes MessageType { get; set; }
        CanIdentifierTypes IdType { get; set; }
        List<DataByte> Data { get; }
        int DLC { get; set; }
        CanDataRateModes DataRateMode { get; }
        bool IsCanFd { get; }
        bool Update(ICanData message);
    }
}
