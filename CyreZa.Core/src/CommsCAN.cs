/*
 * Provides device communications over the application's shared CAN interface. CAN traffic has no
 * queue or deadlines here, so enqueued messages are sent at once and received frames go straight
 * to the attached node. The listening flag is set by search and connect and cleared by disconnect.
 * Gateway calls go to Factory.AppController.CanInterface and do nothing, or report disconnected or
 * false, when it is null.
 */
using Valvario.CAN;
using Valvario.Common;
using System;
using System.Linq;

namespace CyreZa.Core
{
    public class CommsCAN : DeviceCommsBase
    {
        protected CanInterfaceConfig _gatewayConfigBackup;
        private bool _listening;
        private ICanNode _node;

        public override ConnectionTypes ConnectionType => ConnectionTypes.CAN;
        public bool Listening => _listening;
        public CanInterfaceStatus GatewayInterfaceStatus 
        { 
            get
            {
                if (Factory.AppController.CanInterface is null) return CanInterfaceStatus.Disconnected;
                return Factory.AppController.CanInterface.Status;
            }
        }
        public ICanNode Node { get => _node; set => _node = value; }

        public CommsCAN(IDevice device) : base(device)
        {
            _listening = false;
        }

        public bool ConnectGateway()
        {
            return Factory.AppController.CanInterface?.Connect() ?? false;
        }

        public void DisconnectGateway()
        {
            Factory.AppController.CanInterface?.Disconnect();
        }

        public CanInterfaceConfig GatewayConfig => Factory.ValvarioCanInterface.Config;

        public void SetGatewayConfig(CanInterfaceConfig config)
        {
			try
			{
                // Runs on the dispatcher and waits for it. Failures are logged, not rethrown.
                Factory.RunDispatcherActionAndWait(() => { Factory.AppController.CanInterface?.SetConfig(config); });
			}
			catch (Exception e)
			{
				Factory.Logger.Log(e, "Failed to set CAN gateway config");
			}
		}

        public ICanMessage FindNodeMessage(int id)
        {
            return Node?.FindMessageByID(id);
        }

        public override void SearchForDevice(int timeout = 0)
        {
            _listening = true;
            base.SearchForDevice(timeout);
        }

        public override void ConnectToDevice(int timeout = 0)
        {
            // Does nothing at Connected or any later status, so this relies on the status enum's
            // order.
            if (ConnectionStatus >= ConnectionStatuses.Connected) return;

            Factory.Logger.Log("Connecting to Device via CAN: " + ParentDevice?.Name, LogLevel.Informative);

            _listening = true;
            base.ConnectToDevice(timeout);
        }

        public override void DisconnectFromDevice()
        {
            if (ConnectionStatus <= ConnectionStatuses.HandShaking) return;

            Factory.Logger.Log("Disconnecting from CAN Device: " + ParentDevice?.Name, LogLevel.Informative);
            // The saved gateway config is restored before listening stops and the base
            // disconnects.
            if (_gatewayConfigBackup is not null) SetGatewayConfig(_gatewayConfigBackup);
            _listening = false;
            base.DisconnectFromDevice();
        }


        public override void SendMessage(ICommsData message)
        {
			try
			{
				Factory.AppController.CanInterface?.SendCanMessage(message as ICanData);
			}
			catch (Exception ex)
			{
                Factory.Logger.Log(ex, $"Error sending CAN message to device. ID: {message.Id}.");
			}
        }
        public void SendMessage(ICanMessage message)
        {
            try
            {
                // FD and classic frames use different senders. The extended flag comes from the
                // message's identifier type.
                if (message.IsCanFd)
                {
                    CanDataFd.SendFrame(Factory.AppController.CanInterface, message.ID, message.DLC, message.Bytes, message.IdType == CanIdentifierTypes.Extended);
                }
                else
                {
                    CanDataStd.SendFrame(Factory.AppController.CanInterface, message.ID, message.DLC, message.Bytes, message.IdType == CanIdentifierTypes.Extended);
                }
                
            }
            catch (Exception ex)
            {
                Factory.Logger.Log(ex, $"Error sending CAN message to device. ID: {message.ID}.");
            }
        }

        /// <summary>
        /// CAN frames are not queued: the message is sent at once. Replies are matched by the
        /// device's own CAN subscribers, not by the comms.
        /// </summary>
        public override bool EnqueueMessage(string label, int port, ICommsData message, bool replyExpected = false)
        {
            if (message is null)
            {
                return false;
            }

            // Returns true once handed to SendMessage, even if sending then fails, since send
            // errors are only logged.
            SendMessage(message);
            return true;
        }

        /// <summary>
        /// Nothing to flush: CAN messages are never queued.
        /// </summary>
        public override void FlushMessageQueue(int port)
        {
        }

        public override void FlushMessageQueues()
        {
        }

        public override void SetMaxQueueLength(int port, int length)
        {
        }

        /// <summary>
        /// CAN replies are timed by the device's CAN subscribers, so comms deadlines are not
        /// accepted.
        /// </summary>
        public override bool SetDeadline(int port, SerialDeadlineInfo deadline)
        {
            return false;
        }

        public override bool ClearDeadline(int port, SerialDeadlineInfo deadline)
        {
            return false;
        }

        public override bool OnNewMessageReceived(ICommsData message)
        {
            // Without a node, received frames are not consumed. True means one of the node's
            // messages accepted the frame.
            if (Node is null) return false;
            return Node.ReceiveNodeMessage(message as ICanData);
        }
    }
}
