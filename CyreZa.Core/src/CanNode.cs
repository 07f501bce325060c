/*
 * Holds a node's CAN messages in a list guarded by one lock and routes each incoming frame to the
 * first message that accepts it.
 */
using Valvario.CAN;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreZa.Core
{
    public class CanNode : ICanNode
    {
        private string _label;
        private int _id;
        private List<ICanMessage> _messages;

        public string Label { get => _label; set => _label = value; }
        public int ID { get => _id; set => _id = value; }
        public IReadOnlyCollection<ICanMessage> Messages => _messages.AsReadOnly();

        //Lock
        private readonly object messagesLock = new();


        public CanNode()
        {
            _messages = new List<ICanMessage>();
        }

        public void AddMessage(ICanMessage message)
        {
            var existing = FindMessageByID(message.ID);
            // A message with the same ID and direction as an existing one is ignored, but the same
            // ID with another direction is added. The Contains check also drops a repeat of the
            // same instance.
            if (existing != null && existing.Direction == message.Direction) return;

            lock (messagesLock)
            {
                if (!_messages.Contains(message)) _messages.Add(message);
            }
        }
        public void RemoveMessage(ICanMessage message)
        {
            lock (messagesLock)
            {
                if (_messages.Contains(message)) _messages.Remove(message);
            }
        }
        public void ClearMessages()
        {
            lock (messagesLock)
            {
                _messages.Clear();
            }
        }

        public ICanMessage FindMessageByID(int id)
        {
            ICanMessage ret = null;
            lock (messagesLock)
            {
                // Returns the first message with that ID, or null when none matches.
                ret = _messages.Find(x => x.ID == id);
            }
            return ret;
        }

        public bool ReceiveNodeMessage(ICanData message)
        {
            bool received = false;
            lock (messagesLock)
            {
                foreach (ICanMessage msg in Messages)
                {
                    // Stops at the first message whose Update accepts the frame. The read-only
                    // Messages view wraps the same list, so it is iterated under the lock.
                    if (msg.Update(message))
                    {
                        received = true;
                        break;
                    }
                }
            }
            return received;
        }

    }
}
