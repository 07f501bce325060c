using Valvario.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace CyreZa.Core
{
    /// <summary>
    /// <see cref="DeviceCommsBase"/> implementation for the USB serial (FTDI) link of a device.
    /// The port named by the "Comms/SerialPort" setting is used; without one, each opening tries
    /// the next serial port of the machine until the device answers. Messages are framed like the
    /// Ethernet link: a fixed-size header whose preview handler tells how many bytes follow.
    /// </summary>
    public class CommsFtdi : DeviceCommsBase
    {
        #region Events

        /// <summary>
        /// Triggered when a header is received, before the rest of the message is read. The
        /// handler sets DataIsValid and WaitForMoreBytes.
        /// </summary>
        public event EventHandler<SerialEventArgs>? PreviewMessageReceived;

        /// <summary>
        /// Triggered when a valid message is received and assembled.
        /// </summary>
        public event EventHandler<SerialEventArgs>? MessageReceived;

        /// <summary>
        /// Triggered when a received header is rejected; the rest of the input is discarded.
        /// </summary>
        public event EventHandler<SerialEventArgs>? MessageReceiveError;

        #endregion

        #region Properties

        public override ConnectionTypes ConnectionType => ConnectionTypes.USB;

        /// <summary>
        /// USB description of the device; kept for logging, since serial port names carry none.
        /// </summary>
        public string SearchDescription { get; }

        public override int BaudRate
        {
            get => _baudRate;
            set
            {
                _baudRate = value;
                lock (_portLock)
                {
                    if (_port?.IsOpen == true)
                    {
                        _port.BaudRate = value;
                    }
                }
            }
        }

        /// <summary>
        /// Largest message, header included, that can be received.
        /// </summary>
        public int BufferSize
        {
            get => _rxBuffer.Length;
            set => _rxBuffer = new byte[Math.Max(1, value)];
        }

        public int MessageHeaderSize { get; set; }

        /// <summary>
        /// Name of the open port, or null while closed.
        /// </summary>
        public string? PortName => _port?.PortName;

        #endregion

        #region Fields

        private const int READ_TIMEOUT = 50;
        private const int WRITE_TIMEOUT = 500;

        private readonly SerialEventArgs _rxEventArgs = new SerialEventArgs();
        private readonly object _portLock = new object();
        private readonly ConcurrentDictionary<string, SerialDeadlineInfo> _deadlines = new();
        private readonly List<string> _expiredDeadlines = new List<string>(8);

        private byte[] _rxBuffer = new byte[512];
        private int _baudRate = 115200;
        private int _nextPortIndex;
        private SerialPort? _port;
        private Thread? _readThread;

        #endregion

        #region Implementation

        public CommsFtdi(IDevice device, string searchDescription) : base(device)
        {
            SearchDescription = searchDescription;
        }

        ~CommsFtdi()
        {
            ClosePort();
        }

        public override void DisconnectFromDevice()
        {
            ClosePort();
            base.DisconnectFromDevice();
        }

        public override void SendMessage(ICommsData message)
        {
            if (message != null)
            {
                Write(message.Bytes, message.Length);
            }
        }

        /// <summary>
        /// Serial messages are written at once rather than queued. Returns false when no port
        /// could be opened or the write failed.
        /// </summary>
        public override bool EnqueueMessage(string label, int port, ICommsData message, bool replyExpected = false)
        {
            if (message == null)
            {
                return false;
            }

            return Write(message.Bytes, message.Length);
        }

        /// <summary>
        /// Like the Ethernet link, flushing drops pending data and closes the port; the next
        /// message opens it again (or the next candidate port).
        /// </summary>
        public override void FlushMessageQueue(int port)
        {
            ClosePort();
        }

        public override void FlushMessageQueues()
        {
            ClosePort();
        }

        /// <summary>
        /// Nothing is queued on the serial link.
        /// </summary>
        public override void SetMaxQueueLength(int port, int length)
        {
        }

        public override bool OnNewMessageReceived(ICommsData message)
        {
            return false;
        }

        /// <summary>
        /// Deadlines are keyed by name; the read thread calls back the ones that expire.
        /// </summary>
        public override bool SetDeadline(int port, SerialDeadlineInfo deadline)
        {
            return _deadlines.TryAdd(deadline.Name, deadline);
        }

        public override bool ClearDeadline(int port, SerialDeadlineInfo deadline)
        {
            return _deadlines.TryRemove(deadline.Name, out _);
        }

        private bool Write(byte[] data, int length)
        {
            lock (_portLock)
            {
                if (!OpenPort())
                {
                    return false;
                }

                try
                {
                    _port!.Write(data, 0, length);
                    return true;
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
                {
                    Factory.Logger.Log($"USB: write to {_port?.PortName} failed: {ex.Message}", LogLevel.Debug);
                }
            }

            ClosePort();
            return false;
        }

        /// <summary>
        /// Opens the configured port, or the next candidate port, and starts the read thread.
        /// Called with the port lock held.
        /// </summary>
        private bool OpenPort()
        {
            if (_port?.IsOpen == true)
            {
                return true;
            }

            if (Factory.AppController?.IsSecondaryInstance == true)
            {
                return false;
            }

            string portName = AppConfig.Read("Comms", "SerialPort", "");

            if (!portName.HasData())
            {
                string[] portNames = SerialPort.GetPortNames();

                if (portNames.Length == 0)
                {
                    return false;
                }

                portName = portNames[_nextPortIndex++ % portNames.Length];
            }

            try
            {
                _port = new SerialPort(portName, BaudRate)
                {
                    ReadTimeout = READ_TIMEOUT,
                    WriteTimeout = WRITE_TIMEOUT
                };
                _port.Open();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                Factory.Logger.Log($"USB: cannot open {portName} for {SearchDescription}: {ex.Message}", LogLevel.Debug);
                _port?.Dispose();
                _port = null;
                return false;
            }

            _readThread = new Thread(ReadThread) { Name = $"USB Read: {portName}", IsBackground = true };
            _readThread.Start(_port);

            return true;
        }

        private void ClosePort()
        {
            SerialPort? port;

            lock (_portLock)
            {
                port = _port;
                _port = null;
            }

            try
            {
                port?.Close();
            }
            catch (IOException)
            {
                // The device was unplugged; the port is gone either way.
            }
        }

        private void ReadThread(object? state)
        {
            var port = (SerialPort)state!;

            while (ReferenceEquals(port, _port) && port.IsOpen)
            {
                try
                {
                    ReadMessage(port);
                }
                catch (TimeoutException)
                {
                    // No message yet.
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
                {
                    break;
                }

                CheckForExpiredDeadlines();
            }
        }

        /// <summary>
        /// Reads one message: the header, then as many bytes as the preview handler asks for.
        /// </summary>
        private void ReadMessage(SerialPort port)
        {
            int headerLength = MessageHeaderSize > 0 ? Math.Min(MessageHeaderSize, _rxBuffer.Length) : 1;

            ReadExactly(port, 0, headerLength);

            _rxEventArgs.Init(0, _rxBuffer, 0, headerLength, true);
            PreviewMessageReceived?.Invoke(this, _rxEventArgs);

            int bodyLength = _rxEventArgs.WaitForMoreBytes;

            if (!_rxEventArgs.DataIsValid || bodyLength < 0 || bodyLength > _rxBuffer.Length - headerLength)
            {
                // Resynchronise on the next header.
                port.DiscardInBuffer();
                _rxEventArgs.Init(0, _rxBuffer, 0, headerLength, false);
                MessageReceiveError?.Invoke(this, _rxEventArgs);
                return;
            }

            ReadExactly(port, headerLength, bodyLength);

            _rxEventArgs.Init(0, _rxBuffer, 0, headerLength + bodyLength, true);
            MessageReceived?.Invoke(this, _rxEventArgs);
        }

        private void ReadExactly(SerialPort port, int offset, int count)
        {
            while (count > 0)
            {
                int read = port.Read(_rxBuffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        private void CheckForExpiredDeadlines()
        {
            if (_deadlines.IsEmpty)
            {
                return;
            }

            var now = Factory.AppController.ElapsedMilliseconds;

            foreach (var deadline in _deadlines)
            {
                if (deadline.Value.ExpiryTime > 0 && now >= deadline.Value.ExpiryTime)
                {
                    deadline.Value.CallBack?.Invoke(deadline.Value);
                    deadline.Value.Timeout = 0;
                    _expiredDeadlines.Add(deadline.Key);
                }
            }

            foreach (var key in _expiredDeadlines)
            {
                _deadlines.TryRemove(key, out _);
            }

            _expiredDeadlines.Clear();
        }

        #endregion
    }
}
