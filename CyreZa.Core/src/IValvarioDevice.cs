using Valvario.Common;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;


namespace CyreZa.Core;

/// <summary>
/// A Valvario device with its boot code, scripts, calibration and firmware update support.
/// </summary>
public interface IValvarioDevice : IDevice, IDataLoggable
{
    #region Attributes

    /// <summary>
    /// Access to Valvario devices' firmware contents.
    /// </summary>
    public IValvarioFirmware ValvarioFirmware { get; }

    /// <summary>
    /// Bootloader access, used for firmware updates.
    /// </summary>
    public IBootloader Bootloader { get; }

    /// <summary>
    /// Boot code version.
    /// </summary>
    int BootCode { get; set; }

    /// <summary>
    /// Boot code version.
    /// </summary>
    string BootCodeString { get; }

    /// <summary>
    /// HardwareVersionString gives the display form of this value.
    /// </summary>
    int HardwareVersion { get; set; }

    int Revision { get; }

    string HardwareVersionString { get; }

    /// <summary>
    /// File extension for calibration
    /// </summary>
    string FirmwareExtension { get; }

    /// <summary>
    /// True when the device is connected.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Bytes per page of program memory or NVS, based on hardware identifier
    /// </summary>
    int FlashPageSize { get; }

    /// <summary>
    /// Total count of program memory or NVS pages, based on hardware identifier
    /// </summary>
    int FlashPageCount { get; }


    /// <summary>
    /// Set once the device has been detected.
    /// </summary>
    bool Discovered { get; set; }

    /// <summary>
    /// The port or ID on which the device was detected.
    /// </summary>
    int DetectionPortOrId { get; }


    /// <summary>
    /// Frequency of the stream messages that come from the device. All logged
    /// values captured during stream messages will use this value.
    /// </summary>
    double StreamFrequency { get; }

    /// <summary>
    /// Compression ratio of raw capture values to Modbus stream messages. Needed
    /// to adjust timing of data logging during loaded data.
    /// </summary>
    double StreamCompressionFactor { get; }


    /// <summary>
    /// Device comms buffer size.
    /// </summary>
    int MaxCommsBufferSize { get; }

    /// <summary>
    /// Size of the device's comms packet header, e.g. CAN = 12, Ethernet = 8;
    /// </summary>
    int CommsHeaderSize { get; }

    /// <summary>
    /// Max comms data length.
    /// </summary>
    int MaxCommsDataLength { get; }


    /// <summary>
    /// Indicates whether the device file upload is in progress.
    /// </summary>
    bool CalImportInProgress { get; }

    /// <summary>
    /// File extension for calibrations
    /// </summary>
    string CalFileExtension { get; }

    /// <summary>
    /// Queue collection for variable update packets.
    /// </summary>
    ConcurrentQueue<VariableDataPacket> UpdateQueue { get; }


    /// <summary>
    /// Interface to access a managed collection of scripts and slot management
    /// for the connected device.
    /// </summary>
    DeviceScriptManager ScriptStorage { get; }

    /// <summary>
    /// Bytes of memory available for scripts.
    /// </summary>
    int ScriptMemorySize { get; }


    /// <summary>
    /// Capability flags; check them before calling the matching feature methods.
    /// </summary>
    bool SupportsCanFd { get; }

    bool SupportsDataLogging { get; }

    bool SupportsErrorCodes { get; }

    bool SupportsLongTermData { get; }

    bool SupportsSelfTest { get; }

    bool SupportsUploadFromClosed { get; }


    /// <summary>
    /// Paths of the layouts saved for this device.
    /// </summary>
    string LoggingLayoutPath { get; set; }

    string GaugeLayoutPath { get; set; }

    string RuntimesLayoutPath { get; }


    /// <summary>
    /// Base path for the help links of navigation items.
    /// </summary>
    string HelpUrlRoot { get; }


    #endregion


    #region Methods

    /// <summary>
    /// Enable the device bootloader (not available in all version).
    /// </summary>
    void EnableBootloader();

    /// <summary>
    /// Disable the device bootloader on the next reset.
    /// </summary>
    void DisableBootloader();

    /// <summary>
    /// Uploads the latest firmware version from source files that matches
    /// the device type. This method should probably get the latest file
    /// name instead of requiring the path, or may be deprecated.
    /// </summary>
    void UpdateFirmware(string filePathToUpload);

    /// <summary>
    /// Restarts the device from the comms interface.
    /// </summary>
    void RebootDevice();

    /// <summary>
    /// Stores the cached user editable variables (NVS write).
    /// </summary>
    void Store();

    /// <summary>
    /// Opens the hardware with additional processing to load the
    /// calibration file before caching the variables table.
    /// </summary>
    void OpenToUploadCalFile();

    /// <summary>
    /// Handles the connection or opening process to be able to communicate
    /// with the hardware.
    /// </summary>
    void Open(bool openToUploadOnly = false);

    /// <summary>
    /// Handles the closing/disconnecting process from communicating with the hardware..
    /// </summary>
    void Close();

    /// <summary>
    /// Stages a variable to have its data sent to the device at the next update opportunity.
    /// </summary>
    void StageVariableForUpdate(VariableDataPacket dataPacket);

    /// <summary>
    /// Pauses updates of device variables.
    /// </summary>
    void PauseUpdates(bool isMassUpdate = false);

