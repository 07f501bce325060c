// Stand-in for the vendor driver API (Kvaser CANlib): the far side of the simulated channel. Not
// part of the vendor's API; tests use it to act as a device on the bus or to unplug the adapter.
namespace Kvaser.CanLib
{
    /// <summary>
    /// The one simulated channel: its state as the driver keeps it, and the call a device makes.
    /// </summary>
    public static class BusSimulation
    {
        /// <summary>
        /// False unplugs the adapter: no channel is counted or opened and writes fail.
        /// </summary>
        public static bool AdapterPresent { get; set; } = true;

        /// <summary>
        /// Serial number the card reports for its channel.
        /// </summary>
        public static long CardSerialNumber { get; set; } = 10001;

        /// <summary>
        /// Last canBITRATE_ value set through canSetBusParams.
        /// </summary>
        public static int? Bitrate { get; internal set; }

        /// <summary>
        /// Puts a frame on the bus as a device would (flags as canMSG_EXT / canFDMSG_FDF).
        /// </summary>
        public static void Push(int id, byte[] data, int flags = 0)
        {
            Canlib.Receive(id, data, data.Length, flags);
        }
    }
}
