/*
 * Holds the connection state, uptime timing and shared notifications common to device transports,
 * and leaves sending, queueing and deadlines to subclasses. Changes to ConnectionStatus drive a
 * stopwatch: entering Connected restarts it and stamps the connection time, and any other status
 * stops it. ConnectToDevice and DisconnectFromDevice set the status first and then raise static
 * events, so the elapsed seconds they report already reflect the change.
 */
using Valvario.Common;
using Prism.Mvvm;
using System;
using System.Diagnostics;

namespace CyreZa.Core
{
    public abstract class DeviceCommsBase : BindableBase, IDeviceComms
    {
        #region Events

        /// <summary>
        /// These events are static, so one subscription hears every device of every transport;
        /// handlers must use the device in the args to tell them apart.
        /// </summary>
        public static event EventHandler<DeviceCommsEventArgs>? DeviceConnected;
        public static event EventHandler<DeviceCommsEventArgs>? DeviceDisconnected;
        public static event EventHandler<DeviceCommsEventArgs>? SearchingForDevice;

        #endregion

        #region Properties
        public IDevice ParentDevice { get; private set; }

        public ConnectionStatuses ConnectionStatus
        {
            get => _connectionStatus;
            set
            {
                // The body runs only when the value actually changes, so calling ConnectToDevice
                // twice does not restart the stopwatch or move the connected time.
                if (SetProperty(ref _connectionStatus, value))
                {
                    Factory.Logger.Log($"Device Comms Connection Changed: {_connectionStatus}",
                                        LogLevel.Debug);
                    if (_connectionStatus == ConnectionStatuses.Connected)
                    {
                        _stopWatchComms.Restart();
                        _connectedDateTime = DateTime.Now;
                    }
                    else
                    {
                        _stopWatchComms.Stop();
                    }
                }
            }
        }

        protected ConnectionStatuses _connectionStatus;

        public DateTime ConnectedDateTime
        {
            get => _connectedDateTime;
            set => SetProperty(ref _connectedDateTime, value);
        }

        protected DateTime _connectedDateTime;

        protected Stopwatch _stopWatchComms;

        public TimeSpan UpTime
        {
            get
            {
                if (ConnectionStatus == ConnectionStatuses.Connected)
                {
                    return _stopWatchComms.Elapsed;
                }
                else
                {
                    // Reports zero whenever the status is not Connected, even though the stopped
                    // stopwatch still holds the last session's duration.
                    return TimeSpan.FromSeconds(0);
                }
            }
        }

        public static bool CanStreamUpdates { get; set; }

        public virtual int BaudRate { get; set; } = 0;
        public float RxFrequency => _rxFrequency;
        public float TxFrequency => _txFrequency;

        protected float _rxFrequency = 0;
        protected float _txFrequency = 0;
        protected float _lastRx = 0;
        protected float _lastTx = 0;
        protected int _rxCount = 0;
        protected int _txCount = 0;
        protected int _rxPerSecond = 0;
        protected int _txPerSecond = 0;

        protected CommsMessageQueue _messageQueue;
        public abstract ConnectionTypes ConnectionType { get; }

        public abstract void SendMessage(ICommsData message);
        public abstract bool EnqueueMessage(string label, int port, ICommsData message, bool replyExpected = false);
        public abstract void FlushMessageQueue(int port);
        public abstract void FlushMessageQueues();
        public abstract bool OnNewMessageReceived(ICommsData message);
        public abstract void SetMaxQueueLength(int port, int length);
        public abstract bool SetDeadline(int port, SerialDeadlineInfo deadline);
        public abstract bool ClearDeadline(int port, SerialDeadlineInfo deadline);

        #endregion

        #region Implementation

        protected DeviceCommsBase(IDevice parent)
        {
            // The flag is static and every new instance resets it, so constructing any comms
            // object turns streaming off for all of them.
            CanStreamUpdates = false;
            ParentDevice = parent;

            _stopWatchComms = new Stopwatch();
        }

        public virtual void SearchForDevice(int timeout = 0)
        {
            SearchingForDevice?.Invoke(this,
                new DeviceCommsEventArgs(ParentDevice, 0, default));
        }

        public virtual void ConnectToDevice(int timeout = 0)
        {
            ConnectionStatus = ConnectionStatuses.Connected;

            // Elapsed is read after the restart, so it is near zero here. On disconnect the
            // stopwatch has just been stopped, so after a 90-second session that event carries
            // about 90.
            DeviceConnected?.Invoke(this,
                new DeviceCommsEventArgs(ParentDevice,
                                         _stopWatchComms.Elapsed.TotalSeconds,
                                         default));
        }
        public virtual void DisconnectFromDevice()
        {
            ConnectionStatus = ConnectionStatuses.Disconnected;

            DeviceDisconnected?.Invoke(this,
                new DeviceCommsEventArgs(ParentDevice,
                                         _stopWatchComms.Elapsed.TotalSeconds,
                                         default));
        }

        #endregion
    }
}
