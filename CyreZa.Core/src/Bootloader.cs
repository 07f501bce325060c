using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Ioc;
using Prism.Services.Dialogs;
using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;

namespace CyreZa.Core;

/// <summary>
/// Base class for device bootloaders, used to update the firmware of the device.
/// This class defines the basic structure and functionality of a bootloader,
/// including entering the bootloader mode, uploading firmware, verifying the firmware, and running the new firmware.
/// </summary>
public abstract class Bootloader : IBootloader
{
  #region private propeties

  protected BootloaderStatus _status;
  /// <summary>
  /// With zero retries a failure is final for the attempt; nothing in this class reads or
  /// decrements the retry counters.
  /// </summary>
  protected const int RETRIES_MAX = 0; // Only ever give one chance

  // The write and erase response time-outs via RS232 should be generous-ish as the devices can be a little slow to respond,
  // especially if only just after a device power up.
  protected const int WRITE_TIMEOUT = 4000;

  /// <summary>
  /// Bootloader enter is slower than writing bootloader items such as erase and write page,
  /// which occur once the bootloader is entered.
  /// </summary>
  protected const int BOOTLOADER_ENTRY_TIMEOUT = 5000; // serial 2.5 seconds slow at 115kbps

  /// <summary>
  /// Pointer to the ApplicationController for accessing device connections.
  /// </summary>
  protected ApplicationController _appController;
  protected IValvarioDevice _parentDevice;
  protected bool _bootloaderRequested;
  protected System.Timers.Timer _responceTimer;
  protected int _retriesRemaining;
  protected int _retriesUsed;

  protected long _totalBytes;
  protected long _bytesDone;

  #endregion

  #region constructor

  protected Bootloader(IValvarioDevice parentDevice)
  {
    _parentDevice = parentDevice;
    _appController = ApplicationController.GetInstance();
    _bootloaderRequested = false;
    // The timer is created before _responceTimeout could be changed, so it starts with
    // BOOTLOADER_ENTRY_TIMEOUT. With AutoReset off it fires once per Start, and Elapsed runs on a
    // thread pool thread rather than the UI thread.
    _responceTimer = new System.Timers.Timer();
    _responceTimer.Interval = _responceTimeout;
    _responceTimer.AutoReset = false;
    _responceTimer.Stop();
    // Elapsed handlers run off the UI thread, so overrides of OnResponseTimeout and any
    // StatusChanged listeners they trigger must not touch UI objects directly.
    _responceTimer.Elapsed += OnResponseTimerElapsed;
  }

  #endregion

  #region public enums

  /// <summary>
  /// Possible options for entering bootloader mode on a device.
  /// </summary>
  public enum BootloaderEntryOptions
  {
    DoNotEnter = 0, // No suitable option to enter the bootloader
    EnterImmediately = 1, // We can enter the bootloader straight away
    EnterAndWait = 2, // We can enter the bootloader by sending a command to the device and waiting for a response
    UnpromptedBootloader = 3 // The device entered the bootloader without being prompted
  }

