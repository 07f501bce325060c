namespace CyreZa.Core
{
    /// <summary>
    /// Possible logging states
    /// </summary>
    public enum DataLoggingStatus
    {
        /// <summary>
        /// Not logging data
        /// </summary>
        Stopped = 0,

        /// <summary>
        /// Data is being logged
        /// </summary>
        Recording = 1,

        /// <summary>
        /// Data is being saved to disk
        /// </summary>
        Saving = 2,

        /// <summary>
        /// Data is being opened
        /// </summary>
        Opening = 3
    }
}
