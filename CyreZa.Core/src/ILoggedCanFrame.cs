using Valvario.Common;


namespace CyreZa.Core;

/// <summary>
/// One CAN frame as stored in a trace log.
/// </summary>
public interface ILoggedCanFrame
{
    /// <summary>
    /// Line number in the log file.
    /// </summary>
    int MessageNumber { get; set; }

    /// <summary>
    /// Timestamp of the frame, from the CAN device or software.
    /// </summary>
    TimeSpan TimeStamp { get; set; }

    /// <summary>
    /// Identifier like CAN ID.
    /// </summary>
    int Id { get; set; }

    /// <summary>
    /// Identifier length or type.
    /// </summary>
    CanIdentifierTypes IdType { get; set; }

    /// <summary>
    /// Direction or source of the message.
    /// </summary>
    MessageDirections Direction { get; set; }

    /// <summary>
    /// Data rate mode for the CAN frame.
    /// </summary>
    CanDataRateModes DataRateMode { get; }

    /// <summary>
    /// Data length code or amount of valid data bytes.
    /// </summary>
    int DLC { get; set; }

    /// <summary>
    /// Data bytes of the CAN frame, max 64 bytes.
    /// </summary>
    byte[] Data { get; }
}
