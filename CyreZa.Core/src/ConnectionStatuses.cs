namespace CyreZa.Core
{
    /// <summary>
    /// Device connection statuses
    /// </summary>
    public enum ConnectionStatuses
    {
        /// <summary>
        /// Device in view mode
        /// </summary>
        ViewMode = -1,
        /// <summary>
        /// Device is disconnected
        /// </summary>
        Disconnected,

        /// <summary>
        /// Device is searching
        /// </summary>
        Searching,

        /// <summary>
        /// Device has been lost
        /// </summary>
        Lost,

        /// <summary>
        /// Device has been found
        /// </summary>
        Found,

        /// <summary>
        /// Device is handshaking
        /// </summary>
        HandShaking,

        /// <summary>
        /// Device is downloading
        /// </summary>
        Downloading,

        /// <summary>
        /// Device is connected on upload only
        /// </summary>
        ConnectedToUpload,

        /// <summary>
        /// Device has been connected
        /// </summary>
        Connected
    }
}
