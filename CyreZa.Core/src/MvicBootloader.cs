/*
 * Drives a serial firmware update for one device: it recognises the device's bootloader greeting,
 * decides whether to enter, unlocks a flash region, streams the firmware in sequenced frames, asks
 * the device to check a CRC32 of the padded image and then tells it to run. The flow is driven by
 * replies: OnNewCommsMessageReceived restarts the response timer and passes each bootloader reply
 * to ProcessResponse, whose cases call Unlock, SendFileData, VerifyFirmware and RunNewFirmware in
 * turn. State lives in a FirmwareUploader that ResetUploader replaces whenever a path is set or an
 * upload fails. The inherited Status is advanced by each step and read by OnResponseTimeout to
 * decide how a timeout ends.
 */
using Force.Crc32;
using Valvario.Common;

using CyreZa.Core.Languages;

using Prism.Services.Dialogs;

using System;
using System.IO;


namespace CyreZa.Core;

public class MvicBootloader : Bootloader
{
    /// <summary>
    /// BootCodeMinVersion and BootCodeMaxVersion both return this, so only a boot code version of
    /// exactly 26 passes BootCodeVersionIsOk.
    /// </summary>
    public const int BOOTCODE_VERSION = 26;

    /// <summary>
    /// Expected in byte 0 of a Hello reply's data; DECS below is expected in its upper 16 bits.
    /// </summary>
    public const int VALVARIO = 0xde;

    // Command Headers
    public const ushort DECS = 0xdec5;
    public const uint DATA_FLASH_ADDRESS = 0x00400000;
    /// <summary>
    /// Used by Unlock as the start address of the block to unlock.
    /// </summary>
    public const uint BL_SIZE = 8192;
    public const byte HEADER_MAGIC = 0xe2;

    /// <summary>
    /// The upload size is padded up to a multiple of this; SIZE_MASK clears the low 9 bits, so a
    /// size rounds down to a whole page.
    /// </summary>
    public const uint PAGE_SIZE = 512;

    public const uint ADDR_MASK = 0xfffff000;
    public const uint SIZE_MASK = ~(PAGE_SIZE - 1);

    /// <summary>
    /// Also reused as the response timeout after unlock and data requests, besides spacing out
    /// bootloader prompts.
    /// </summary>
    public const int DETECT_TIMEOUT_MS = 4000;

    public const int INITIAL_BAUD_RATE = 115200;

    // Host bootloader commands
    protected enum BootloaderCommand
    {
        /// <summary>
        /// Sent as SubCommandA of a ccBootloader header; argument values go in SubCommandB and
        /// SubCommandC.
        /// </summary>
        Unlock = 0xa0,
        Data = 0xa1,
        Verify = 0xa2,
        Reset = 0xa3,
        Run = 0xa4,
    };

    // Device bootloader replies
    protected enum BootloaderResponse
    {
        /// <summary>
        /// Matched against SubCommandA of incoming ccBootloader messages in ProcessResponse.
        /// </summary>
        Waiting = 0x00,
        Hello = 0xa0,
        Ok = 0x50,
        UnlockOk = 0x51,
        WriteOk = 0x52,
        VerifyOk = 0x53,
        RunOk = 0x54,
        Error = 0x55,
        ErrorHeader = 0x56,
        ErrorUnlock = 0x57,
        ErrorWrite = 0x58,
        ErrorVerify = 0x59,
        ErrorRun = 0x5a,
        ResponseInvalid = 0x5b,
        CrcOk = 0x5c,
        CrcFail = 0x5d,
        SequenceError = 0x5e,
        CrcInProgress = 0x5f,
    };

