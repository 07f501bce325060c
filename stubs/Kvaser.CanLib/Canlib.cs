// Stand-in for the vendor driver API: Kvaser CANlib .NET (assembly and namespace Kvaser.CanLib),
// only the members that Valvario.CAN calls. It is not the vendor's driver: it models one channel
// that is present, answers with canStatus codes and loops every written frame back to the open
// handles of the channel, telling each through its notify callback. A test plays the device on the
// bus through Kvaser.CanLib.BusSimulation.
namespace Kvaser.CanLib
{
    /// <summary>
    /// Result of a driver call: canOK (0) or a negative error code.
    /// </summary>
    public enum canStatus
    {
        canOK = 0
    }

    /// <summary>
    /// Driver calls and constants. Handles are small non-negative numbers, lowest free first.
    /// </summary>
    public static class Canlib
    {
        /// <summary>
        /// Called by the driver with the handle, the context given at registration and the event bits.
        /// </summary>
        public delegate void kvCallbackDelegate(int hnd, IntPtr context, int notifyEvent);

        #region Constants

        public const int canBITRATE_1M = -1;
        public const int canBITRATE_500K = -2;
        public const int canBITRATE_250K = -3;
        public const int canBITRATE_125K = -4;

        public const int canOPEN_EXCLUSIVE = 0x0008;
        public const int canOPEN_REQUIRE_INIT_ACCESS = 0x0080;
        public const int canOPEN_NO_INIT_ACCESS = 0x0100;
        public const int canOPEN_CAN_FD = 0x0400;

        public const int canMSG_EXT = 0x0004;
        public const int canFDMSG_FDF = 0x010000;

        public const int canNOTIFY_RX = 0x0001;
        public const int canNOTIFY_TX = 0x0002;
        public const int canNOTIFY_ERROR = 0x0004;
        public const int canNOTIFY_STATUS = 0x0008;
        public const int canNOTIFY_ENVVAR = 0x0010;
        public const int canNOTIFY_BUSONOFF = 0x0020;
        public const int canNOTIFY_REMOVED = 0x0040;

        public const int canCHANNELDATA_CARD_SERIAL_NO = 7;

        private const canStatus canERR_PARAM = (canStatus)(-1);
        private const canStatus canERR_NOMSG = (canStatus)(-2);
        private const canStatus canERR_NOTFOUND = (canStatus)(-3);
        private const canStatus canERR_INVHANDLE = (canStatus)(-10);

        #endregion

        private static readonly object _sync = new();
        private static readonly Dictionary<int, OpenHandle> _handles = new();

        private sealed class OpenHandle
        {
            public readonly Queue<(int Id, byte[] Data, int Dlc, int Flags, long Time)> Queue = new();
            public kvCallbackDelegate? Callback;
            public IntPtr Context;
            public int NotifyFlags;
            public bool BusOn;
        }

        /// <summary>
        /// Loads the driver; the stand-in has nothing to load.
        /// </summary>
        public static void canInitializeLibrary()
        {
        }

        /// <summary>
        /// Looks for newly plugged hardware and gives the number of channels.
        /// </summary>
        public static canStatus canEnumHardwareEx(out int channelCount)
        {
            return canGetNumberOfChannels(out channelCount);
        }

        /// <summary>
        /// Number of channels: 1 while the adapter is plugged in, else 0.
        /// </summary>
        public static canStatus canGetNumberOfChannels(out int channelCount)
        {
            channelCount = BusSimulation.AdapterPresent ? 1 : 0;
            return canStatus.canOK;
        }

        /// <summary>
        /// Reads an item about a channel; only the card serial number (a long) is known.
        /// </summary>
        public static canStatus canGetChannelData(int channel, int item, out object? buffer)
        {
            buffer = null;
            if (!ChannelExists(channel)) return canERR_NOTFOUND;
            if (item != canCHANNELDATA_CARD_SERIAL_NO) return canERR_PARAM;
            buffer = BusSimulation.CardSerialNumber;
            return canStatus.canOK;
        }