  /// <summary>
  /// Stages of a bootloader operation.
  /// </summary>
  [TypeConverter(typeof(EnumDescriptionTypeConverterLocalised))]
  public enum BootloaderStatus
  {
    [Description("Disabled")]
    Disabled = 0,
    [Description("Enabled")]
    Enabled = 1,
    [Description("Requesting Entry")]
    EntryRequested = 2,
    [Description("Entry Failed")]
    EntryFailed = 3,
    [Description("Entered")]
    Entered = 4,
    [Description("Entered Unprompted")]
    EnteredUnprompted = 5,
    /// <summary>
    /// The value InitialiseFailed carries the description "Initialising", so the displayed text and
    /// the enum name do not match for this stage.
    /// </summary>
    [Description("Initialising")]
    InitialiseFailed = 6,
    [Description("Initialised")]
    InitialisedOk = 7,
    [Description("Unlocking")]
    UnlockRequested = 8,
    [Description("Unlocked")]
    Unlocked = 9,
    [Description("Unlock Failed")]
    UnlockFailed = 10,
    [Description("Erase Requested")]
    EraseRequested = 11,
    [Description("Erasing")]
    EraseInProgress = 12,
    [Description("Erase Failed")]
    EraseFailed = 13,
    [Description("Erase Complete")]
    EraseComplete = 14,
    [Description("Upload Started")]
    UploadStarted = 15,
    [Description("Uploading")]
    UploadInProgress = 16,
    [Description("Upload Failed")]
    UploadFailed = 17,
    [Description("Upload Cancelled")]
    UploadCancelled = 18,
    [Description("Upload Complete")]
    UploadComplete = 19,
    [Description("Verify Requested")]
    VerifyRequested = 20,
    [Description("Verifying")]
    VerifyStarted = 21,
    [Description("Verifying")]
    VerifyInProgress = 22,
    [Description("Verify Failed")]
    VerifyFailed = 23,
    [Description("Verify Cancelled")]
    VerifyCancelled = 24,
    [Description("Verify Passed")]
    VerifyPassed = 25,
    [Description("Run Requested")]
    RunRequested = 26,
    [Description("Run Failed")]
    RunFailed = 27,
    [Description("Running")]
    RunOk = 28,
    [Description("Reboot Requested")]
    RebootRequested = 29,
    [Description("Reboot Failed")]
    RebootFailed = 30,
    [Description("Reboot Complete")]
    RebootComplete = 31,
    [Description("Done")]
    Done = 32
  }

  #endregion

  #region public events

  public event EventHandler<BootloaderEventArgs> BootloaderMessage;
  public event EventHandler<BootloaderEventArgs> StatusChanged;
  public event EventHandler<BootloaderEventArgs> ProgressUpdated;

  #endregion

  #region public properties

  /// <summary>
  /// Gets the parent device that this bootloader belongs to.
  /// </summary>
  public IValvarioDevice ParentDevice
  {
    get => _parentDevice;
  }

  /// <summary>
  /// Gets or sets the serial number of the device that this bootloader is connected to.
  /// </summary>
  public uint DeviceSerialNumber { get; set; }

  /// <summary>
  /// General device notes for this bootloader, which can be useful for debugging or informative purposes.
  /// This property is used to provide additional information about the device that this bootloader is designed for.
  /// </summary>
  public abstract string DeviceNotes { get; }

  /// <summary>
  /// Minimum known compatible firmware version for bootloader operations.
  /// </summary>
  public abstract VersionInfo MinFirmwareVersion { get; }
  public abstract VersionInfo MaxFirmwareVersion { get; }

  /// <summary>
  /// Current status of the bootloader.
  /// </summary>
  public BootloaderStatus Status
  {
    get => _status;
    protected set
    {
      // The change test is taken before assignment so that setting the same stage again neither
      // logs nor raises StatusChanged; repeated progress updates therefore do not raise a status
      // event for each call.
      var statusWillChange = _status != value;
      _status = value;
      if (statusWillChange)
      {
        if (_status == BootloaderStatus.EnteredUnprompted)
        {
          Factory.Logger.Log("Bootloader Unprompted Entry", LogLevel.Informative, "Status");
        }
        Factory.Logger.Log($"Bootloader Status: {_status}", LogLevel.Verbose, "Status");
        StatusChanged?.Invoke(this, new BootloaderEventArgs(this));
      }
    }
  }
  
  /// <summary>
  /// Returns true if the bootloader is currently busy with an operation such as unlocking,
  /// erasing, uploading or verifying the firmware.
  /// </summary>
  public bool IsBusy
  {
    get
    {
      // Relies on the numeric order of BootloaderStatus: busy covers UnlockRequested (8) up to
      // VerifyPassed (25) and stops before RunRequested (26). Inserting or renumbering stages
      // changes this range.
      return (int)Status >= (int)BootloaderStatus.UnlockRequested &&
        (int)Status < (int)BootloaderStatus.RunRequested;
    }
  }

  /// <summary>
  /// Help message overide for entry time out conditions in devices
  /// </summary>
  public virtual string EntryTimedOutHelpMessage
  {
    get => "Waiting for bootloader entry...";
  }