    /// <summary>
    /// Null when the parent device is not a ValvarioSerialDevice, since the constructor uses an as
    /// cast.
    /// </summary>
    private readonly ValvarioSerialDevice _device;
    protected int _bootCodeVersion;
    /// <summary>
    /// Tick count of the last Hello that reached the prompt check, or of the last answered prompt;
    /// used to ignore Hellos arriving within DETECT_TIMEOUT_MS.
    /// </summary>
    protected long _detectedTime;
    /// <summary>
    /// Set while the Enter Bootloader question is being asked, so a Hello handled meanwhile returns
    /// DoNotEnter instead of prompting again.
    /// </summary>
    protected bool _detected;
    protected string? _filePathToUpload;
    /// <summary>
    /// Holds the open firmware file, byte counters, sequence numbers and flags for the current
    /// upload; replaced as a whole by ResetUploader.
    /// </summary>
    protected FirmwareUploader? _uploader;

    //속성 ***************************************************
    public override string DeviceNotes => StringsGeneral.BootloaderNotes_MVIC;
    /// <summary>
    /// Together with MaxFirmwareVersion this accepts any firmware version.
    /// </summary>
    public override VersionInfo MinFirmwareVersion => new VersionInfo(0, 0, 0, 0);
    public override VersionInfo MaxFirmwareVersion => new VersionInfo(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, ushort.MaxValue);
    public int BootCodeMinVersion => BOOTCODE_VERSION;
    public int BootCodeMaxVersion => BOOTCODE_VERSION;
    public int BytesPerFrame => 256;
    public override long BytesTotal
    {
        get
        {
            long fileSize = _uploader?.FileBytes ?? 0;
            // Pads the file size up to the next PAGE_SIZE boundary; for example, a 1000 byte file
            // gives 1000 + (512 - 488) = 1024.
            long modSize = fileSize + (PAGE_SIZE - (fileSize % PAGE_SIZE));
            return modSize;
        }
    }

    public override long BytesDone => _uploader?.BytesDone ?? 0;

    public MvicBootloader(IValvarioDevice parentDevice) : base(parentDevice)
    {
        _device = parentDevice as ValvarioSerialDevice;

        ResetUploader();

        Comms = parentDevice.Comms;
    }

    protected bool BootCodeVersionIsOk(int bootCodeVersion)
    {
        return (bootCodeVersion >= BootCodeMinVersion) && (bootCodeVersion <= BootCodeMaxVersion);
    }

    protected override BootloaderEntryOptions CanEnterBootloader(int bootCodeVersion)
    {
        _bootCodeVersion = bootCodeVersion;

        // Any version other than BOOTCODE_VERSION is refused here, before any prompt is shown.
        if (!BootCodeVersionIsOk(bootCodeVersion))
        {
            Factory.Logger.Log(Errors.BootloaderMinVersionNotMet, Valvario.Common.LogLevel.Warning);
            return BootloaderEntryOptions.DoNotEnter;
        }

        // Ask permission to enter the bootloader
        if (!_bootloaderRequested && _appController.CurrentDevice == null)
        {
            if (bootCodeVersion >= BOOTCODE_VERSION)
            {
                // Because the tick count is stored on every Hello, a stream of Hellos less than
                // DETECT_TIMEOUT_MS apart never reaches the prompt.
                long tickNow = Environment.TickCount64;
                long detectTimeDelta = tickNow - _detectedTime;
                _detectedTime = tickNow;

                if (_detected || detectTimeDelta < DETECT_TIMEOUT_MS)
                {
                    return BootloaderEntryOptions.DoNotEnter;
                }
            }

            _detected = true;

            // Only reached when no entry was requested through InitialiseBootloader and no current
            // device is set; a Yes returns UnpromptedBootloader, and a No falls through to the
            // base decision.
            string message = $"{ParentDevice.Name}: {StringsGeneral.BootloaderDetected}";

            bool update = Factory.Dialogs.AskQuestion("Enter Bootloader?", message, StringsGeneral.Yes, StringsGeneral.No);

            // Reset detect info so we can prompt again if requested
            _detected = false;
            // Restarting the timer here also makes Hellos within DETECT_TIMEOUT_MS after the
            // answer return DoNotEnter.
            _detectedTime = Environment.TickCount64;

            if (update)
            {
                return BootloaderEntryOptions.UnpromptedBootloader;
            }
        }

        return base.CanEnterBootloader(bootCodeVersion);
    }

