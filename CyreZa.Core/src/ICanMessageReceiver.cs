using Valvario.Common;
using Valvario.CAN;


namespace CyreZa.Core;

/// <summary>
/// Each callback returns a bool that reports whether the receiver took the notification.
/// </summary>
public interface ICanMessageReceiver
{
    /// <summary>
    /// Notifies whether the receiver has received new CAN messages configured in its display filttering.
    /// </summary>
    bool OnNewCanMessages(CommsMessageEventArgs e);

    /// <summary>
    /// Notifies whether the receiver has received a new CAN message.
    /// </summary>
    bool OnNewCanMessage(ICanMessage message);

    /// <summary>
    /// Notifies whether the receiver has received a new logged CAN frame.
    /// </summary>
    bool OnNewLoggedCanFrame(ILoggedCanFrame frame);
}