  /// <summary>
  /// Time out after sending entry request command to device in which the gateway is expecting a response.
  /// After the time out has expired, the bootloder request event triggers the Waiting For Bootloader Entry dialog.
  /// User can the choose to cancel request or wait until they power cycle the device to enter it.
  /// Once the bootloader is entered, and subsequent bootloader communication messages are exchanged,
  /// status becomes Entered and the Entry dialog is closed.
  /// </summary>
  public int ResponseTimeout
  {
    get => _responceTimeout;
    set => SetResponseTimeout(value);
  }

  protected int _responceTimeout = BOOTLOADER_ENTRY_TIMEOUT;

  /// <summary>
  /// Gets the progress of the bootloader operation as a percentage.
  /// The progress is calculated based on the total bytes and bytes done.
  /// If the total bytes is less than 1, the progress will be 0.
  /// </summary>
  public double Progress
  {
    get
    {
      // Guards against division by zero before any total is known; for example 512 of 2048 bytes
      // gives 25.0, and a total of 0 gives 0.
      if (BytesTotal < 1)
        return 0;

      // Multiplying by 100.0 first makes the sum floating point, so partial progress is not cut to
      // zero by integer division.
      return BytesDone * 100.0 / BytesTotal;
    }
  }

  public virtual long BytesTotal
  {
    get { return _totalBytes; }
  }

  public virtual Int64 BytesDone
  {
    get { return _bytesDone; }
  }

  public IDeviceComms Comms { get; set; }

  public bool RequestCancel { get; set; }

  #endregion

  #region Public methods

  /// <summary>
  /// This method is called from the device after trying to connect a device and the
  /// bootloader is required, this response object will determine the next action.
  /// </summary>
  /// <param name="bootCodeVersion"></param>
  /// <returns></returns>
  protected virtual BootloaderEntryOptions CanEnterBootloader(int bootCodeVersion)
  {
    // Entry is offered only after RequestEntry has set the request flag; the boot code version is
    // not looked at here.
    if (_bootloaderRequested)
    {
      return BootloaderEntryOptions.EnterImmediately;
    }
    else
    {
      return BootloaderEntryOptions.DoNotEnter;
    }
  }

  /// <summary>
  /// This method is called from RS232 and CAN devices to request bootloader entry.
  /// </summary>
  /// <param name="timeout">Time in mS within which the gateway expects a response to the command (can device only).</param>
  public virtual void RequestEntry(int timeout)
  {
    Factory.Logger.Log("Requesting bootloader entry...", LogLevel.Verbose, "RequestEntry");
    // Entry is one request at a time: the timer is stopped and, through ResponseTimeout, given the
    // new interval before the flag and status show the request as pending.
    ResetResponseTimer();
    // The timer is stopped first, so a positive timeout here starts a fresh countdown, while zero
    // or less leaves it stopped with the default interval stored.
    ResponseTimeout = timeout;
    _bootloaderRequested = true;
    // Setting the status last means StatusChanged listeners see the request flag already set and
    // the timer already running.
    Status = BootloaderStatus.EntryRequested;
  }

  /// <summary>
  /// Called when the bootloader is entered - has to be called by the device if the bootloader entry is successful.
  /// </summary>
  /// <param name="entryMode"></param>
  protected virtual void OnBootloaderEntry(BootloaderEntryOptions entryMode)
  {
    // If the waiting dialogue is open, close it.
    Factory.Dialogs.CloseWaitingDialog(WaitingDialogTypes.BootloaderEntry.ToString(), ButtonResult.OK);

    // Signal entry complete event
    Status = entryMode == BootloaderEntryOptions.UnpromptedBootloader ? BootloaderStatus.EnteredUnprompted : BootloaderStatus.Entered;
  }