    protected override void OnBootloaderEntry(BootloaderEntryOptions entryMode)
    {
        // Unprompted entry opens the firmware updater dialog through the dispatcher rather than
        // starting an upload.
        if (entryMode == BootloaderEntryOptions.UnpromptedBootloader)
        {
            OnBootloaderEnteredUnprompted();

            Factory.RunDispatcherAction(() =>
            {
                Factory.Dialogs.ShowFirmwareUpdater(ParentDevice);
            });
        }
        else if (entryMode == BootloaderEntryOptions.EnterAndWait)
        {
            // Do nothing
        }
        else if (entryMode == BootloaderEntryOptions.EnterImmediately)
        {
            // When no file was set through InitialiseBootloader, the last entry of the device
            // signature's firmware list is chosen and a fresh uploader is opened for it; with no
            // files, nothing is uploaded.
            if (_filePathToUpload == null)
            {
                var info = Devices.GetDeviceSignature(ParentDevice.DeviceType!, ParentDevice.Revision!);

                var files = info.GetFirmwareFiles();

                if (files != null && files.Count > 0)
                {
                    _filePathToUpload = files[files.Count - 1].FilePath;
                    ResetUploader();
                }
            }

            if (_filePathToUpload != null)
            {
                UploadFirmware(_filePathToUpload);
            }
        }

        // The base entry handling runs for every mode except DoNotEnter; for unprompted entry,
        // Status is set afterwards so EnteredUnprompted is what remains.
        if (entryMode != BootloaderEntryOptions.DoNotEnter)
        {
            // Switch device state
            base.OnBootloaderEntry(entryMode);

            if (entryMode == BootloaderEntryOptions.UnpromptedBootloader)
            {
                Status = BootloaderStatus.EnteredUnprompted;
            }
        }
    }

    protected void ResetUploader()
    {
        // Also called from the constructor, before any path has been set.
        _uploader = null;
        _uploader = new FirmwareUploader(_filePathToUpload, null);

        // EnteredUnprompted survives this reset; every other status drops to Disabled.
        if (Status != BootloaderStatus.EnteredUnprompted)
        {
            Status = BootloaderStatus.Disabled;
        }
    }

    public override bool InitialiseBootloader(string filePathToUpload)
    {
        _filePathToUpload = filePathToUpload;

        ResetUploader();

        if (Status != BootloaderStatus.EnteredUnprompted)
        {
            Status = BootloaderStatus.EntryRequested;
        }

        // Makes CanEnterBootloader skip the Enter Bootloader question and defer to the base
        // decision.
        _bootloaderRequested = true;

        OnInitialised();

        return true;
    }

    public override bool UploadFirmware(string filePath)
    {
        // If the uploader reports a problem, its ErrorMessage is passed to OnUploadFailed and
        // nothing is sent.
        if (!_uploader!.Ok)
        {
            OnUploadFailed(_uploader.ErrorMessage);
            return false;
        }

        // Unlock is sent only when no upload is already running; the rest of the transfer is
        // driven by the device's replies.
        if (!_uploader.UploadInProgress)
        {
            Unlock();
        }

        return true;
    }

    protected virtual void Unlock()
    {
        // The region starts at BL_SIZE and spans the padded image; because BytesTotal is already a
        // multiple of PAGE_SIZE, the mask leaves it unchanged, e.g. 1024 & ~511 = 1024.
        uint block_addr = BL_SIZE;
        uint block_size = ((uint)BytesTotal & SIZE_MASK);

        CommsHeaderInfo outHeader = new CommsHeaderInfo()
        {
            MessageType = CommsMessageType.cmtBootloader,
            Command = CommsCommand.ccBootloader,
            SubCommandA = (int)BootloaderCommand.Unlock,
            SubCommandB = new MixedVar32(block_addr),
            SubCommandC = new MixedVar32(block_size),
        };

        // UnlockOk is acted on only while this flag is set and Unlocked is false, so a repeated
        // UnlockOk does not restart the transfer.
        _uploader!.UnlockInProgress = true;

        _device?.SendRequest("Bootloader Unlock", _device.BootloaderPort, ref outHeader);

        ResponseTimeout = DETECT_TIMEOUT_MS;
        Status = BootloaderStatus.UnlockRequested;
    }

