/*
 * A message slot keyed by ID. It takes new payloads through UpdateData, keeps receive and transmit
 * counts, reports interval and frequency, and has events for received data, transmission and
 * timeout.
 */
namespace Valvario.Common;

public interface ICommsMessage
{
    event EventHandler<ICommsData>? NewDataReceived;
    event EventHandler<ICommsData>? MessageTransmitted;
    event EventHandler<CommsMessageEventArgs>? MessageTimedOut;

    ConnectionTypes ConnectionType { get; }
    int ID { get; set; }
    MessageDirections Direction { get; set; }
    TimeSpan TimeStamp { get; set; }
    TimeSpan TimeInterval { get; }
    double Frequency { get; }
    int RxCount { get; }
    int TxCount { get; }
    byte[] Bytes { get; }
    int Length { get; set; }

    /// <summary>
    /// Takes a slice of a larger buffer, starting at offset and running for length bytes, instead
    /// of a whole array.
    /// </summary>
    void UpdateData(byte[] data, int offset, int length);
    void ResetCounters();
    void SetTimeout(int timeout, bool autoReset = false);
}