  /// <summary>
  /// Called when bootloader entry time-out occurs.
  /// </summary>
  protected virtual void OnBootloaderEntryTimeout()
  {
    Factory.Logger.Log("Bootloader Entry Timed Out!", LogLevel.Verbose, "OnBootloaderEntryTimeout");

    var waitingMessage = EntryTimedOutHelpMessage;

    // The waiting dialog stays open until entry closes it or the user presses Cancel, which
    // reports the attempt as an upload failure.
    Factory.Dialogs.ShowWaitingDialog(waitingMessage, WaitingDialogTypes.BootloaderEntry.ToString(),
      StringsGeneral.Cancel, OnWaitingForEntryCancelled, WaitingAnimations.Default);
  }

  /// <summary>
  /// Called if user decides to cancel waiting for bootloader entry.
  /// </summary>
  private void OnWaitingForEntryCancelled()
  {
    OnUploadFailed(StringsGeneral.BootloaderWaitingEntryCancelledByUser);
  }

  /// <summary>
  /// Called when firmware download successfully completes. 
  /// </summary>
  protected virtual void OnUploadComplete()
  {
    // Clearing the request flag makes later CanEnterBootloader calls return DoNotEnter until entry
    // is requested again.
    _bootloaderRequested = false;
    Status = BootloaderStatus.UploadComplete;
  }

  /// <summary>
  /// Called if firmware download attempt fails
  /// </summary>
  /// <param name="reason"></param>
  protected virtual void OnUploadFailed(string reason)
  {
    // The flag is cleared before the status change so that StatusChanged listeners already see no
    // pending entry; the failure is then logged at error level with the reason added.
    _bootloaderRequested = false;
    Status = BootloaderStatus.UploadFailed;
    Factory.Logger.Log(Errors.FirmwareUpdateFailed + " " + reason, LogLevel.Error, "OnUploadFailed");
  }

  /// <summary>
  /// Called when firmware download begins
  /// </summary>
  protected virtual void OnUploadStarted()
  {
    Status = BootloaderStatus.UploadStarted;
  }

  /// <summary>
  /// Called when firmware verification on device is complete
  /// </summary>
  /// <param name="pass">verify passed</param>
  protected virtual void OnVerifyComplete(bool pass)
  {
    if (pass)
    {
      Status = BootloaderStatus.VerifyPassed;
    }
    else
    {
      Status = BootloaderStatus.VerifyFailed;
    }
  }

  /// <summary>
  /// Reports upload progress.
  /// <param name="progress"></param>
  /// </summary>
  protected virtual void UpdateProgress(double progress)
  {
    // Each progress report also sets the stage, but a status event is raised only on the first
    // report of a stage, while ProgressUpdated is raised on every report.
    Status = BootloaderStatus.UploadInProgress;
    ProgressUpdated?.Invoke(this, new BootloaderEventArgs(this, progress));
  }

  protected virtual void UpdateEraseProgress(double progress)
  {
    Status = BootloaderStatus.EraseInProgress;
    ProgressUpdated?.Invoke(this, new BootloaderEventArgs(this, progress));
  }

  protected virtual void UpdateVerifyProgress(double progress)
  {
    Status = BootloaderStatus.VerifyInProgress;
    ProgressUpdated?.Invoke(this, new BootloaderEventArgs(this, progress));
  }

  /// <summary>
  /// Called when bootloader initialised
  /// </summary>
  protected void OnInitialised()
  {
    Status = BootloaderStatus.InitialisedOk;
  }

  protected void OnBootloaderEnteredUnprompted()
  {
    Status = BootloaderStatus.EnteredUnprompted;
  }

  /// <summary>
  /// Called when bootloader got unlocked
  /// </summary>
  protected virtual void OnUnlock()
  {
    Status = BootloaderStatus.Unlocked;
  }

  /// <summary>
  /// Called when device has been commanded to reboot.
  /// </summary>
  protected virtual void OnRebootRequested()
  {
    Status = BootloaderStatus.RebootRequested;
  }

  /// <summary>
  /// Called when firmware OK and device ready to run new firmware or reboot into normal device operation.
  /// </summary>
  protected virtual void OnRunOK()
  {
    // A zero timeout stops the response timer so that no late timeout fires once the new firmware
    // runs.
    ResponseTimeout = 0;
    Status = BootloaderStatus.RunOk;
  }

