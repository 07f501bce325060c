/*
 * Pooled description of one outgoing message: its port, reply expectations, timeout and retry
 * count. Items come from RentAndFill and go back through Return. OnReturned releases the contained
 * message to its own pool and resets the fields.
 */
using Valvario.Common;
using Valvario.Common.Utils;
using System;

namespace CyreZa.Core
{
    public class MessageQueueItem : IPoolObject
    {
        public string? Label { get; set; }
        public int Port { get; set; }
        public ICommsData? Message { get; set; }
        public Action<ICommsData>? Callback { get; set; }
        public int Retries { get; set; }
        public TimeSpan SentTime { get; set; }
        public bool ReplyExpected { get; set; }
        public int Timeout { get; set; } = 100; //ms
        public int ReplyLength { get; set; } = -1;

        public static readonly ObjectPool<MessageQueueItem> Pool = ObjectPool<MessageQueueItem>.GetInstance();

        public MessageQueueItem() { }

        public void OnRented()
        {

        }

        public void OnReturned()
        {
            // Returning an item also returns its message, so neither may be used afterwards. Only
            // PraetorCommsData and SerialCommsData are handled; any other non-null message throws
            // before the fields are reset.
            if (Message is PraetorCommsData praetorCommsData)
                PraetorCommsData.Return(praetorCommsData);
            else if (Message is SerialCommsData serialCommsData)
                SerialCommsData.Return(serialCommsData);
            else if (Message != null)
                throw new NotImplementedException("Object return not implemented!");

            Label = null;
            Message = null;
            Port = 0;
            Callback = null;
            ReplyExpected = false;
            ReplyLength = -1;
            // The reset values for Timeout and ReplyLength match the property initialisers.
            Timeout = 100;
            Retries = 0;
        }

        public static MessageQueueItem? RentAndFill(string label, int port, ICommsData message, bool replyExpected = false,
                                                    Action<ICommsData>? callback = null, int replyLength = -1,
                                                    int timeout = 100, int retries = 0)
        {
            // A null message, or a rent that fails, yields null rather than an item.
            if (message == null)
                return null;

            if (Pool.Rent(out var item))
            {
                item.Label = label;
                item.Port = port;
                item.Message = message;
                item.ReplyExpected = replyExpected;
                item.Callback = callback;
                item.ReplyLength = replyLength;
                item.Timeout = timeout;
                item.Retries = retries;
                return item;
            }
            return null;
        }

        public static bool Return(MessageQueueItem item)
        {
            return Pool.Return(item);
        }
    }
}