    protected override void OnUnlock()
    {
        // Setting UploadInProgress here is what lets later WriteOk replies keep sending frames.
        _uploader!.Unlocked = true;
        _uploader.UnlockInProgress = false;

        _uploader.UploadInProgress = true;

        base.OnUnlock();
    }

    protected virtual void SendFileData()
    {
        if ((_filePathToUpload == null) || !_uploader!.Unlocked || !_uploader.UploadInProgress || BytesTotal < 1)
        {
            OnUploadFailed(Errors.NoFileToUpload);
        }

        // OnUploadStarted fires only for the first frame, when no bytes have been sent yet.
        if (BytesTotal > 0 && _uploader!.BytesDone == 0)
        {
            OnUploadStarted();
        }

        // Each call sends at most one frame; the next one goes out when the device answers
        // WriteOk, so the device paces the transfer.
        long remaining = BytesTotal - _uploader!.BytesDone;

        // Completion is detected on the WriteOk that follows the last frame, which closes the file
        // and starts verification.
        if (remaining <= 0)
        {
            // Done!
            _uploader.FileStream.Close();
            OnUploadComplete();
        }
        else if (RequestCancel)
        {
            OnUploadFailed(Errors.UserCancelled);
        }
        else
        {
            _uploader.UploadInProgress = true;
            Status = BootloaderStatus.UploadInProgress;

            CommsHeaderInfo outHeader = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtBootloader,
                Command = CommsCommand.ccBootloader,
                SubCommandA = (int)BootloaderCommand.Data,
                SubCommandB = new MixedVar32(_uploader.SeqPos),
            };

            // The pooled message goes back to the pool only when enqueueing fails; otherwise it is
            // handed to the comms queue.
            bool portOk = SerialCommsData.Pool.Rent(out SerialCommsData outMsg);
            if (!portOk)
            {
                OnUploadFailed("Comms message pool limit reached.");
                return;
            }

            outMsg.Port = _device!.BootloaderPort;
            outMsg.Direction = MessageDirections.Transmit;
            outMsg.Length = outHeader.HeaderSize + BytesPerFrame;

            // A frame carries BytesPerFrame bytes, or fewer if less remains; with BytesTotal 1024,
            // each frame is 256 bytes and four frames are sent in all.
            int dataLength = (int)Math.Min(BytesPerFrame, remaining);

            for (int i = 0; i < dataLength; i++)
            {
                outMsg.MessageData[i] = _uploader.NextByte();
            }

            // The header's DataLength is set before Serialise so that it is written into the
            // frame.
            outHeader.DataLength = (ushort)dataLength;
            outMsg.Serialise(ref outHeader);

            outMsg.DataLength = dataLength;
            outMsg.GenerateCheckSum();

            // The frame carries the sequence number from before this increment; the device reports
            // its own count back in WriteOk, which is kept as SeqPosRx.
            _uploader.SeqPos++;

            bool result = _device.Comms!.EnqueueMessage("Bootloader Data", outMsg.Port, outMsg);

            if (result)
            {
                ResponseTimeout = DETECT_TIMEOUT_MS;

                if (_uploader.BytesDone % 256 == 0)
                {
                    // Don't hammer the UI
                    UpdateProgress(Progress);
                }
            }
            else
            {
                SerialCommsData.Pool.Return(outMsg);
            }
        }
    }

    protected override void OnUploadComplete()
    {
        // Clearing UploadInProgress and stopping the timer means further WriteOk replies are
        // ignored while the device checks the CRC.
        _uploader!.UploadInProgress = false;
        _responceTimer.Stop();
        VerifyFirmware(_filePathToUpload!);
        base.OnUploadComplete();
    }

    protected override void OnUploadFailed(string reason)
    {
        _responceTimer.Stop();
        // Resetting the uploader leaves Status at Disabled unless it was EnteredUnprompted; the
        // verify waiting dialog is also closed.
        ResetUploader();
        Factory.Dialogs.CloseWaitingDialog("BootloaderVerify", ButtonResult.OK);
        base.OnUploadFailed(reason);
    }

    public override bool VerifyFirmware(string filePath)
    {
        // The uploader's stream is closed first and the file is reopened, so reading starts from
        // its beginning.
        _uploader?.FileStream?.Close();

        FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        byte[] fileBytes = new byte[BytesTotal];

        using (BinaryReader reader = new BinaryReader(fileStream, System.Text.Encoding.UTF8))
        {
            // Builds an image of BytesTotal bytes: the file bytes followed by 0xff up to the
            // padded size, e.g. 24 bytes of 0xff after a 1000 byte file.
            for (int i = 0; i < BytesTotal; i++)
            {
                if (i < fileStream.Length)
                {
                    fileBytes[i] = (byte)fileStream.ReadByte();
                }
                else
                {
                    fileBytes[i] = 0xff;
                }
            }
        }

        fileStream.Close();

        // The hash bytes are read back as a uint with BitConverter and all bits are inverted
        // before the value is stored and sent in SubCommandB.
        Crc32Algorithm crc = new Crc32Algorithm(false);
        var crcBytes = crc.ComputeHash(fileBytes, 0, (int)BytesTotal);
        var crcNum = BitConverter.ToUInt32(crcBytes, 0);

        _uploader!.Crc32 = crcNum ^ 0xffffffff;

        CommsHeaderInfo outHeader = new CommsHeaderInfo()
        {
            MessageType = CommsMessageType.cmtBootloader,
            Command = CommsCommand.ccBootloader,
            SubCommandA = (int)BootloaderCommand.Verify,
            SubCommandB = new MixedVar32(_uploader.Crc32),
        };

        _device!.SendRequest("Bootloader Verify", _device.BootloaderPort, ref outHeader);

        ResetResponseTimer(false);

        Status = BootloaderStatus.VerifyRequested;

        return true;
    }

    protected override void OnResponseTimeout()
    {
        // A timeout while waiting for entry counts as an entry timeout; once RunOk or
        // UploadComplete is reached it is ignored, and in any other state it fails the upload.
        if (Status == BootloaderStatus.EntryRequested)
        {
            OnBootloaderEntryTimeout();
        }
        else if ((Status != BootloaderStatus.RunOk) && (Status != BootloaderStatus.UploadComplete))
        {
            OnUploadFailed(Errors.ResponceTimeout);
        }

        base.OnResponseTimeout();
    }

    protected override void OnVerifyComplete(bool pass)
    {
        // The verify waiting dialog is closed for both outcomes; a pass sends Run, while a fail
        // goes through OnUploadFailed and resets the uploader.
        base.OnVerifyComplete(pass);

        Factory.Dialogs.CloseWaitingDialog("BootloaderVerify", ButtonResult.OK);

        if (pass)
        {
            RunNewFirmware();
        }
        else
        {
            OnUploadFailed(StringsGeneral.FirmwareVerificationFailed);
        }
    }

    protected virtual void RunNewFirmware()
    {
        CommsHeaderInfo outHeader = new CommsHeaderInfo()
        {
            MessageType = CommsMessageType.cmtBootloader,
            Command = CommsCommand.ccBootloader,
            SubCommandA = (int)BootloaderCommand.Run,
        };

        _device!.SendRequest("Bootloader Run", _device.BootloaderPort, ref outHeader);

        ResponseTimeout = 0;

        OnRebootRequested();
    }

    protected void ProcessResponse(int replyCode, MixedVar32 data)
    {
        switch (replyCode)
        {
            case (int)BootloaderResponse.Hello:
            {
                Factory.Logger.Log("MVIC Bootloader Hello!", Valvario.Common.LogLevel.Informative);

                int dataByte0 = data.u8_0;
                int dataByte1 = data.u8_1;
                int dataShort1 = data.u16_1;

                // Hello is accepted only when the reply carries DECS in the upper 16 bits,
                // VALVARIO in byte 0 and an accepted boot code version in byte 1.
                if ((dataShort1 == DECS) && (dataByte0 == VALVARIO) && BootCodeVersionIsOk(dataByte1))
                {
                    _bootCodeVersion = dataByte1;

                    // CanEnterBootloader checks the version again and may prompt the user before
                    // OnBootloaderEntry acts on its answer; a Hello that fails the check above is
                    // ignored.
                    var entryMode = CanEnterBootloader(dataByte1);

                    OnBootloaderEntry(entryMode);
                }

                break;
            }
            case (int)BootloaderResponse.UnlockOk:
                if (!_uploader!.Unlocked && _uploader.UnlockInProgress)
                {
                    OnUnlock();
                    SendFileData();
                }
                break;
            case (int)BootloaderResponse.WriteOk:
                if (_uploader!.UploadInProgress)
                {
                    // The device's received sequence count is stored before the next frame is
                    // sent; a WriteOk outside an upload is ignored.
                    _uploader.SeqPosRx = data.u32;
                    SendFileData();
                }
                break;
            case (int)BootloaderResponse.Error:
            case (int)BootloaderResponse.ErrorUnlock:
            case (int)BootloaderResponse.ErrorWrite:
            case (int)BootloaderResponse.ErrorVerify:
            case (int)BootloaderResponse.ErrorRun:
                // The enum name of the error code becomes the failure reason.
                OnUploadFailed(((BootloaderResponse)replyCode).ToString());
                break;
            case (int)BootloaderResponse.ResponseInvalid:
                OnUploadFailed(Errors.InvalidRequest);
                break;
            case (int)BootloaderResponse.CrcInProgress:
                if (Status != BootloaderStatus.VerifyInProgress)
                {
                    Status = BootloaderStatus.VerifyInProgress;
                }

                // Progress is the device's count in data.u32 scaled against BytesTotal, then
                // clamped to 0–100 before display.
                double progress = (BytesTotal * 0.00226);
                progress = (data.u32 / progress) * 100;

                UpdateVerifyProgress(progress.LimitToRange(0, 100));
                break;
            case (int)BootloaderResponse.CrcOk:
                UpdateVerifyProgress(100);
                OnVerifyComplete(true);
                break;
            case (int)BootloaderResponse.CrcFail:
                OnVerifyComplete(false);
                break;
            case (int)BootloaderResponse.SequenceError:
                OnUploadFailed(Errors.DataSequenceError);
                break;
            case (int)BootloaderResponse.RunOk:
                OnRunOK();
                break;
            // These replies are accepted with no action.
            case (int)BootloaderResponse.Ok:
            case (int)BootloaderResponse.VerifyOk:
                break;
            default:
                // Any other code, including Waiting and ErrorHeader, fails the upload.
                OnUploadFailed(Errors.InvalidResponce);
                break;
        }
    }

    protected void ProcessError(int errorCode, MixedVar32 data)
    {
        switch (errorCode)
        {
            default:
                break;
        }
    }

    public override bool OnNewCommsMessageReceived(ICommsData message)
    {
        // Non-serial messages return false; every serial message returns true and restarts the
        // response timer, whatever its command.
        if (message is not SerialCommsData data)
        {
            return false;
        }

        ResetResponseTimer(false);

        if (data.HeaderInfo.Command == CommsCommand.ccBootloader)
        {
            ProcessResponse(data.HeaderInfo.SubCommandA, data.HeaderInfo.SubCommandB);
        }
        else if (data.HeaderInfo.Command == CommsCommand.ccError)
        {
            ProcessError(data.HeaderInfo.SubCommandA, data.HeaderInfo.SubCommandB);
        }
        else
        {
            Factory.Logger.Log($"Unknown MVIC Bootloader message received: Command: {data.HeaderInfo.Command}", Valvario.Common.LogLevel.Debug);
        }

        return true;
    }

    public override void Reset()
    {
        // Unlike ResetUploader alone, this forces Disabled even from EnteredUnprompted, and it
        // clears the request so the next Hello can prompt again.
        _bootloaderRequested = false;

        _responceTimer.Stop();
        ResetUploader();

        Status = BootloaderStatus.Disabled;
    }
}