        /// <summary>
        /// Opens a handle on the channel; returns the handle or a negative error code.
        /// </summary>
        public static int canOpenChannel(int channel, int flags)
        {
            if (!ChannelExists(channel)) return (int)canERR_NOTFOUND;
            lock (_sync)
            {
                int handle = 0;
                while (_handles.ContainsKey(handle)) handle++;
                _handles[handle] = new OpenHandle();
                return handle;
            }
        }

        public static canStatus canClose(int handle)
        {
            lock (_sync) return _handles.Remove(handle) ? canStatus.canOK : canERR_INVHANDLE;
        }

        public static canStatus canBusOn(int handle)
        {
            return SetBus(handle, true);
        }

        public static canStatus canBusOff(int handle)
        {
            return SetBus(handle, false);
        }

        /// <summary>
        /// Sets the bit rate; the stand-in takes the predefined canBITRATE_ values only.
        /// </summary>
        public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp)
        {
            lock (_sync)
            {
                if (!_handles.ContainsKey(handle)) return canERR_INVHANDLE;
                if (freq < canBITRATE_125K || freq > canBITRATE_1M) return canERR_PARAM;
                BusSimulation.Bitrate = freq;
            }
            return canStatus.canOK;
        }

        /// <summary>
        /// Sends a frame; on this bus it comes back to every handle that is on bus.
        /// </summary>
        public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flag)
        {
            lock (_sync)
            {
                if (!_handles.ContainsKey(handle)) return canERR_INVHANDLE;
                if (!BusSimulation.AdapterPresent) return canERR_NOTFOUND;
            }
            Receive(id, msg, dlc, flag);
            return canStatus.canOK;
        }

        /// <summary>
        /// Takes the oldest frame from the handle's queue into msg, or returns canERR_NOMSG.
        /// </summary>
        public static canStatus canRead(int handle, out int id, byte[] msg, out int dlc, out int flag, out long time)
        {
            id = dlc = flag = 0;
            time = 0;
            lock (_sync)
            {
                if (!_handles.TryGetValue(handle, out var open)) return canERR_INVHANDLE;
                if (!open.Queue.TryDequeue(out var frame)) return canERR_NOMSG;
                (id, dlc, flag, time) = (frame.Id, frame.Dlc, frame.Flags, frame.Time);
                Array.Copy(frame.Data, msg, Math.Min(frame.Data.Length, msg.Length));
            }
            return canStatus.canOK;
        }

        /// <summary>
        /// Registers (or with null removes) the callback run for the given notify event bits.
        /// </summary>
        public static canStatus kvSetNotifyCallback(int handle, kvCallbackDelegate? callback, IntPtr context, int notifyFlags)
        {
            lock (_sync)
            {
                if (!_handles.TryGetValue(handle, out var open)) return canERR_INVHANDLE;
                (open.Callback, open.Context, open.NotifyFlags) = (callback, context, notifyFlags);
            }
            return canStatus.canOK;
        }

        /// <summary>
        /// Queues a frame on every handle that is on bus and runs their receive callbacks on a driver thread.
        /// </summary>
        internal static void Receive(int id, byte[] data, int dlc, int flags)
        {
            var notify = new List<(kvCallbackDelegate, int, IntPtr)>();
            lock (_sync)
            {
                foreach (var (handle, open) in _handles)
                {
                    if (!open.BusOn) continue;
                    open.Queue.Enqueue((id, (byte[])data.Clone(), dlc, flags, Environment.TickCount64));
                    if (open.Callback != null && (open.NotifyFlags & canNOTIFY_RX) != 0)
                        notify.Add((open.Callback, handle, open.Context));
                }
            }
            foreach (var (callback, handle, context) in notify)
                ThreadPool.QueueUserWorkItem(_ => callback(handle, context, canNOTIFY_RX));
        }

        private static bool ChannelExists(int channel)
        {
            return BusSimulation.AdapterPresent && channel == 0;
        }

        private static canStatus SetBus(int handle, bool on)
        {
            lock (_sync)
            {
                if (!_handles.TryGetValue(handle, out var open)) return canERR_INVHANDLE;
                open.BusOn = on;
            }
            return canStatus.canOK;
        }
    }
}
