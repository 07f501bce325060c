/*
 * A device talks to its hardware through this comms layer, which connects, searches and
 * disconnects, sends messages directly or through queues, and receives messages back. Queues and
 * deadlines are addressed by an integer port number.
 */
using Valvario.Common;


namespace CyreZa.Core;

/// <summary>
/// Comms interface used by a device to communicate with its hardware.
/// </summary>
public interface IDeviceComms
{
    #region Attributes

    IDevice ParentDevice { get; }

    DateTime ConnectedDateTime { get; set; }

    ConnectionStatuses ConnectionStatus { get; set; }

    ConnectionTypes ConnectionType { get; }

    TimeSpan UpTime { get; }

    int BaudRate { get; set; }

    float RxFrequency { get; }

    float TxFrequency { get; }

    #endregion


    #region Methods

    void ConnectToDevice(int timeout = 0);

    void DisconnectFromDevice();

    void SearchForDevice(int timeout = 0);

    void SendMessage(ICommsData message);

    /// <summary>
    /// Returns whether the message was queued; replyExpected defaults to false.
    /// </summary>
    bool EnqueueMessage(string label, int port, ICommsData message, bool replyExpected = false);

    void FlushMessageQueue(int port);

    /// <summary>
    /// The plural form takes no port, unlike FlushMessageQueue.
    /// </summary>
    void FlushMessageQueues();

    void SetMaxQueueLength(int port, int length);

    bool OnNewMessageReceived(ICommsData message);

    bool SetDeadline(int port, SerialDeadlineInfo deadline);

    bool ClearDeadline(int port, SerialDeadlineInfo deadline);

    #endregion
}
