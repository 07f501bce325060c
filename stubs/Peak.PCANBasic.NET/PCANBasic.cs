// Stand-in for the vendor driver API: PEAK PCAN-Basic .NET (assembly Peak.PCANBasic.NET), the
// Peak.Can.Basic.BackwardCompatibility shapes that Valvario.CAN calls and nothing more. It is not
// the vendor's driver: it models one PCAN-USB channel that is present, answers with PCAN-Basic
// status codes and loops every written frame back into its own receive queue. A test plays the
// device on the bus through Peak.Can.Basic.BusSimulation.
using System.Diagnostics;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Peak.Can.Basic;

namespace Peak.Can.Basic.BackwardCompatibility
{
    /// <summary>
    /// Result of every driver call. Each code is its own bit, so several may be combined.
    /// </summary>
    [Flags]
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_NODRIVER = 0x00200,
        PCAN_ERROR_HWINUSE = 0x00400,
        PCAN_ERROR_NETINUSE = 0x00800,
        PCAN_ERROR_ILLHW = 0x01400,
        PCAN_ERROR_ILLHANDLE = 0x01C00,
        PCAN_ERROR_UNKNOWN = 0x10000
    }

    /// <summary>
    /// Classic CAN bit rates, given as the controller's bit timing register values.
    /// </summary>
    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_1M = 0x0014,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_125K = 0x031C
    }

    /// <summary>
    /// Frame type bits; the other bits are the same as Valvario.CAN.CanMessageTypeFlags.
    /// </summary>
    [Flags]
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_ERRFRAME = 0x40,
        PCAN_MESSAGE_STATUS = 0x80
    }

    /// <summary>
    /// Channel parameters read with GetValue and written with SetValue.
    /// </summary>
    public enum TPCANParameter : byte
    {
        PCAN_RECEIVE_EVENT,
        PCAN_LISTEN_ONLY,
        PCAN_BUSOFF_AUTORESET,
        PCAN_CHANNEL_CONDITION,
        PCAN_DEVICE_PART_NUMBER,
        PCAN_CHANNEL_FEATURES,
        PCAN_ALLOW_ERROR_FRAMES,
        PCAN_IO_DIGITAL_CONFIGURATION,
        PCAN_IO_DIGITAL_VALUE,
        PCAN_IO_DIGITAL_SET,
        PCAN_IO_DIGITAL_CLEAR,
        PCAN_IO_ANALOG_VALUE
    }

    /// <summary>
    /// Classic CAN frame: LEN data bytes of an 8-byte DATA buffer.
    /// </summary>
    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    /// <summary>
    /// CAN FD frame: DLC code and a 64-byte DATA buffer.
    /// </summary>
    public struct TPCANMsgFD
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte DLC;
        public byte[] DATA;
    }

    /// <summary>
    /// Receive time: milliseconds, their 32-bit overflows and the microseconds within the millisecond.
    /// </summary>
    public struct TPCANTimestamp
    {
        public uint millis;
        public ushort millis_overflow;
        public ushort micros;
    }

    /// <summary>
    /// Driver calls. Every call names the channel by its handle; handle 0 in Uninitialize means all.
    /// </summary>
    public static class PCANBasic
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Finds the first channel whose device matches the filter ("devicetype=pcan_usb").
        /// Returns OK with handle 0 when no such adapter is plugged in.
        /// </summary>
        public static TPCANStatus LookUpChannel(string parameters, out ushort foundChannel)
        {
            bool matches = parameters.Contains("pcan_usb", StringComparison.OrdinalIgnoreCase);
            foundChannel = matches && BusSimulation.AdapterPresent ? BusSimulation.ChannelHandle : (ushort)0;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Opens the channel for classic CAN at the given bit rate.
        /// </summary>
        public static TPCANStatus Initialize(ushort channel, TPCANBaudrate btr0Btr1)
        {
            return Open(channel, btr0Btr1);
        }

        /// <summary>
        /// Opens the channel for CAN FD with a bit timing string.
        /// </summary>
        public static TPCANStatus InitializeFD(ushort channel, string bitrateFD)
        {
            return Open(channel, null);
        }

        /// <summary>
        /// Closes the channel (or every channel for handle 0) and drops its queue and receive event.
        /// </summary>
        public static TPCANStatus Uninitialize(ushort channel)
        {
            if (channel != 0 && channel != BusSimulation.ChannelHandle) return TPCANStatus.PCAN_ERROR_ILLHANDLE;
            lock (BusSimulation.Sync)
            {
                BusSimulation.Initialized = false;
                BusSimulation.ReceiveQueue.Clear();
                BusSimulation.ReceiveEvent = 0;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Empties the receive queue of an open channel.
        /// </summary>
        public static TPCANStatus Reset(ushort channel)
        {
            var status = CheckOpen(channel);
            if (status == TPCANStatus.PCAN_ERROR_OK)
            {
                lock (BusSimulation.Sync) BusSimulation.ReceiveQueue.Clear();
            }
            return status;
        }

        /// <summary>
        /// Bus status of an open channel; ILLHW once the adapter is unplugged.
        /// </summary>
        public static TPCANStatus GetStatus(ushort channel)
        {
            var status = CheckOpen(channel);
            return status == TPCANStatus.PCAN_ERROR_OK ? BusSimulation.BusStatus : status;
        }

        /// <summary>
        /// Writes the text of a status code into the buffer.
        /// </summary>
        public static TPCANStatus GetErrorText(TPCANStatus error, ushort language, StringBuilder buffer)
        {
            buffer.Clear();
            buffer.Append(error == TPCANStatus.PCAN_ERROR_OK ? "No error" : error.ToString());
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Reads a numeric channel parameter.
        /// </summary>
        public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, out uint buffer, uint bufferLength)
        {
            buffer = 0;
            if (channel != BusSimulation.ChannelHandle) return TPCANStatus.PCAN_ERROR_ILLHANDLE;
            if (parameter == TPCANParameter.PCAN_CHANNEL_CONDITION)
            {
                buffer = !BusSimulation.AdapterPresent ? 0u : BusSimulation.ChannelOccupied ? 2u : 1u;
                return TPCANStatus.PCAN_ERROR_OK;
            }
            if (!BusSimulation.AdapterPresent) return TPCANStatus.PCAN_ERROR_ILLHW;
            lock (BusSimulation.Sync) BusSimulation.Parameters.TryGetValue(parameter, out buffer);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Reads a text channel parameter (the device part number).
        /// </summary>
        public static TPCANStatus GetValue(ushort channel, TPCANParameter parameter, StringBuilder buffer, uint bufferLength)
        {
            if (channel != BusSimulation.ChannelHandle) return TPCANStatus.PCAN_ERROR_ILLHANDLE;
            if (!BusSimulation.AdapterPresent) return TPCANStatus.PCAN_ERROR_ILLHW;
            string text = parameter == TPCANParameter.PCAN_DEVICE_PART_NUMBER ? BusSimulation.PartNumber : "";
            buffer.Clear();
            buffer.Append(text, 0, Math.Min(text.Length, (int)bufferLength - 1));
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Writes a numeric channel parameter. PCAN_RECEIVE_EVENT takes an event handle that is set
        /// whenever a frame reaches the receive queue (0 switches it off); the digital set/clear
        /// parameters change single output bits.
        /// </summary>
        public static TPCANStatus SetValue(ushort channel, TPCANParameter parameter, ref uint buffer, uint bufferLength)
        {
            if (channel != BusSimulation.ChannelHandle) return TPCANStatus.PCAN_ERROR_ILLHANDLE;
            if (!BusSimulation.AdapterPresent) return TPCANStatus.PCAN_ERROR_ILLHW;
            lock (BusSimulation.Sync)
            {
                BusSimulation.Parameters.TryGetValue(TPCANParameter.PCAN_IO_DIGITAL_VALUE, out uint outputs);
                switch (parameter)
                {
                    case TPCANParameter.PCAN_RECEIVE_EVENT:
                        BusSimulation.ReceiveEvent = buffer;
                        // Frames already waiting are announced at once.
                        if (BusSimulation.ReceiveQueue.Count > 0) SetEvent(buffer);
                        break;
                    case TPCANParameter.PCAN_IO_DIGITAL_SET:
                        BusSimulation.Parameters[TPCANParameter.PCAN_IO_DIGITAL_VALUE] = outputs | buffer;
                        break;
                    case TPCANParameter.PCAN_IO_DIGITAL_CLEAR:
                        BusSimulation.Parameters[TPCANParameter.PCAN_IO_DIGITAL_VALUE] = outputs & ~buffer;
                        break;
                    default:
                        BusSimulation.Parameters[parameter] = buffer;
                        break;
                }
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Sends a classic frame; on this bus it comes straight back into the receive queue.
        /// </summary>
        public static TPCANStatus Write(ushort channel, ref TPCANMsg msg)
        {
            var frame = new TPCANMsgFD { ID = msg.ID, MSGTYPE = msg.MSGTYPE, DLC = msg.LEN, DATA = new byte[64] };
            Array.Copy(msg.DATA, frame.DATA, Math.Min(msg.LEN, (byte)8));
            return Transmit(channel, frame);
        }

        /// <summary>
        /// Sends an FD frame; on this bus it comes straight back into the receive queue.
        /// </summary>
        public static TPCANStatus WriteFD(ushort channel, ref TPCANMsgFD msg)
        {
            var frame = msg;
            frame.DATA = (byte[])msg.DATA.Clone();
            return Transmit(channel, frame);
        }

        /// <summary>
        /// Takes the oldest frame from the receive queue, or returns QRCVEMPTY.
        /// </summary>
        public static TPCANStatus Read(ushort channel, out TPCANMsg msg, out TPCANTimestamp timestamp)
        {
            msg = new TPCANMsg { DATA = new byte[8] };
            timestamp = new TPCANTimestamp();
            var status = Dequeue(channel, out var frame, out ulong micros);
            if (status != TPCANStatus.PCAN_ERROR_OK) return status;

            msg.ID = frame.ID;
            msg.MSGTYPE = frame.MSGTYPE;
            msg.LEN = Math.Min(frame.DLC, (byte)8);
            Array.Copy(frame.DATA, msg.DATA, 8);
            ulong millis = micros / 1000;
            timestamp.micros = (ushort)(micros % 1000);
            timestamp.millis = (uint)millis;
            timestamp.millis_overflow = (ushort)(millis >> 32);
            return status;
        }

        /// <summary>
        /// Takes the oldest frame from the receive queue as an FD frame, or returns QRCVEMPTY.
        /// </summary>
        public static TPCANStatus ReadFD(ushort channel, out TPCANMsgFD msg, out ulong timestamp)
        {
            return Dequeue(channel, out msg, out timestamp);
        }

        private static TPCANStatus Open(ushort channel, TPCANBaudrate? bitrate)
        {
            if (channel != BusSimulation.ChannelHandle) return TPCANStatus.PCAN_ERROR_ILLHANDLE;
            if (!BusSimulation.AdapterPresent) return TPCANStatus.PCAN_ERROR_ILLHW;
            lock (BusSimulation.Sync)
            {
                BusSimulation.Initialized = true;
                BusSimulation.Baudrate = bitrate;
                BusSimulation.ReceiveQueue.Clear();
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        private static TPCANStatus CheckOpen(ushort channel)
        {
            if (channel != BusSimulation.ChannelHandle || !BusSimulation.Initialized) return TPCANStatus.PCAN_ERROR_ILLHANDLE;
            return BusSimulation.AdapterPresent ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_ILLHW;
        }

        private static TPCANStatus Transmit(ushort channel, TPCANMsgFD frame)
        {
            var status = CheckOpen(channel);
            if (status != TPCANStatus.PCAN_ERROR_OK) return status;
            // A bus in an error state refuses to send.
            if (BusSimulation.BusStatus != TPCANStatus.PCAN_ERROR_OK) return BusSimulation.BusStatus;
            Receive(frame);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Queues a frame as received from the bus and sets the registered receive event.
        /// </summary>
        internal static bool Receive(TPCANMsgFD frame)
        {
            uint eventHandle;
            lock (BusSimulation.Sync)
            {
                if (!BusSimulation.Initialized) return false;
                BusSimulation.ReceiveQueue.Enqueue((frame, (ulong)(_clock.Elapsed.Ticks / 10)));
                eventHandle = BusSimulation.ReceiveEvent;
            }
            SetEvent(eventHandle);
            return true;
        }

        /// <summary>
        /// Sets the caller's event through the native handle it registered (0: none registered).
        /// </summary>
        private static void SetEvent(uint eventHandle)
        {
            if (eventHandle == 0) return;
            using var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
            signal.SafeWaitHandle.Dispose();
            signal.SafeWaitHandle = new SafeWaitHandle((nint)eventHandle, false);
            signal.Set();
        }

        private static TPCANStatus Dequeue(ushort channel, out TPCANMsgFD frame, out ulong micros)
        {
            frame = new TPCANMsgFD { DATA = new byte[64] };
            micros = 0;
            var status = CheckOpen(channel);
            if (status != TPCANStatus.PCAN_ERROR_OK) return status;
            lock (BusSimulation.Sync)
            {
                if (!BusSimulation.ReceiveQueue.TryDequeue(out var entry)) return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                (frame, micros) = entry;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }
    }
}
