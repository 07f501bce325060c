namespace CyreZa.Core
{
    /// <summary>
    /// Interface for available application states
    /// </summary>
    public interface IApplicationState
    {
        #region Available operations
        /// <summary>
        /// Can open device
        /// </summary>
        bool CanOpenDevice { get; }

        /// <summary>
        /// Can store calibration to device
        /// </summary>
        bool CanStoreCalToDevice { get; }

        /// <summary>
        /// Can close device
        /// </summary>
        bool CanCloseDevice { get; }

        /// <summary>
        /// Can update device firmware
        /// </summary>
        bool CanUpdateDeviceFirmware { get; }

        /// <summary>
        /// Can open calibration file
        /// </summary>
        bool CanOpenCalFile { get; }

        /// <summary>
        /// Can save calibration file
        /// </summary>
        bool CanSaveCalFile { get; }

        /// <summary>
        /// Can upload calibration file to device
        /// </summary>
        bool CanUploadCalFileToDevice { get; }

        /// <summary>
        /// Can import calibration module file
        /// </summary>
        bool CanImportCalModule { get;}

        /// <summary>
        /// Can close calibration file
        /// </summary>
        bool CanCloseCalFile { get; }

        /// <summary>
        /// Can open log file
        /// </summary>
        bool CanOpenLogFile { get; }

        /// <summary>
        /// Can save log file
        /// </summary>
        bool CanSaveLogFile { get; }

        /// <summary>
        /// Can close log file
        /// </summary>
        bool CanCloseLogFile { get; }

        /// <summary>
        /// Can open CAN Studio
        /// </summary>
        bool CanOpenCanStudio { get; }

        /// <summary>
        /// Can close CAN Studio
        /// </summary>
        bool CanCloseCanStudio { get; }

        /// <summary>
        /// Can open scripting
        /// </summary>
        bool CanOpenScripting { get; }

        /// <summary>
        /// Can close scripting
        /// </summary>
        bool CanCloseScripting { get; }

        /// <summary>
        /// Open Device
        /// </summary>
        bool OpenDevice();

        /// <summary>
        /// Store calibration to active device
        /// </summary>
        bool StoreCalToDevice();

        /// <summary>
        /// Close device
        /// </summary>
        /// <param name="closingOptions">Options</param>
        bool CloseDevice(ClosingOptions closingOptions = ClosingOptions.None);

        /// <summary>
        /// Update device firmware
        /// </summary>
        bool UpdateDeviceFirmware();

        /// <summary>
        /// Open calibration file
        /// </summary>
        /// <param name="filePath">Optional file path to open</param>
        bool OpenCalFile(string? filePath = null);

        /// <summary>
        /// Save calibration file
        /// </summary>
        /// <param name="saveAs">Save As option, let user select filename</param>
        /// <param name="closingOptions">Options while saving cal file</param>
        bool SaveCalFile(bool saveAs = false,
            ClosingOptions closingOptions = ClosingOptions.None);

        /// <summary>
        /// Upload calibration file to device
        /// </summary>
        /// <param name="filePath">Optional file path to upload</param>
        bool UploadCalFileToDevice(string? filePath = null);

        /// <summary>
        /// Import calibration module file
        /// </summary>
        bool ImportCalModule();
        
        /// <summary>
        /// Close calibration file
        /// </summary>
        /// <param name="closingOptions">Options</param>
        bool CloseCalFile(ClosingOptions closingOptions = ClosingOptions.None);

        /// <summary>
        /// Open log file
        /// </summary>
        bool OpenLogFile();

        /// <summary>
        /// Save Log File as...
        /// </summary>
        bool SaveLogFileAs();

        /// <summary>
        /// Close log file
        /// </summary>
        bool CloseLogFile();

        /// <summary>
        /// Open CAN Studio
        /// </summary>
        bool OpenCanStudio();

        /// <summary>
        /// Close CAN Studio
        /// </summary>
        bool CloseCanStudio();

        /// <summary>
        /// Open scripting app
        /// </summary>
        bool OpenScripting();
        /// <summary>
        /// Close scripting app
        /// </summary>
        bool CloseScripting();
        #endregion Available operations
    }
}
