using Valvario.Common;
using Valvario.CAN;
using Prism.Events;

namespace CyreZa.Core;

/// <summary>
/// Publishes that a CAN message has been received.
/// </summary>
public class NewCanMessageEvent : PubSubEvent<ICanMessage> { }

/// <summary>
/// Publishes that a CAN frame has been logged.
/// </summary>
public class NewLoggedCanFrameEvent : PubSubEvent<ILoggedCanFrame> { }

/// <summary>
/// Publishes that a list of CAN messages has been received.
/// </summary>
public class NewCanMessagesEvent : PubSubEvent<CommsMessageEventArgs> { }
