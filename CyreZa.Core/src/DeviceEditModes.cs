namespace CyreZa.Core
{
    /// <summary>
    /// Device/File editing states
    /// </summary>
    public enum DeviceEditModes
    {
        /// <summary>
        /// File/device is closed
        /// </summary>
        Closed = 0,

        /// <summary>
        /// Device/file is open and unconnected
        /// </summary>
        EditingOffline = 1,

        /// <summary>
        /// Device is open and connected
        /// </summary>
        EditingOnline = 2,
    }
}
