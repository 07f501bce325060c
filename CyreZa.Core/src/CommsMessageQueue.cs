/*
 * Provides a thread-safe send queue; items that carry a callback move to a receive queue when
 * dequeued for sending.
 */
using System;
using System.Collections.Concurrent;

namespace CyreZa.Core
{
    public class CommsMessageQueue
    {
        //Queues
        private readonly ConcurrentQueue<MessageQueueItem> _messageQueueTx = new();
        private readonly ConcurrentQueue<MessageQueueItem> _messageQueueRx = new();

        public event EventHandler NewMessageAdded;

        public CommsMessageQueue()
        {
            
        }

        /// <summary>
        /// Adds a message to the comms send queue
        /// </summary>
        /// <param name="message"></param>
        public void EnqueueMessage(MessageQueueItem message)
        {
            _messageQueueTx.Enqueue(message);

            // Raised after every enqueue, with null event args, so a listener can start draining.
            NewMessageAdded?.Invoke(this, null);
        }

        public MessageQueueItem GetNextMessageToSend()
        {
	        if (_messageQueueTx.TryDequeue(out var messageData))
	        {
		        // Only items with a callback are kept in the receive queue after sending.
		        if (messageData.Callback is not null) _messageQueueRx.Enqueue(messageData);

		        return messageData;
	        }

	        return null;
        }

    }
}
