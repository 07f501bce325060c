using System;

namespace Valvario.CAN
{
    /// <summary>
    /// Bit flags that may be combined; Standard is zero, so HasFlag(CanMsgStandard) is always true.
    /// </summary>
    [Flags]
    public enum CanMessageTypeFlags: byte
    {
        CanMsgStandard = 0x00,                              // standard frame
        CanMsgRemoteTransferRequest = 0x01,
        /// <summary>
        /// A frame without this bit is treated as standard because Standard has no bit of its own.
        /// </summary>
        CanMsgExtended = 0x02,                              // extended frame
        CanMsgFlexibleDataRate = 0x04,                      // flexible datarate format
        CanMsgBitRateSwitch = 0x08,                         // bitrate switch (baudrate/datafield)
        CanMsgErrorState = 0x10,                            // error state indicator
        CanMsgEcho = 0x20,                                  // echo message
        CanMsgErrorFrame = 0x40,                            // error frame
        CanMsgPCanStatus = 0x80,                            // PCAN-Status message
    }
}
