// Stand-in for the vendor driver API (PEAK PCAN-Basic): the far side of the simulated PCAN-USB
// channel. Not part of the vendor's API; tests use it to act as a device on the bus, to unplug
// the adapter or to put the bus into an error state.
using Peak.Can.Basic.BackwardCompatibility;

namespace Peak.Can.Basic
{
    /// <summary>
    /// The one simulated channel: its state as the driver keeps it, and the calls a device makes.
    /// </summary>
    public static class BusSimulation
    {
        /// <summary>
        /// Handle of the single PCAN-USB channel.
        /// </summary>
        public const ushort ChannelHandle = 0x51;

        internal static readonly object Sync = new();
        internal static readonly Queue<(TPCANMsgFD Frame, ulong Micros)> ReceiveQueue = new();
        internal static readonly Dictionary<TPCANParameter, uint> Parameters = new() { [TPCANParameter.PCAN_CHANNEL_FEATURES] = 1 };
        internal static bool Initialized;
        internal static uint ReceiveEvent;

        /// <summary>
        /// False unplugs the adapter: lookups find no channel and calls on it fail with ILLHW.
        /// </summary>
        public static bool AdapterPresent { get; set; } = true;

        /// <summary>
        /// True while another application holds the channel: its condition then reads occupied.
        /// </summary>
        public static bool ChannelOccupied { get; set; }

        /// <summary>
        /// Bus status reported by GetStatus; anything but OK also makes Write fail with it.
        /// </summary>
        public static TPCANStatus BusStatus { get; set; } = TPCANStatus.PCAN_ERROR_OK;

        /// <summary>
        /// Part number the device reports.
        /// </summary>
        public static string PartNumber { get; set; } = "";

        /// <summary>
        /// Bit rate the channel was last opened with by Initialize (null after InitializeFD).
        /// </summary>
        public static TPCANBaudrate? Baudrate { get; internal set; }

        /// <summary>
        /// Puts a frame on the bus as a device would; returns false when the channel is not open.
        /// </summary>
        public static bool Push(uint id, TPCANMessageType type, params byte[] data)
        {
            var frame = new TPCANMsgFD { ID = id, MSGTYPE = type, DLC = (byte)data.Length, DATA = new byte[64] };
            data.CopyTo(frame.DATA, 0);
            return PCANBasic.Receive(frame);
        }
    }
}
