using Valvario.Common;

namespace CyreZa.Core
{
    /// <summary>
    /// Interface for bootloader classes
    /// </summary>
    public interface IBootloader
    {
        #region Events
        /// <summary>
        /// Fired when the bootloader has sent a message to the comms
        /// </summary>
        event EventHandler<BootloaderEventArgs>? BootloaderMessage;
        
        /// <summary>
        /// Fired when the bootloader changes status
        /// </summary>
        event EventHandler<BootloaderEventArgs>? StatusChanged;

        /// <summary>
        /// Fired when progress has updated
        /// </summary>
        event EventHandler<BootloaderEventArgs>? ProgressUpdated;
        #endregion

        #region Properties
        /// <summary>
        /// Device that this bootloader communicates with
        /// </summary>
        IValvarioDevice ParentDevice { get; }

        /// <summary>
        /// Current bootloader status
        /// </summary>
        Bootloader.BootloaderStatus Status { get; }

        /// <summary>
        /// Bootloader busy status
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Minimum version of firmware supported by this bootloader
        /// </summary>
        VersionInfo MinFirmwareVersion { get; }

        /// <summary>
        /// Maximum version of firmware supported by this bootloader
        /// </summary>
        VersionInfo MaxFirmwareVersion { get; }

        /// <summary>
        /// Notes of device
        /// </summary>
        string DeviceNotes { get; }

        /// <summary>
        /// Current progress, % 0 - 100
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// Bytes to cover in total
        /// </summary>
        long BytesTotal { get; }

        /// <summary>
        /// Bytes covered so far
        /// </summary>
        long BytesDone { get; }

        /// <summary>
        /// Request to cancel the currently executing task
        /// </summary>
        bool RequestCancel { get; set; }

        /// <summary>
        /// Seconds to wait for a response from a command
        /// </summary>
        int ResponseTimeout { get; set; }

        /// <summary>
        /// Blocking comms interface to use for issuing bootloader commands
        /// as the normal message queue gets flooded with streamed data 
        /// </summary>
        IDeviceComms Comms { get; }
        #endregion

        #region Methods
        /// <summary>
        /// Reset the response timer to the set timeout
        /// </summary>
        /// <param name="restart">Restart the bootloader countdown or not</param>
        void ResetResponseTimer(bool restart = false);

        /// <summary>
        /// Initalise the bootloader ready for upload
        /// </summary>
        /// <param name="filePathToUpload">File to upload</param>
        bool InitialiseBootloader(string filePathToUpload);

        /// <summary>
        /// Upload a firmware file which was provided on initalisation 
        /// </summary>
        /// <param name="filePath">Path of the file to upload</param>
        bool UploadFirmware(string filePath);
        
        /// <summary>
        /// Verify firmware against file
        /// </summary>
        /// <param name="filePath">File path of file to verify against</param>
        /// <returns></returns>
        bool VerifyFirmware(string filePath);

        /// <summary>
        /// Request entry into bootloader mode
        /// </summary>
        /// <param name="timeout">Time out to wait for entry to bootloader</param>
        void RequestEntry(int timeout);

        /// <summary>
        /// Restore the old gateway
        /// </summary>
        void RestoreGateway();

        /// <summary>
        /// New message received from comms
        /// </summary>
        /// <param name="message">Data received</param>
        /// <returns>True if bootloader can handle message</returns>
        bool OnNewCommsMessageReceived(ICommsData message);

        /// <summary>
        /// Reset the bootloader
        /// </summary>
        void Reset();
        #endregion
    }
}
