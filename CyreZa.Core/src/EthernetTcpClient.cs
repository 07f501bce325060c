/*
 * Holds one TCP connection to a fixed address and port. Every change of connection state goes
 * through SetConnectedState, which runs under _tcpLock. Connecting starts a read thread that polls
 * ReadMessage and checks deadlines, and a write thread that drains a pooled message queue. Connect
 * and disconnect events are raised on the thread pool. When MessageHeaderLength is set, a read
 * takes the header first, PreviewMessageReceived subscribers report how many more bytes follow,
 * and then the rest is read. Otherwise one read takes whatever has arrived. The receive buffer and
 * event args are reused across reads.
 */
using Valvario.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CyreZa.Core
{
    public class EthernetTcpClient
    {
        /// <summary>
        /// Reused for every receive and transmit event, so subscribers must copy data they keep
        /// beyond the handler call.
        /// </summary>
        private readonly SerialEventArgs _rxEventArgs = new SerialEventArgs();
        private readonly SerialEventArgs _txEventArgs = new SerialEventArgs();

        // Variables which tell you what the connection is doing
        private volatile bool _isConnected = false;

        /// <summary>
        /// Fixed 16 KiB receive buffer; a header-announced message must fit in it, or it is
        /// discarded.
        /// </summary>
        private byte[] _rxBuffer = new byte[BUFFER_SIZE];
        private const int BUFFER_SIZE = 1024 * 16;  // 16k

        private string _ipAddress;
        private string _ipAlias;
        private int _port;
        private string _portAlias;

        public event EventHandler<EthernetConnectionEventArgs> PortConnected;
        public event EventHandler<EthernetConnectionEventArgs> PortDisconnected;

        public event EventHandler<SerialEventArgs> PreviewMessageReceived;
        public event EventHandler<SerialEventArgs> MessageReceived;
        public event EventHandler<SerialEventArgs> MessageReceiveError;
        public event EventHandler<SerialEventArgs> MessageTransmitted;
        public event EventHandler<SerialEventArgs> MessageTransmitError;

        public string IpString => _ipAlias ?? _ipAddress;
        public string PortString => _portAlias ?? _port.ToString();

        // Store the communications port information
        int _readTimeout = 500;
        /// <summary>
        /// Changes are pushed to an existing client. A client created later by Connect does not
        /// pick up this value or ReceiveTimeout; Connect sets its own receive timeout.
        /// </summary>
        public int WriteTimeout
        {
            get => _writeTimeout;
            set
            {
                _writeTimeout = value;
                if (_tcpClient != null)
                { 
                    _tcpClient.SendTimeout = _writeTimeout;
                }
            }
        }
        int _writeTimeout = 500;

        public int ReceiveTimeout
        {
            get => _readTimeout;
            set
            {
                _readTimeout = value;
                if (_tcpClient != null)
                { 
                    _tcpClient.ReceiveTimeout = _readTimeout;
                }
            }
        }
        /// <summary>
        /// True only while the connected flag is set and a client object exists.
        /// </summary>
        public bool IsConnected => _isConnected && _tcpClient != null;
        public int BufferSize => BUFFER_SIZE;

        /// <summary>Interpacket interval (milliseconds)</summary>
        public int TcpInterval
        {
            get => _tcpInterval;
            // Kept between 1 and 2000 ms; the write thread waits at most this long between queue
            // checks when not signalled.
            set => _tcpInterval = value.LimitToRange(1, 2000);
        }

        public int PendingTxMessagesCount
        {
            get => _txQueue.Count;
        }

        /// <summary>
        /// Negative values become 0; a limit of 0 disables the queue-full check in EnqueueMessage.
        /// </summary>
        public int MaxMessageQueueLength
        {
            get => _maxMessageQueueLength;
            set
            {
                // Setting a limit greater than the current queue count empties the queue through
                // FlushMessages.
                _maxMessageQueueLength = value.LimitToRange(0, Int32.MaxValue);
                if (_maxMessageQueueLength > 0
                    && _maxMessageQueueLength > _txQueue.Count)
                {
                    FlushMessages();
                }
            }
        }

        int _messageHeaderLength = 0;
        public int MessageHeaderLength { get => _messageHeaderLength; set => _messageHeaderLength = value; }

        /// <summary>
        /// Auto-reset, so each Set wakes the write thread once for a drain pass.
        /// </summary>
        System.Threading.EventWaitHandle _txWaitHandle = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
        int _tcpInterval = 10;

        private Thread _tcpReadThread;
        private Thread _tcpWriteThread;
        private TcpClient _tcpClient;

        private readonly object _tcpLock = new object();

        private int _maxMessageQueueLength = 32;
        private readonly ConcurrentQueue<MessageQueueItem> _txQueue = new ConcurrentQueue<MessageQueueItem>();
        /// <summary>
        /// Keyed by deadline name, filled by SetDeadline and expired by the read thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, SerialDeadlineInfo> _deadlines = new ConcurrentDictionary<string, SerialDeadlineInfo>();
        /// <summary>
        /// Scratch list used by CheckForExpiredDeadlines, which only the read thread calls.
        /// </summary>
        private readonly List<string> _expiredDeadlines = new List<string>(8);

        /// <summary>
        /// Constructor for the EthernetTcpClient object.
        /// </summary>
        public EthernetTcpClient(string ipAddress, int port, string ipAlias = null, string portAlias = null)
        {
            _ipAddress = ipAddress;
            _port = port;
            _ipAlias = ipAlias;
            _portAlias = portAlias;

            // The application Exit handler is attached on the dispatcher thread, and the
            // constructor waits for that to finish.
            Factory.RunDispatcherActionAndWait(() =>
            {
                Application.Current.Exit += OnAppExit;
            });

        }

        /// <summary>
        /// Destructor for the EthernetTCP object.
        /// </summary>
        ~EthernetTcpClient()
        {
            _tcpClient?.Close();
            _tcpClient = null;
            _isConnected = false;
            _tcpReadThread = null;
            _tcpWriteThread = null;
        }

        public void DebugMessage(string message)
        {
        }

        /// <summary>
        /// Attempts to connect to the port using the current settings.
        /// </summary>
        /// <remarks>
        /// This function checks to make sure that the port is not already
        /// connected before attempting to connect.
        ///
        /// Any existing socket is closed first. If the connection does not
        /// complete within the timeout, the port is marked as disconnected.
        /// </remarks>
        public async void Connect(int timeout = 50)
        {
            // Do nothing if this is the secondary instance of the app.
            if (Factory.AppController.IsSecondaryInstance)
            {
                return;
            }

            if (IsConnected)
            {
                DebugMessage($"Already connected to {IpString}:{PortString}.");
                return;
            }

            DebugMessage($"Attempting to connect to {IpString}:{PortString}...");

            // if already open, close the socket to force recreation
            lock (_tcpLock)
            {
                _tcpClient?.Close();
                _tcpClient = null;
                _isConnected = false;
            }

            var timeSpan = TimeSpan.FromMilliseconds(timeout);
            var cancellationCompletionSource = new TaskCompletionSource<bool>();
            try
            {
                using (var cts = new CancellationTokenSource(timeSpan))
                {
                    var client = new TcpClient()
                    {
                        NoDelay = true,
                        ReceiveTimeout = 10
                    };
                    var connectTask = client.ConnectAsync(_ipAddress, _port);

                    // When the token fires after timeout ms, it completes
                    // cancellationCompletionSource. If that task wins the WhenAny race, the
                    // attempt is treated as timed out.
                    using (var _ = cts.Token.Register(() => cancellationCompletionSource.TrySetResult(true)))
                    {

                        if (connectTask != await Task.WhenAny(connectTask, cancellationCompletionSource.Task))
                        {
                            throw new OperationCanceledException(cts.Token);
                        }
                        // Awaited again so a connect failure surfaces as its exception, caught by
                        // the general handler below.
                        await connectTask;
                    }
                    lock (_tcpLock)
                    {
                        _tcpClient = client;
                        _tcpClient.ReceiveTimeout = 5;
                    }
                    // Moving to the connected state starts the read and write threads.
                    SetConnectedState(true, $"Connect to {IpString}:{PortString}");
                }
            }
            catch (OperationCanceledException)
            {
                DebugMessage($"Connection to port {PortString} timed out.");
                SetConnectedState(false);
            }
            catch (Exception ex)
            {
                DebugMessage($"Error connecting to port {PortString}: {ex.Message}");
                SetConnectedState(false);
            }
        }

        public void Disconnect()
        {
            SetConnectedState(false, "Disconnected");
        }

        /// <summary>
        /// Reads and discards any messages in the message queue.
        /// </summary>
        public void FlushMessages()
        {
            // Discard any messages to be transmitted in the queue
            while (!_txQueue.IsEmpty && _txQueue.TryDequeue(out var mqi))
            {
                MessageQueueItem.Pool.Return(mqi);
            }
            _txQueue.Clear();

            // flush the network stream
            TcpClient tcp;
            lock (_tcpLock)
            {
                tcp = _tcpClient;
            }
            tcp?.GetStream()?.Flush();
        }

        /// <summary>
        /// Attempts to send a byte array over the connected port.
        /// Returns whether the whole message was sent.
        /// </summary>
        public bool SendMessage(byte[] txData, int offset, int length, int timeout = 50)
        {
            if (!IsConnected)
            {
                Connect(timeout);
                Thread.Sleep(10);
                if (!IsConnected)
                {
                    return SetConnectedState(false, $"Port {PortString} not connected.");
                }
            }

            Socket txSocket;
            lock (_tcpLock)
            {
                txSocket = _tcpClient?.Client;
            }

            if (txSocket == null)
            {
                return SetConnectedState(false, $"Port {PortString} not connected.");
            }

            int startTime = System.Environment.TickCount;
            int sentCount = 0;
            do
            {
                if (System.Environment.TickCount > (startTime + timeout))
                {
                    // Connection timed out, disconnect
                    return SetConnectedState(false, $"TCP Timeout");
                }
                try
                {
                    sentCount += txSocket.Send(txData, offset + sentCount, length - sentCount, SocketFlags.None);
                }
                catch (SocketException se)
                {
                    // These errors are treated as temporary: the loop sleeps 5 ms and retries
                    // until the timeout. Any other socket error disconnects.
                    if (se.SocketErrorCode == SocketError.WouldBlock
                        || se.SocketErrorCode == SocketError.IOPending
                        || se.SocketErrorCode == SocketError.NoBufferSpaceAvailable)
                    {
                        Thread.Sleep(5);
                    }
                    else
                    {
                        SetConnectedState(false, $"Error sending message to port {PortString}: {se.Message}");
                        return false;
                    }
                }
            }
            while (sentCount < length);

            SetConnectedState(true);

            return true;
        }

        /// <summary>
        /// Uses the item's own timeout when positive, otherwise WriteTimeout, and stamps the
        /// message with the app's elapsed time only on a full send.
        /// </summary>
        public bool SendMessage(MessageQueueItem mqi)
        {
            if (mqi?.Message == null) { return false; }

            var timeout = mqi.Timeout > 0 ? mqi.Timeout : _writeTimeout;

            bool used = false;
            if (SendMessage(mqi.Message.Bytes, 0, mqi.Message.Length, timeout))
            {
                mqi.Message.TimeStamp = Factory.AppController.ElapsedTime;
                used = true;
            }
            return used;
        }

        /// <summary>
        /// Returns true when the message was queued, which is not proof that it was sent. The write
        /// thread reports the outcome through MessageTransmitted or MessageTransmitError.
        /// </summary>
        public bool EnqueueMessage(
            string label,
            int port,
            ICommsData message,
            bool replyExpected = false)
        {
            if (message == null) { return false; }

            MessageQueueItem mqi = MessageQueueItem.RentAndFill(label, port, message, replyExpected, null);
            if (mqi == null) { return false; }

            // Without a running write thread, the message is sent synchronously after discarding
            // anything still queued, and the item goes straight back to the pool.
            if (!IsConnected || _tcpWriteThread == null)
            {
                // just send it now (maintains recent behavior)
                bool result = false;
                FlushMessages();
                if (SendMessage(mqi))
                {
                    result = true;
                }
                MessageQueueItem.Return(mqi);
                return result;
            }
            else
            {
                // The full-queue check and the enqueue are two steps, so concurrent callers can
                // push the count slightly past the limit.
                if (_maxMessageQueueLength > 0
                    && _txQueue.Count >= _maxMessageQueueLength)
                {
                    MessageQueueItem.Return(mqi);
                    Factory.Logger.Log("Message not sent, queue full.", LogLevel.Verbose);
                    return false;
                }

                _txQueue.Enqueue(mqi);
                _txWaitHandle.Set();

                return true;
            }
        }

        /// <summary>
        /// Attempts to receive a message over the connected port.
        /// </summary>
        /// <param name="timeout">How long to wait for data to become available (milliseconds).</param>
        /// <returns>Whether a message was received.</returns>
        public bool ReadMessage(int timeout = 500)
        {
            TcpClient _client;
            lock (_tcpLock)
            {
                _client = _tcpClient;
            }

            if (!_isConnected
                || _client?.Client?.Connected != true)
            {
                SetConnectedState(false, "Socket not connected");
                return false;
            }

            bool result = false;
            try
            {
                var stream = _client.GetStream();
                if (stream == null)
                {
                    return false;
                }

                int endTime = System.Environment.TickCount + timeout;
                while (!stream.DataAvailable)
                {
                    Thread.Sleep(5);
                    if (System.Environment.TickCount > endTime)
                    {
                        break;
                    }
                }

                if (stream.DataAvailable)
                {
                    stream.ReadTimeout = 10;    // use minimal timeout for subsequent reads in this func

                    // Read the message header if one is configured, otherwise what has arrived.
                    var expectedLength = MessageHeaderLength > 0 ? Math.Min(MessageHeaderLength, _rxBuffer.Length) : _rxBuffer.Length;
                    var iBufferIndex = 0;

                    if (MessageHeaderLength > 0)
                    {
                        stream.ReadExactly(_rxBuffer, 0, expectedLength);
                        iBufferIndex += expectedLength;
                    }
                    else
                    {
                        iBufferIndex = stream.Read(_rxBuffer, 0, expectedLength);
                        expectedLength = 0;
                    }

                    SetConnectedState(true, null);

                    if (MessageHeaderLength > 0)
                    { 

                        _rxEventArgs.Init(_port, _rxBuffer, 0, iBufferIndex, true);
                        PreviewMessageReceived?.Invoke(this, _rxEventArgs);

                        // Preview subscribers must set DataIsValid and WaitForMoreBytes. For
                        // example, with header 4 and WaitForMoreBytes 20, another 20 bytes are
                        // read at offset 4 and MessageReceived gets 24 bytes. An invalid header or
                        // an oversized remainder drains the stream instead, to resync on the next
                        // read.
                        if (_rxEventArgs.DataIsValid && _rxEventArgs.WaitForMoreBytes < (_rxBuffer.Length - iBufferIndex))
                        {
                            // read the remainder of the message as announced by the header
                            expectedLength = _rxEventArgs.WaitForMoreBytes;
                            stream.ReadTimeout = 100;    
                        }
                        else
                        {
                            // discard this data and sync to next read...
                            while (stream.DataAvailable)
                            {
                                stream.Read(_rxBuffer, 0, _rxBuffer.Length);
                            }
                            return false;
                        }
                    }

                    if (expectedLength > 0)
                    {
                        stream.ReadExactly(_rxBuffer, iBufferIndex, expectedLength);
                        iBufferIndex += expectedLength;
                    }

                    // always pass events to subscribers (the handler will ignore anything it doesn't need)
                    _rxEventArgs.Init(_port, _rxBuffer, 0, iBufferIndex, true);
                    MessageReceived?.Invoke(this, _rxEventArgs);
                    result = true;
                }
            }
            catch (ObjectDisposedException ex)
            {
                SetConnectedState(false, $"TCP Error on port {PortString}: {ex.Message}");
                result = false;
            }
            catch (System.IO.IOException ex)
            {
                SetConnectedState(false, $"TCP Error on port {PortString}: {ex.Message}");
                result = false;
            }
            catch (System.InvalidOperationException ex) // When the port is not open
            {
                SetConnectedState(false, $"TCP Error on port {PortString}: {ex.Message}");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Only a real change of state acts. Connecting starts both threads, and disconnecting
        /// closes and drops the client. Events are queued to the thread pool, so handlers don't run
        /// inside _tcpLock. The return value is the state after the call, which lets callers return
        /// it directly as a success flag.
        /// </summary>
        private bool SetConnectedState(bool connected, string message = null)
        {
            lock (_tcpLock)
            {
                if (_isConnected != connected)
                {
                    if (connected && !_isConnected)
                    {
                        _isConnected = true;

                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            PortConnected?.Invoke(
                                this,
                                new EthernetConnectionEventArgs()
                                {
                                    IpAddress = _ipAddress,
                                    Port = _port,
                                    IsConnected = true,
                                    Message = message
                                }
                            );
                            Factory.Logger.Log($"Ethernet: Connected to {IpString}: {PortString}.");
                        });

                        StartReadThread();
                        StartWriteThread();
                    }
                    else if (!connected && _isConnected)
                    {
                        _isConnected = false;

                        _tcpClient?.Close();
                        _tcpClient = null;

                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            PortDisconnected?.Invoke(
                                this,
                                new EthernetConnectionEventArgs()
                                {
                                    IpAddress = _ipAddress,
                                    Port = _port,
                                    IsConnected = false,
                                    Message = message
                                }
                            );
                            Factory.Logger.Log($"Ethernet: Disconnected from {IpString}: {PortString}.");
                        });
                    }
                }
            }

            if (message != null)
            {
                DebugMessage(message);
            }
            return _isConnected;
        }

        private void RaiseMessageReceivedError(int bytesReceived)
        {
            _rxEventArgs.Init(_port, _rxBuffer, 0, bytesReceived, false);
            MessageReceiveError?.Invoke(this, _rxEventArgs);
        }

        void StartReadThread()
        {
            // A thread is only created when none is running; each thread clears its field on exit,
            // so a later reconnect can start a new one.
            if (_tcpReadThread != null) { return; }

            _tcpReadThread = new Thread(TcpReadThread);
            _tcpReadThread.Name = $"TCP Read: {IpString }: {PortString }";
            // Port 3333 gets the highest thread priority; every other port gets above normal.
            _tcpReadThread.Priority = _port == 3333 ? ThreadPriority.Highest : ThreadPriority.AboveNormal;
            _tcpReadThread.Start();
        }

        void StartWriteThread()
        {
            if (_tcpWriteThread != null) { return; }

            _tcpWriteThread = new Thread(TcpWriteThread);
            _tcpWriteThread.Name = $"TCP Write: {IpString }: {PortString }";
            _tcpWriteThread.Start();
        }

        void TcpReadThread()
        {
            while (_isConnected)
            {
                // The 50 ms wait bounds how often deadlines are checked while the connection is
                // idle.
                ReadMessage(50);
                CheckForExpiredDeadlines();
            }

            _tcpReadThread = null;
        }

        void TcpWriteThread()
        {
            while (_isConnected)
            {
                // Wakes on an enqueue signal or after TcpInterval ms, then sends every queued item
                // in order.
                _txWaitHandle.WaitOne(_tcpInterval);
                while (_txQueue.TryDequeue(out var mqi))
                {
                    if (mqi != null)
                    { 
                        if (SendMessage(mqi))
                        {
                            _txEventArgs.Init(_port, mqi.Message.Bytes, 0, mqi.Message.Length, true);
                            MessageTransmitted?.Invoke(this, _txEventArgs);
                        }
                        else
                        {
                            Factory.Logger.Log($"TCP Transmit Error on port {_portAlias}: {mqi.Label}!");
                            // The transmit-error event carries the message bytes with a length of
                            // 0.
                            _txEventArgs.Init(_port, mqi.Message.Bytes, 0, 0, false);
                            MessageTransmitError?.Invoke(this, _txEventArgs);
                        }

                        // Each item returns to the pool whether its send succeeded or failed.
                        MessageQueueItem.Return(mqi);
                    }
                }
            }

            _tcpWriteThread = null;
        }

        /// <summary>
        /// Fires the callback of each deadline whose nonzero expiry time has passed and sets its
        /// Timeout to 0. Keys are collected first and removed after the pass; a deadline with an
        /// expiry time of 0 never expires here.
        /// </summary>
        void CheckForExpiredDeadlines()
        {
            if (_deadlines.IsEmpty) { return; }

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

            foreach (var deadline in _expiredDeadlines)
            {
                _deadlines.TryRemove(deadline, out var _);
            }

            _expiredDeadlines.Clear();
        }

        /// <summary>
        /// Deadlines are keyed by name, so adding one whose name is already registered returns
        /// false and leaves the existing one in place.
        /// </summary>
        public bool SetDeadline(int port, SerialDeadlineInfo deadline)
        {
            return _deadlines.TryAdd(deadline.Name, deadline);
        }

        public bool ClearDeadline(int port, SerialDeadlineInfo deadline)
        {
            return _deadlines.TryRemove(deadline.Name, out var _);
        }

        /// <summary>
        /// Attached in the constructor; disconnecting on exit lets both threads leave their loops.
        /// </summary>
        private void OnAppExit(object sender, ExitEventArgs e)
        {
            Disconnect();
            _isConnected = false;
        }
    }
}
