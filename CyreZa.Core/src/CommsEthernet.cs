/*
 * Manages a set of TCP client connections for one device, keyed only by port number. Ports are
 * added and removed at runtime. While a port is attached, its connection and message events are
 * routed back through this instance, so subscribers see traffic from every port through one set of
 * events, with the port's own sender passed on. Sending, queueing, deadlines and queue limits are
 * looked up by port number and handed to the matching client; a lookup for an unknown port does
 * nothing or returns false. Disconnecting calls Disconnect on every port before the base class
 * marks the device disconnected.
 */
using Valvario.Common;
using CyreZa.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace CyreZa.Core
{
    /// <summary>
    /// <see cref="DeviceCommsBase"/> implementation for <see cref="ConnectionTypes.Ethernet"/>.
    /// </summary>
    public class CommsEthernet : DeviceCommsBase
    {
        #region Events

        /// <summary>
        /// Triggered when a new buffer is received but before any message is parsed.
        /// </summary>
        public event EventHandler<SerialEventArgs>? PreviewMessageReceived;

        /// <summary>
        /// Triggered when a valid message is received and assembled.
        /// </summary>
        public event EventHandler<SerialEventArgs>? MessageReceived;

        /// <summary>
        /// Triggered when an invalid message is received and fails parsing or is rejected from filters.
        /// </summary>
        public event EventHandler<SerialEventArgs>? MessageReceiveError;

        #endregion

        #region Properties

        /// <summary>
        /// Type of device communications.
        /// </summary>
        public override ConnectionTypes ConnectionType => ConnectionTypes.Ethernet;

        /// <summary>
        /// Dictionary of ports by protocol key, providing access and control over them.
        /// </summary>
        public IReadOnlyDictionary<int, EthernetTcpClient> Ports => _tcpPorts;
        /// <summary>
        /// Keyed by port number alone, so two endpoints on different addresses but the same port
        /// number cannot both be held.
        /// </summary>
        private readonly Dictionary<int, EthernetTcpClient> _tcpPorts;

        /// <summary>
        /// This value is copied into a client only when AddPort creates it, so changing it
        /// afterwards leaves already-added ports with their old header length; set it before adding
        /// ports.
        /// </summary>
        public int MessageHeaderLength
        {
            get => _messageHeaderLength;
            set => _messageHeaderLength = value;
        }
        private int _messageHeaderLength;
        #endregion

        #region Implementation

        /// <summary>
        /// Initialises a new instance for the specified device.
        /// </summary>
        public CommsEthernet(IDevice device) : base(device)
        {
            _tcpPorts = new Dictionary<int, EthernetTcpClient>();
        }
        /// <summary>
        /// Dtor.
        /// </summary>
        ~CommsEthernet()
        {
            // The finalizer disconnects every port and updates the base connection status, which
            // also raises the static disconnect event.
            DisconnectFromDevice();
        }

        /// <summary>
        /// Adds an Ethernet port using the specified ip address and port number.
        /// </summary>
        public bool AddPort(string ipAddress, int port, string? ipAlias = default, string? portAlias = default)
        {
            // A secondary application instance never gets ports, so every later lookup in that
            // instance finds nothing.
            if (Factory.AppController.IsSecondaryInstance)
                return false;

            // A duplicate port number is rejected without replacing or updating the existing
            // client, even if the address differs.
            if (_tcpPorts.ContainsKey(port))
                return false;

            EthernetTcpClient newPort = new EthernetTcpClient(ipAddress, port, ipAlias, portAlias);
            newPort.MessageHeaderLength = MessageHeaderLength;
            _tcpPorts.Add(port, newPort);

            // Handlers are attached after the client is stored, and RemovePort detaches the same
            // five. Keep the two lists in step, or a removed client keeps calling into this
            // instance.
            newPort.PortConnected += OnPortConnected;
            newPort.PortDisconnected += OnPortDisconnected;
            newPort.PreviewMessageReceived += OnTcpMessagePreview;
            newPort.MessageReceived += OnTcpMessageReceived;
            newPort.MessageReceiveError += OnTcpMessageReceiveError;

            return true;
        }

        /// <summary>
        /// Removes an Ethernet port with the specified port number if it exists.
        /// </summary>
        public bool RemovePort(int port)
        {
            if (_tcpPorts.ContainsKey(port))
            {
                // Handlers are detached before removal so the client stops forwarding events here;
                // the client is not disconnected by this method.
                var existing = _tcpPorts.GetValueOrDefault(port);

                if (existing is not null)
                {
                    existing.PortConnected -= OnPortConnected;
                    existing.PortDisconnected -= OnPortDisconnected;
                    existing.PreviewMessageReceived -= OnTcpMessagePreview;
                    existing.MessageReceived -= OnTcpMessageReceived;
                    existing.MessageReceiveError -= OnTcpMessageReceiveError;
                }
                _tcpPorts.Remove(port);

                return true;
            }

            return false;
        }

        public override void ConnectToDevice(int timeout = 0)
        {
            // This only marks the status Connected and raises the base event; no port is touched
            // here.
            base.ConnectToDevice(timeout);
        }

        public override void DisconnectFromDevice()
        {
            // Disconnect is called on every client first, so the base status change and event come
            // after all ports have been told to close.
            foreach (EthernetTcpClient tcpPort in _tcpPorts.Values)
            {
                tcpPort.Disconnect();
            }

            base.DisconnectFromDevice();
        }

        /// <summary>
        /// Overriding without calling base also stops the static SearchingForDevice event from
        /// being raised for Ethernet comms.
        /// </summary>
        public override void SearchForDevice(int timeout = 0)
        {
            // Not required for Eth connection since comms are connection-based
        }

        public override void SendMessage(ICommsData message)
        {
            // The message Id doubles as the port key. A message whose Id matches no port is
            // dropped without any signal, unlike the MessageQueueItem overload, which returns
            // false.
            var port = message.Id;
            var tcpPort = _tcpPorts.GetValueOrDefault(port);
            if (tcpPort is not null)
            {
                // Only the first Length bytes of the buffer are sent, which matters for pooled
                // messages whose buffer is larger than the payload.
                tcpPort.SendMessage(message.Bytes, 0, message.Length);
            }
        }
        public bool SendMessage(MessageQueueItem mqi)
        {
            // Returns false for a missing item or message, or for an unknown port; otherwise the
            // result comes from the client.
            if (mqi?.Message is null)
                return false;

            var port = mqi.Message.Id;
            var tcpPort = _tcpPorts.GetValueOrDefault(port);
            if (tcpPort is null)
                return false;

            return tcpPort.SendMessage(mqi);
        }
        public override bool EnqueueMessage(string label, int port, ICommsData message, bool replyExpected = false)
        {
            var tcpPort = _tcpPorts.GetValueOrDefault(port);

            if (tcpPort is null)
                return false;

            return tcpPort.EnqueueMessage(label, port, message, replyExpected);
        }

        public override void FlushMessageQueue(int port)
        {
            var tcpPort = _tcpPorts.GetValueOrDefault(port);

            if (tcpPort is not null)
            {
                // Flushing also disconnects the port, here and in the all-ports overload.
                tcpPort.FlushMessages();
                tcpPort.Disconnect();
            }
        }

        public override void FlushMessageQueues()
        {
            foreach (EthernetTcpClient port in _tcpPorts.Values)
            {
                port.FlushMessages();
                port.Disconnect();
            }
        }

        public override void SetMaxQueueLength(int port, int length)
        {
            foreach (var portVal in _tcpPorts)
            {
                // A port of -1 applies the length to every port, so SetMaxQueueLength(-1, 50) sets
                // 50 on all clients. An unknown port number changes nothing.
                if (port == -1 || portVal.Key == port)
                    portVal.Value.MaxMessageQueueLength = length;
            }
        }

        private void OnPortConnected(object? sender, EthernetConnectionEventArgs e)
        {
        }

        private void OnPortDisconnected(object? sender, EthernetConnectionEventArgs e)
        {
            // Only a disconnect on the device's detection port clears Discovered. Losing any other
            // port leaves discovery state alone, and parents that are not IValvarioDevice are
            // ignored.
            if (ParentDevice is IValvarioDevice device)
            {
                if (e.Port == device.DetectionPortOrId)
                {
                    device.Discovered = false;
                }
            }
        }

        public override bool OnNewMessageReceived(ICommsData message)
        {
            // Incoming data reaches subscribers through the forwarded events rather than through
            // this method.
            return false;
        }

        private void OnTcpMessageReceiveError(object? sender, SerialEventArgs e)
        {
            // The client's sender is passed through instead of this instance, so handlers can tell
            // which port raised the event.
            MessageReceiveError?.Invoke(sender, e);

            return;
        }

        private void OnTcpMessagePreview(object? sender, SerialEventArgs e)
        {
            PreviewMessageReceived?.Invoke(sender, e);
        }

        private void OnTcpMessageReceived(object? sender, SerialEventArgs e)
        {
            MessageReceived?.Invoke(sender, e);
        }

        private void OnTcpPreviewMessageReceived(object? sender, SerialEventArgs e)
        {
        }

        public override bool SetDeadline(int port, SerialDeadlineInfo deadline)
        {
            // Deadlines are kept per port; an unknown port returns false rather than throwing.
            var tcpPort = _tcpPorts.GetValueOrDefault(port);

            if (tcpPort is null)
                return false;

            return tcpPort.SetDeadline(port, deadline);
        }

        public override bool ClearDeadline(int port, SerialDeadlineInfo deadline)
        {
            var tcpPort = _tcpPorts.GetValueOrDefault(port);

            if (tcpPort is null)
                return false;

            return tcpPort.ClearDeadline(port, deadline);
        }

        #endregion

    }
}
