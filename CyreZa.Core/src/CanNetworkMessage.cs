/*
 * Stands for one CAN id in the tree: its sub-items are signals, and it keeps a frame object that
 * receives each matching frame. On a frame with its id, it creates the frame object if needed. If
 * it has no signals yet, it adds one byte signal per data byte. It then passes the frame to every
 * signal and updates the stored frame. Id and direction come from code or XML and are saved
 * through the attribute hook.
 */
using Valvario.CAN;
using Valvario.Common;

using System.Xml;
using System.Xml.Serialization;

namespace CyreZa.Core
{
    public class CanNetworkMessage : CanNetworkItemBase, ICanNetworkItem
    {
        /// <summary>
        /// Shared by all messages. An unnamed message takes the value before it is incremented, so
        /// the first is "Message 0".
        /// </summary>
        private static int _messagesCount = 0;

        private int _messageId = -1;

        private ICanMessage? _canMessage;

        public int MessageId
        {
            get => _messageId;
            set
            {
                if (SetProperty(ref _messageId, value))
                {
                    // A new id creates the frame object on first use and stamps it with the id,
                    // always as a receive frame.
                    _canMessage ??= new CANFrameNormal();

                    _canMessage.ID = _messageId;
                    _canMessage.Direction = MessageDirections.Receive;
                }
            }
        }

        public override string TreeLabel => HeaderFull;

        /// <summary>
        /// For example "Speed [256]"; filtering matches against this text.
        /// </summary>
        public override string HeaderFull => $"{Label} [{MessageId}]";

        public MessageDirections Direction { get; set; }

        public ICanMessage? CanMessage => _canMessage;

        public override string IconString => "\uF2BB";

        public override string IconColour => "#FF0080FF";

        public CanNetworkMessage(string label = "") : base(CanNetworkItemTypes.Message, label)
        {
            if (label == "")
            {
                label = $"Message {_messagesCount}";

            }

            Label = label;

            _messagesCount++;
        }

        public CanNetworkMessage(XmlNode node, ICanNetwork parentNetwork) : base(CanNetworkItemTypes.Message, node, parentNetwork)
        {
            _messagesCount++;

            MessageId = node.AttributeToInt("CanId", -1);
            Direction = node.AttributeToEnum("Direction", MessageDirections.Receive);
        }

        public void AddSignal(CanNetworkSignal signal, ICanNetwork parentNetwork)
        {
            if (AddItem(signal, parentNetwork))
            {
                // The signal is bound to this message's frame only when it was attached and the
                // frame exists.
                if (_canMessage != null)
                {
                    signal.SetCanMessage(_canMessage);
                }
            }
        }

        public void DeleteSignal(CanNetworkSignal signal)
        {
            RemoveItem(signal);
        }

        public override bool AcceptsSubItemsOfType(CanNetworkItemTypes itemType)
        {
            if (itemType == CanNetworkItemTypes.Signal)
            {
                return true;
            }

            return false;
        }

        public void CreateDefaultSignals(int dlc = 8)
        {
            if (CanNetwork.AutoCreateMessageSignals)
            {
                // For MessageId 256 and dlc 2, this adds "Byte 0" and "Byte 1" with start bits 0
                // and 8, each with its own new frame carrying id 256. AddItem needs a parent
                // network, so a message not under one gets no signals.
                for (var i = 0; i < dlc; i++)
                {
                    var label = $"Byte {i}";
                    var runtimeLabel = $"Message_{MessageId}_{label.RemoveSpecialCharacters()}";

                    var canSignal = new CanNetworkSignal(label, runtimeLabel)
                    {
                        SignalName = label,
                        CanId = MessageId,
                        StartBit = i * 8,
                    };
                    canSignal.SetCanMessage(new CANFrameNormal() { ID = canSignal.CanId });
                    AddItem(canSignal, ParentNetwork);
                }
            }
        }

        public override bool OnNewCanMessage(ICanData message)
        {
            if (message.Id == MessageId)
            {
                if (_canMessage is null)
                {
                    // Normally the MessageId setter has already created it.
                    _canMessage = CANFrameBase.CreateFrom(message);
                }

                // With AutoCreateMessageSignals off, the count stays 0, so this runs again on
                // every matching frame.
                if (SubItems.Count == 0)
                {
                    CreateDefaultSignals(message.Dlc);
                }

                foreach (var subItem in SubItems)
                {
                    (subItem as CanNetworkSignal)?.OnNewCanMessage(message);
                }

                // The result is whatever the frame's Update reports.
                return _canMessage?.Update(message) ?? false;
            }

            return false;
        }

        protected override void WriteAdditionCanNetworkDataToXML(ref XmlWriter xmlWriter)
        {
            // Read back by the XML constructor, which defaults to -1 and Receive.
            xmlWriter.WriteAttributeString("CanId", MessageId.ToString());
            xmlWriter.WriteAttributeString("Direction", Direction.ToString());
        }
    }
}
