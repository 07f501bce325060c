using Valvario.CAN;


namespace CyreZa.Core;

/// <summary>
/// A CAN node with its collection of messages.
/// </summary>
public interface ICanNode
{
    #region Attributes

    /// <summary>
    /// Node identifier on the CAN bus.
    /// </summary>
    int ID { get; set; }

    string Label { get; set; }

    IReadOnlyCollection<ICanMessage> Messages { get; }

    #endregion


    #region Methods

    /// <summary>
    /// The bool result reports whether the node handled the message.
    /// </summary>
    bool ReceiveNodeMessage(ICanData message);

    void AddMessage(ICanMessage message);

    void RemoveMessage(ICanMessage message);

    void ClearMessages();

    /// <summary>
    /// Finds a message by its CAN ID.
    /// </summary>
    ICanMessage FindMessageByID(int id);

    #endregion
}