  /// <summary>
  /// Raises the BootloaderMessage event with debug info.
  /// </summary>
  /// <param name="message">Message text.</param>
  protected void RaiseMessageEvent(string message)
  {
    BootloaderMessage?.Invoke(this, new BootloaderEventArgs(this) { Message = message });
  }
  #endregion

  #region IBootloader methods 

  /// <summary>
  /// Prepares the bootloader for entry, including checking entry options and responding to bootloader entry request.
  /// This is enough to get CAN gateways entering the bootloader during device connect.
  /// This is used for carry out bootloader entry and updates during AD (connection to devices).
  /// </summary>
  /// <param name="filePathToUpload"></param>
  public abstract bool InitialiseBootloader(string filePathToUpload);

  /// <summary>
  /// Standard firmware upload process used during data services such as manufacture, servicing and field FOTA.
  /// Abort on error.
  /// </summary>
  /// <param name="filePath"></param>
  public abstract bool UploadFirmware(string filePath);

  /// <summary>
  /// Verifies the firmware on the device.
  /// </summary>
  /// <param name="filePath"></param>
  public abstract bool VerifyFirmware(string filePath);

  /// <summary>
  /// Resets the bootloader to its initial state.
  /// </summary>
  public abstract void Reset();

  /// <summary>
  /// Called when the response timer expires.
  /// </summary>
  private void OnResponseTimerElapsed(object sender, ElapsedEventArgs e)
  {
    Factory.Logger.Log("Bootloader response timeout!", LogLevel.Debug, "OnResponseTimerElapsed");
    // The base OnResponseTimeout does nothing, so a device type has to override it for a timeout
    // to have any effect.
    OnResponseTimeout();
  }

  /// <summary>
  /// Called if response time out
  /// </summary>
  protected virtual void OnResponseTimeout()
  {
  }

  /// <summary>
  /// Sets the timeout in mS to wait for a bootloader response once the command is send.
  /// </summary>
  /// <param name="mSec"></param>
  private void SetResponseTimeout(int mSec)
  {
    // Only a null timer skips the call. The stored timeout is left unchanged then as well.
    if (_responceTimer is null)
      return;

    // Stop the timer
    _responceTimer?.Stop();

    // Set the timeout value
    if (mSec > 0)
      _responceTimeout = mSec;
    else
      _responceTimeout = BOOTLOADER_ENTRY_TIMEOUT;

    // Update the timer
    _responceTimer.Interval = _responceTimeout;
    // The timer runs only for a positive value; zero or less stops it and puts the stored interval
    // back to BOOTLOADER_ENTRY_TIMEOUT without starting it, which is how OnRunOK turns the timeout
    // off.
    if (mSec > 0)
      _responceTimer?.Start();
  }

  /// <summary>
  /// Restarts the bootloader response timeout counter.
  /// </summary>
  /// <param name="restart"></param>
  public void ResetResponseTimer(bool restart = false)
  {
    _responceTimer?.Stop();
    // Without restart this only stops the countdown; restarting uses whatever interval was last
    // set.
    if (restart)
      _responceTimer?.Start();
  }

  /// <summary>
  /// Restore the gateway connect after device is restarted.
  /// </summary>
  public virtual void RestoreGateway()
  {
  }

  /// <summary>
  /// Processes new messages received from the device during bootloader operations.
  /// </summary>
  /// <param name="message">Received message object.</param>
  /// <returns>True if message is used/processed by the bootloader.</returns>
  public virtual bool OnNewCommsMessageReceived(ICommsData message)
  {
    // The base bootloader handles no messages and returns false, so callers pass every message on.
    return false;
  }

  /// <summary>
  /// Cancel the current ongoing bootloader operation.
  /// </summary>
  public virtual void Cancel()
  {
    // Cancellation is reported through the same path as an upload failure, so the status becomes
    // UploadFailed rather than UploadCancelled.
    OnUploadFailed("Cancelled by user")
    ;
  }
  #endregion
}