    /// <summary>
    /// Resumes updates of device variables after an optional delay.
    /// </summary>
    void ResumeUpdates();


    /// <summary>
    /// Makes a request to the remote device for its version details.
    /// </summary>
    public void RequestBootCodeVersion();

    /// <summary>
    /// Makes a request to the remote device for its serial number.
    /// </summary>
    public void RequestSerialNumber();

    /// <summary>
    /// Sets a new serial number for this device.
    /// </summary>
    void SetSerialNumber(uint newSerial);

    /// <summary>
    /// Applies a calibration type step to the device based on the measured value.
    /// </summary>
    /// <param name="calType">The calibration type to be executed.</param>
    /// <param name="value">Measured value for the calibration type.</param>
    void Calibrate(CalibrationTypes calType, int value);

    /// <summary>
    /// Restores factory default settings for the device.
    /// </summary>
    void ResetToDefault();

    /// <summary>
    /// Loads the tune or calibration file contents into the device. Distinct from
    /// UploadCalFile method becuase this is the request made by the device.
    /// </summary>
    void DownloadCalData();

    /// <summary>
    /// Makes a request to update the device's meta data or extended attributes.
    /// </summary>
    void UpdateMetaData();

    /// <summary>
    /// The bool result reports whether the password was changed.
    /// </summary>
    bool SetPassword();

    bool ClearPassword();

    /// <summary>
    /// Makes a request to detect the device to validate its presence on the selected port
    /// or Modbus address.
    /// </summary>
    /// <returns>Whether the device was discovered (validated) successfully.</returns>
    bool DetectDevice();


    /// <summary>
    /// This should alert the hardware that an upload is about to occur.
    /// </summary>
    void CalDataImportBegin();

    /// <summary>
    /// This should alert the hardware that an upload just occured.
    /// </summary>
    void CalDataImportEnd();


    /// <summary>
    /// Makes a request to the device to clear all variable contents in the
    /// cache and request upload for all from the device.
    /// </summary>
    void UploadAllVariables();

    /// <summary>
    /// Fires when the user cancels an upload process. May inherit all or none
    /// of the upload to-be-done depending on the implementation.
    /// </summary>
    void OnUploadCancelled();


    /// <summary>
    /// Makes a request to the device to send all scripts it has stored.
    /// </summary>
    void DownloadScripts();

    /// <summary>
    /// Upload scripts to the device, as many as count.
    /// </summary>
    void UploadScripts();

    /// <summary>
    /// Deletes all scripts on the device.
    /// </summary>
    void EraseScripts();

    /// <summary>
    /// Makes a request to the device to stop its channel script tasks.
    /// </summary>
    void StopScripts();

    /// <summary>
    /// Makes a request to the device to begin any scripts it has loaded.
    /// </summary>
    void StartScripts();

    /// <summary>
    /// Makes a request to the device to send bytes of free space.
    /// </summary>
    void RequestScriptSystemInfo();

    /// <summary>
    /// Gets and sets the name of the calibration file used by the device.
    /// </summary>
    string GetCalFileName();

    void SetCalFileName(string calFileName);


    /// <summary>
    /// Makes a request to display the logging setup dialog for this device.
    /// </summary>
    void ShowDataLoggingSetup();


    /// <summary>
    /// Clears the error codes stored on the device.
    /// </summary>
    void ClearErrorCodes();

    /// <summary>
    /// Clears the long-term data with the given ID.
    /// </summary>
    void ClearLongTermData(int dataId);

    /// <summary>
    /// Only meaningful when SupportsSelfTest is true.
    /// </summary>
    void StartSelfTest();

    /// <summary>
    /// Firmware files that match this device type.
    /// </summary>
    List<IFirmwareFile> GetFirmwareFiles();

    /// <summary>
    /// Picks the file marked as latest.
    /// </summary>
    IFirmwareFile GetLatestFirmwareFile();

    #endregion
}


/// <summary>
/// Valvario firmware, which adds variables, error codes and list IDs.
/// </summary>
public interface IValvarioFirmware : IFirmware, IVariablesHolder
{
    /// <summary>
    /// Variable ID numbers supported by the build/hardware version.
    /// </summary>
    List<int> VariableIds { get; }

    /// <summary>
    /// All Runtime Ids that are supported by the firmware and present in the runtimes file.
    /// </summary>
    List<int> RuntimeIds { get; }

    /// <summary>
    /// Error codes defined by the firmware; see CreateErrorCodeEnumerations.
    /// </summary>
    List<ErrorCode> ErrorCodes { get; }


    /// <summary>
    /// In Valvario hardware, Cal data is at 0x8000 (32kB) to 0x8FFF (61kB).
    /// This value is in bytes and is read from Xml cal config file
    /// </summary>
    int TableConfigDataSize { get; }


    /// <summary>
    /// IDs of enumeration lists built from the firmware.
    /// </summary>
    int AllRuntimesListId { get; set; }

    int WriteableRuntimesListId { get; set; }

    int LoggedChannelsListId { get; set; }


    /// <summary>
    /// Whether the firmware supports CAN FD.
    /// </summary>
    bool SupportsCanFd { get; }


    /// <summary>
    /// Builds enumeration lists from ErrorCodes.
    /// </summary>
    void CreateErrorCodeEnumerations();
}
