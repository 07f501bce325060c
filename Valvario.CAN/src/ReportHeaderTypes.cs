/*
 * Numbers the header types of report packets: receive frames from 1, transmit frames from 21, then
 * responses, config, status, error codes and internal send commands from 100 up.
 */
namespace Valvario.CAN
{
    public enum ReportHeaderTypes
    {
        HeaderReserved = 0,

        CANRxStandard = 1,
        CANRxExtended = 2,
        CANRxFDBase = 3,
        CANRxFDBaseP1 = 4,
        CANRxFDBaseP2 = 5,
        CANRxFDExtended = 6,
        CANRxFDExtendedP1 = 7,
        CANRxFDExtendedP2 = 8,

        /// <summary>
        /// Each transmit value is its receive counterpart plus 20, so CANRxFDBase 3 pairs with
        /// CANTxFDBase 23.
        /// </summary>
        CANTxStandard = 21,
        CANTxExtended = 22,
        CANTxFDBase = 23,
        CANTxFDBaseP1 = 24,
        CANTxFDBaseP2 = 25,
        CANTxFDExtended = 26,
        CANTxFDExtendedP1 = 27,
        CANTxFDExtendedP2 = 28,

        // Responce packets, report status, error codes, other COMMs responses
        CANTxSendResponce = 100,

        ConfigRead = 101,
        ConfigWrite = 102,
        ConfigWriteResponce = 103,

        ReportStatus = 150,

        ErrorCode = 200,

        // RabbitR5 internal commands
        SendMessageNormal = 220,
        SendMessageFD = 221,
        SendMessageFPPart1 = 222,
        SendMessageFDPart2 = 223,
    }
}
