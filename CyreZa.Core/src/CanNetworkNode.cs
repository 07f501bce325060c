/*
 * Groups messages under a node and passes each frame to them until one handles it. A node built as
 * the default node also creates a message for any frame that none of its messages handled, which
 * is how a network's catch-all node collects unknown ids. AddMessage ignores a message whose id
 * and direction both match one already held.
 */
using Valvario.CAN;
using Valvario.Common;

using System.Xml;
using System.Xml.Serialization;

namespace CyreZa.Core
{
    public class CanNetworkNode : CanNetworkItemBase, ICanNetworkNode
    {
        private static int _nodesCount = 0;

        /// <summary>
        /// Set only by the label constructor; nodes loaded from XML are never default nodes.
        /// </summary>
        private readonly bool _isDefaultNode = false;

        public bool IsDefaultNode => _isDefaultNode;

        /// <summary>
        /// Reads and writes the shared _id field, which these constructors do not assign.
        /// </summary>
        public int ID
        {
            get => _id;
            set
            {
                _id = value;
            }
        }

        public override string IconString => "\uF2DB";

        public override string IconColour => "#FFADFF2F";

        public CanNetworkNode(string label = "", bool isDefaultNode = false) : base(CanNetworkItemTypes.Node, label)
        {
            // An empty label becomes "Node N", where N is the count before this node, so the first
            // is "Node 0".
            if (label == "")
            {
                Label = $"Node {_nodesCount}";
            }

            _nodesCount++;
            _isDefaultNode = isDefaultNode;
        }

        public CanNetworkNode(XmlNode node, ICanNetwork parentNetwork) : base(CanNetworkItemTypes.Node, node, parentNetwork)
        {
            _nodesCount++;
        }

        public void AddMessage(CanNetworkMessage message)
        {
            if (message is null)
            {
                return;
            }

            var existingMessage = FindMessageByID(message.MessageId);
            if (existingMessage != null)
            {
                // The same id with a different direction passes through to AddItem, which can
                // still reject an equal label.
                if (existingMessage?.Direction == message?.Direction)
                {
                    return;
                }
            }

            AddItem(message, ParentNetwork);
        }

        public void RemoveMessage(CanNetworkMessage message)
        {
            RemoveItem(message);
        }

        public void ClearMessages()
        {
            ClearItems();
        }

        public CanNetworkMessage? FindMessageByID(int id)
        {
            CanNetworkMessage? message = null;

            lock (_itemsLock)
            {
                foreach (var item in pSubItems)
                {
                    if (item is CanNetworkMessage msg && msg.MessageId == id)
                    {
                        message = msg;
                        break;
                    }
                }
            }

            return message;
        }

        public bool ReceiveNodeMessage(ICanData message)
        {
            var success = false;
            lock (_itemsLock)
            {
                foreach (var item in pSubItems)
                {
                    // Only messages are tried, and the first that reports success ends the loop.
                    if (item is CanNetworkMessage messageItem)
                    {
                        if (messageItem != null)
                        {
                            // only update existing messages, new messages added out with this scope
                            if (messageItem.OnNewCanMessage(message))
                            {
                                success = true;
                                break;
                            }
                        }
                    }
                }
            }
            // Runs after the lock is released. The new message is attached before it gets the
            // frame, because its default signals reach the network through this node. The method
            // still returns false for a frame that led to a new message.
            if (IsDefaultNode && !success) // can only create message if default node
            {
                var newMessage = new CanNetworkMessage($"Message {message.Id}");
                newMessage.MessageId = message.Id;
                AddMessage(newMessage);
                newMessage.OnNewCanMessage(message);
            }
            return success;
        }

        public override bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType)
        {
            if (itemType == CanNetworkItemTypes.Message)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Frames enter a node here when the network routes them.
        /// </summary>
        public override bool OnNewCanMessage(ICanData message)
        {
            return ReceiveNodeMessage(message);
        }


    }
}
