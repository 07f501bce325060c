// ./Core/Models/Device/Bootloader/MtcBootloader.cs

using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace CyreZa.Core
{
    public class MtcBootloader : Bootloader
    {
        public const int BOOTCODE_VERSION = 0x1A;
        public const int VALVARIO = 0xDE;
        public const ushort DECS = 0xDEC5;

        public const uint BL_SIZE = 0x00000000; // For run new FW command. 0 for flash start
        public const uint FW_ADDR = 0x00000000; // For new FW addr. 0 for flash start

        public const byte HEADER_MAGIC = 0xE2;

        public const uint PAGE_SIZE = 512;
        public const uint PAGE_MASK = 0xFFFFFE00;

        public const uint ERASE_SECTOR_SIZE = 0x40000;
        public const uint ERASE_SECTOR_MASK = 0xFFFC0000;

        public const uint TRANSFER_SIZE_MASK = 0xFFFFFC00;

        public const uint WRITE_BLOCK_SIZE = 0x8000;
        public const uint WRITE_BLOCK_MASK = 0xFFFF8000;

        public const int DETECT_TIMEOUT_MS = 10000;

        public const int PORT = 6666;

        private readonly ValvarioSerialDevice _device;

        protected int _bootCodeVersion;
        protected long _detectedTime;
        protected bool _detected;
        protected string _filePathToUpload;
        protected FirmwareUploader _uploader;

        public const int ERASE_TIMEOUT = 10000;

        protected enum BootloaderCommand
        {
            Unlock = 0xA0,
            Erase = 0xA1,
            Data = 0xA2,
            Verify = 0xA3,
            Reset = 0xA4,
            Run = 0xA5
        }

        protected enum BootloaderResponse
        {
            Waiting = 0x00,
            Hello = 0xC5,
            Ok = 0x50,
            UnlockOk = 0x51,
            EraseOk = 0x52,
            WriteOk = 0x53,
            VerifyOk = 0x54,
            CrcInProgress = 0x55,
            CrcOk = 0x56,
            RunOk = 0x57,
            Error = 0x60,
            ErrorUnlock = 0x61,
            ErrorErase = 0x62,
            ErrorWrite = 0x63,
            ErrorVerify = 0x64,
            ErrorCrcFail = 0x66,
            ErrorRun = 0x67,
            ErrorHeader = 0x68,

            SequenceError = 0x69,
            ResponseInvalid = 0x70
        }

        public override string DeviceNotes => StringsGeneral.BootloaderNotes_MTC;

        /// <summary>
        /// Returns the minimum firmware version (0) for this bootloader
        /// </summary>
        public override VersionInfo MinFirmwareVersion => new VersionInfo(0, 0, 0, 0);

        /// <summary>
        /// Returns the maximum firmware version (MaxUInt16) for this bootloader
        /// </summary>
        public override VersionInfo MaxFirmwareVersion => new VersionInfo(ushort.MaxValue, ushort.MaxValue, ushort.MaxValue, ushort.MaxValue);


        public int BootCodeMinVersion => BOOTCODE_VERSION;

        public int BootCodeMaxVersion => BOOTCODE_VERSION;

        /// <summary>
        /// Returns the size (in bytes) of the data we are sending with each frame as part of the upload
        /// </summary>
        public int BytesPerFrame => 1024;

        /// <summary>
        /// Returns the total size in bytes of the file we are currently uploading
        /// </summary>
        public override long BytesTotal
        {
            get
            {
                var baseSize = _uploader?.FileBytes ?? 0;
                // Rounds the file size up to a whole write block. Adding a full block before
                // masking means an exact multiple still gains one extra block, e.g. 0x8000 becomes
                // 0x10000 and 0x8001 becomes 0x10000. An empty or missing file gives 0x8000, so
                // BytesTotal is never below one block.
                return (baseSize + WRITE_BLOCK_SIZE) & WRITE_BLOCK_MASK;
            }
        }

        /// <summary>
        /// returns the number of bytes sent/received so far
        /// </summary>
        public override long BytesDone => _uploader?.BytesDone ?? 0;

        public long EraseSize
        {
            get
            {
                var baseSize = BytesTotal;
                // Rounds BytesTotal up to a whole erase sector in the same way, so an exact
                // multiple grows by one sector, e.g. 0x40000 becomes 0x80000 and 0x8000 becomes
                // 0x40000. The unlock and erase requests send this size, and the EraseOk handler
                // compares the reported pointer against it.
                return (baseSize + ERASE_SECTOR_SIZE) & ERASE_SECTOR_MASK;
            }
        }

        public MtcBootloader(IValvarioDevice parentDevice) : base(parentDevice)
        {
            _device = parentDevice as ValvarioSerialDevice;
            ResetUploader();
            Comms = parentDevice.Comms;
        }

        protected bool BootCodeVersionIsOk(int bootCodeVersion)
        {
            return bootCodeVersion >= BootCodeMinVersion
                   && bootCodeVersion <= BootCodeMaxVersion;
        }

        /// <summary>
        /// Check bootloader state and determine if we should use this bootloader
        /// </summary>
        /// <param name="bootCodeVersion">Version of bootloader code being checked</param>
        /// <returns>True if we can enter bootloader</returns>
        protected override BootloaderEntryOptions CanEnterBootloader(int bootCodeVersion)
        {
            _bootCodeVersion = bootCodeVersion;

            if (!BootCodeVersionIsOk(bootCodeVersion))
            {
                Factory.Logger.Log(Errors.BootloaderMinVersionNotMet, LogLevel.Error);
                return BootloaderEntryOptions.DoNotEnter;
            }

            // No upload was requested. It can only enter via its own mechanisms in this scenario
            if (!_bootloaderRequested && _appController.CurrentDevice == null)
            {
                if (bootCodeVersion >= BOOTCODE_VERSION)
                {
                    // Suppresses repeated prompts. While a question is already on screen, or
                    // within DETECT_TIMEOUT_MS of the last hello, later hellos are ignored. The
                    // timestamp is refreshed on every hello, so a device that keeps announcing
                    // itself more often than every 10 s is never asked about.
                    long ticks = Environment.TickCount64;
                    long elapsed = ticks - _detectedTime;
                    _detectedTime = ticks;
                    if (_detected || elapsed < DETECT_TIMEOUT_MS)
                    {
                        return BootloaderEntryOptions.DoNotEnter;
                    }
                }
                
                _detected = true;
                var title = ParentDevice.Name + ": " + StringsGeneral.BootloaderDetected;
                var useBootloader = Factory.Dialogs.AskQuestion("Enter Bootloader?", title, StringsGeneral.Yes, StringsGeneral.No);
                // Cleared and timestamped after the answer, so the ignore window runs from when
                // the dialog closed and not from when the hello arrived.
                _detected = false;
                _detectedTime = Environment.TickCount64;
                
                if (useBootloader)
                {
                    return BootloaderEntryOptions.UnpromptedBootloader;
                }
            }

            return base.CanEnterBootloader(bootCodeVersion);
        }

        /// <summary>
        /// Called when this bootloader has been entered. Either enter immediately, immediately with the unprompted
        /// flag so that the UI dialog appears, or wait for the device with no immediate action (so we can start a device).
        /// </summary>
        protected override void OnBootloaderEntry(BootloaderEntryOptions entryMode)
        {
            Factory.Dialogs.CloseWaitingDialog("BootloaderEntry", ButtonResult.OK);
            if (entryMode is BootloaderEntryOptions.UnpromptedBootloader)
            {
                OnBootloaderEnteredUnprompted();
                Factory.RunDispatcherAction(() =>
                {
                    Factory.Dialogs.ShowFirmwareUpdater(ParentDevice);
                });
            }
            else if (entryMode is BootloaderEntryOptions.EnterAndWait)
            {
                // Do nothing
            }
            else if (entryMode is BootloaderEntryOptions.EnterImmediately)
            {
                if (_filePathToUpload is null)
                {
                    // We're entering the bootloader for a firmware update, but didn't specify a file to go with it.
                    // The default action in this situation is to upload the latest firmware from the internal collection
                    var signature = Devices.GetDeviceSignature(ParentDevice.DeviceType, ParentDevice.Revision);
                    var files = signature.GetFirmwareFiles();
                    if (files != null && files.Count > 0)
                    {
                        // Directive from HW Team member: Use highest version firmware
                        // This method is used to do the actual device start after requesting an upload
                        _filePathToUpload = files[^1].FilePath;
                        _uploader = new FirmwareUploader(_filePathToUpload, "BOOT.bin");
                    }
                }

                if (_filePathToUpload is not null)
                {
                    UploadFirmware(_filePathToUpload);
                }
            }

            // No bootloader started, so do nothing
            // Don't call base method for this type, otherwise the device will be shut down when we get there
            if (entryMode is not BootloaderEntryOptions.DoNotEnter)
            {
                base.OnBootloaderEntry(entryMode);
                if (entryMode is BootloaderEntryOptions.UnpromptedBootloader)
                {
                    // Set after the base call so that any status the base assigns is overwritten
                    // with EnteredUnprompted.
                    Status = BootloaderStatus.EnteredUnprompted;
                }
            }
        }

        protected void ResetUploader()
        {
            _uploader = null;
            // Rebuilds the uploader from the current _filePathToUpload, so _filePathToUpload must
            // be set before this call, as InitialiseBootloader does. EnteredUnprompted is kept so
            // a reset during an unprompted session does not lose that state.
            _uploader = new FirmwareUploader(_filePathToUpload, "BOOT.bin");

            if (Status != BootloaderStatus.EnteredUnprompted)
            {
                Status = BootloaderStatus.Disabled;
            }
        }

        /// <summary>
        /// Prepares the bootloader to upload the firmware. Checks that the target is ready to accept the request.
        /// If the device has not sens our request, we request a bootloader entry and set the bootloaderWaiting flag.
        /// In this state, we wait for the device to announce itself via a bootloader frame, after which we use that
        /// entry to call this method again with the bootloaderWaiting flag off, which then processes the request.
        /// </summary>
        /// <param name="filePathToUpload">The path to the firmware file to upload</param>
        public override bool InitialiseBootloader(string filePathToUpload)
        {
            _filePathToUpload = filePathToUpload;
            ResetUploader();

            if (Status is not BootloaderStatus.EnteredUnprompted)
            {
                Status = BootloaderStatus.EntryRequested;
            }
            _bootloaderRequested = true;
            OnInitialised();

            // No file path, no firmware update. Likely just entering unprompted boot mode
            return true;
        }

        /// <summary>
        /// Uploads the specified firmware file to the device
        /// </summary>
        public override bool UploadFirmware(string filePath)
        {
            if (!_uploader.Ok)
            {
                OnUploadFailed(_uploader.ErrorMessage);
                return false;
            }

            // Enter bootloader, or we have already entered and this is for double-calling
            if (!_uploader.UploadInProgress)
            {
                // Erase needs to happen. Once the erase is complete, it will call this method with the UploadInProgress
                Unlock();
            }

            return true;
        }

        /// <summary>
        /// Requests that the device save our firmware file to a specified memory location
        /// </summary>
        protected virtual void Unlock()
        {
            var ptr = FW_ADDR;
            // Masking to a sector boundary leaves EraseSize unchanged, since it is already a
            // multiple of ERASE_SECTOR_SIZE.
            var ptr32 = (uint)(EraseSize & ERASE_SECTOR_MASK);
            var headerInfo = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtBootloader,
                Command = CommsCommand.ccBootloader,
                SubCommandA = (byte)BootloaderCommand.Unlock,
                SubCommandB = new MixedVar32(ptr),
                SubCommandC = new MixedVar32(ptr32)
            };
            
            // Must be set before sending, because the UnlockOk handler ignores replies unless an
            // unlock is in progress and not yet done.
            _uploader.UnlockInProgress = true;
            _device?.SendRequest("Bootloader Unlock", _device.BootloaderPort, ref headerInfo);
            ResponseTimeout = WRITE_TIMEOUT;
            Status = BootloaderStatus.UnlockRequested;
        }

        protected override void OnUnlock()
        {
            _uploader.Unlocked = true;
            _uploader.UnlockInProgress = false;
            _uploader.UploadInProgress = true;
            base.OnUnlock();
        }

        protected void EraseFlash()
        {
            // Erase
            var ptr = FW_ADDR;
            var ptr32 = (uint)(EraseSize & ERASE_SECTOR_MASK);
            var headerInfo = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtBootloader,
                Command = CommsCommand.ccBootloader,
                SubCommandA = (byte)BootloaderCommand.Erase,
                SubCommandB = new MixedVar32(ptr),
                SubCommandC = new MixedVar32(ptr32)
            };

            _device?.SendRequest("Bootloader Erase", _device.BootloaderPort, ref headerInfo);
            ResponseTimeout = ERASE_TIMEOUT;
            Status = BootloaderStatus.EraseRequested;
        }

        protected void OnErase()
        {
            UpdateEraseProgress(100);
            Status = BootloaderStatus.EraseComplete;
        }

        protected virtual void SendFileData()
        {
            // Frames may only be sent after a successful unlock and while an upload is active.
            // Otherwise the upload is failed rather than sending out of sequence.
            if (_filePathToUpload == null || !_uploader.Unlocked || !_uploader.UploadInProgress || BytesTotal < 1)
            {
                OnUploadFailed(Errors.NoFileToUpload);
                return;
            }

            if (BytesTotal > 0 && _uploader.BytesDone == 0)
            {
                OnUploadStarted();
            }

            // Completion is reached when BytesDone reaches the padded BytesTotal, not the file
            // length. The uploader is expected to supply bytes for the padding past the end of the
            // file.
            if (BytesTotal - _uploader.BytesDone <= 0)
            {
                _uploader.FileStream.Close();
                OnUploadComplete();
                return;
            }

            if (RequestCancel)
            {
                OnUploadFailed(Errors.UserCancelled);
                return;
            }

            _uploader.UploadInProgress = true;
            Status = BootloaderStatus.UploadInProgress;

            var position = (uint)_uploader.BytesDone;

            var headerInfo = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtBootloader,
                Command = CommsCommand.ccBootloader,
                SubCommandA = (byte)BootloaderCommand.Data,
                SubCommandB = new MixedVar32(_uploader.SeqPos),
                SubCommandC = new MixedVar32(position),
            };

            if (!SerialCommsData.Pool.Rent(out var dataBuffer))
            {
                OnUploadFailed("Comms message pool limit reached.");
                return;
            }

            dataBuffer.Port = _device.BootloaderPort;
            dataBuffer.Direction = MessageDirections.Transmit;
            // The buffer length always reserves a full frame, while DataLength and
            // headerInfo.DataLength carry the actual chunk size, which is smaller only for the
            // last frame.
            dataBuffer.Length = headerInfo.HeaderSize + BytesPerFrame;

            // Limits the last frame to the bytes still remaining. For example, 0x8000 total with
            // 0x7E00 done gives 512.
            var chunkBytesTotal = (int)Math.Min(BytesPerFrame, BytesTotal - _uploader.BytesDone);
            for (var i = 0; i < chunkBytesTotal; i++)
            {
                dataBuffer.MessageData[i] = _uploader.NextByte();
            }

            headerInfo.DataLength = (ushort)chunkBytesTotal;

            // Add the bytes we've just generated into the dataBuffer. This also serialises the headerInfo to dataBuffer
            dataBuffer.Serialise(ref headerInfo);

            dataBuffer.DataLength = chunkBytesTotal;
            dataBuffer.GenerateCheckSum();

            // Queue the command. This skips the dataHandler.SendCommand because it's a special exception
            _uploader.SeqPos++;
            var success = _device.Comms.EnqueueMessage("Bootloader Data", dataBuffer.Port, dataBuffer, true);
            if (success)
            {
                ResponseTimeout = WRITE_TIMEOUT;
                if (_uploader.BytesDone % 1024 == 0)
                {
                    UpdateProgress(Progress);
                }
            }
            else
            {
                SerialCommsData.Pool.Return(dataBuffer);
            }
        }

        protected override void OnUploadComplete()
        {
            _uploader.UploadInProgress = false;
            // The timer is stopped before verify, and VerifyFirmware then restarts the timeout
            // handling through ResetResponseTimer.
            _responceTimer.Stop();
            VerifyFirmware(_filePathToUpload);
            base.OnUploadComplete();
        }

        protected override void OnUploadFailed(string reason)
        {
            _responceTimer.Stop();
            ResetUploader();
            
            Factory.Dialogs.CloseWaitingDialog("BootloaderEntry");
            Factory.Dialogs.CloseWaitingDialog("BootloaderVerify");
            
            base.OnUploadFailed(reason);
        }

        /// <summary>
        /// Requests that the bootloader calculate a crc for the newly-uploaded data and compare it to our calculated
        /// value.
        /// </summary>
        public override bool VerifyFirmware(string filePath)
        {
            // Calculate some stuff in our code
            _uploader?.FileStream?.Close();
            var totalSize = BytesTotal;

            var stream = FileHandler.ExtractStreamFromZip(filePath, "BOOT.bin");
            var buffer = new byte[totalSize];
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // The buffer covers BytesTotal, which is padded past the end of the file. Bytes
                // beyond the file are filled with 0xFF so the CRC covers the same padded length
                // that SendFileData transmits.
                for (var i = 0; i < totalSize; i++)
                {
                    if (i < stream.Length)
                    {
                        buffer[i] = (byte)stream.ReadByte();
                    }
                    else
                    {
                        buffer[i] = 0xFF;
                    }
                }
            }
            stream.Close();
            // An initial value of 0xFFFFFFFF is cancelled by the XOR at the start of
            // CalculteCrc32, so the register starts at zero. The value is sent to the device, and
            // its CRC must be computed the same way for the verify to pass.
            _uploader.Crc32 = CalculteCrc32(buffer, 0xFFFFFFFF);

            // Request the target calculate a crc for the bootloader code it's just received
            var headerInfo = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtBootloader,
                Command = CommsCommand.ccBootloader,
                SubCommandA = (byte)BootloaderCommand.Verify,
                SubCommandB = new MixedVar32(_uploader.Crc32)
            };
            _device.SendRequest("Bootloader Verify", _device.BootloaderPort, ref headerInfo);
            ResetResponseTimer(false);
            Status = BootloaderStatus.VerifyRequested;
            return true;
        }

        protected uint CalculteCrc32(Span<byte> data, uint initial)
        {
            // Reflected form of the standard CRC-32 polynomial, processed least significant bit
            // first.
            const uint Polynomial = 0xedb88320;
            
            // Inverts the caller's running value, so passing a previous result back in as initial
            // continues the same checksum over more data.
            var crc32 = initial ^ 0xFFFFFFFF;

            // Straight calcs loop
            for (var i=0; i<data.Length; i++)
            {
                crc32 = crc32 ^ data[i];
                for (uint j=0; j<8; j++)
                {
                    if ((crc32 & 1) > 0)
                    {
                        crc32 = (crc32 >> 1 ^ Polynomial);
                    }
                    else
                    {
                        crc32 >>= 1;
                    }
                }
            }

            return crc32 ^ 0xFFFFFFFF;
        }

        protected override void OnResponseTimeout()
        {
            if (Status == BootloaderStatus.EntryRequested)
            {
                OnBootloaderEntryTimeout();
            }
            else if (Status != BootloaderStatus.RunOk && Status != BootloaderStatus.UploadComplete)
            {
                OnUploadFailed(Errors.ResponceTimeout);
            }
            base.OnResponseTimeout();
        }

        protected override void OnVerifyComplete(bool pass)
        {
            base.OnVerifyComplete(pass);
            Factory.Dialogs.CloseWaitingDialog("BootloaderVerify");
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
            var headerInfo = new CommsHeaderInfo
            {
                MessageType = CommsMessageType.cmtBootloader,
                Command = CommsCommand.ccBootloader,
                SubCommandA = (byte)BootloaderCommand.Run,
            };

            _device.SendRequest("Bootloader Run", _device.BootloaderPort, ref headerInfo);
            // Zero timeout because the device leaves boot mode and may not reply after Run.
            ResponseTimeout = 0;
            OnRebootRequested();
        }

        protected void ProcessResponse(int replyCode, MixedVar32 data)
        {
            switch (replyCode)
            {
                case (int)BootloaderResponse.Hello: // Device hello detected
                    Factory.Logger.Log("TCM Bootloader Hello!", LogLevel.Debug);
                    var isValvario = (int)data.u8_0;
                    var version = (int)data.u8_1;
                    var dcs = (int)data.u16_1;
                    
                    // A hello is accepted only when the marker bytes and version match. Any other
                    // hello is dropped without failing the upload.
                    if (dcs != DECS || isValvario != VALVARIO || !BootCodeVersionIsOk(version))
                    {
                        break;
                    }
                    
                    _bootCodeVersion = version;
                    
                    var bootMode = CanEnterBootloader(version);
                    OnBootloaderEntry(bootMode);
                    
                    break;
                case (int)BootloaderResponse.Ok: // Generic Ok
                    break;
                case (int)BootloaderResponse.UnlockOk: // Unlock Ok
                    // Duplicate or unexpected UnlockOk replies are ignored, so the erase is
                    // requested only once.
                    if (_uploader.Unlocked || !_uploader.UnlockInProgress)
                    {   
                        break;
                    }
                    
                    // The Unlock has just been accepted and Erase requested. No action...
                    OnUnlock();
                    EraseFlash();
                    break;
                case (int)BootloaderResponse.EraseOk: // Erase Ok/Response to Erase
                    
                    ResetResponseTimer(true);
                    var ptr = data.u32;
                    // The device reports the erased byte count. Only an exact match with EraseSize
                    // ends the erase and starts the data transfer, and any other value only
                    // updates progress.
                    if (ptr == EraseSize) // Erase completed
                    {
                        // Start Send data
                        OnErase();
                        SendFileData();
                        break;
                    }
                    UpdateEraseProgress((double)ptr / EraseSize * 100);
                    break;
                case (int)BootloaderResponse.WriteOk:
                    // Late WriteOk replies after completion or failure are ignored, so no frame is
                    // sent outside an upload.
                    if (!_uploader.UploadInProgress)
                    {
                        break;
                    }
                    _uploader.SeqPosRx = data.u32;
                    SendFileData();
                    break;
                case (int)BootloaderResponse.CrcOk:
                    UpdateVerifyProgress(100);
                    OnVerifyComplete(true);
                    break;
                case (int)BootloaderResponse.VerifyOk:
                    // Verify Ok / Response to Verify
                    OnVerifyComplete(true);
                    break;
                case (int)BootloaderResponse.CrcInProgress:
                    // Verify in progress, Response to Verify
                    
                    if (Status != BootloaderStatus.VerifyInProgress)
                    {
                        Status = BootloaderStatus.VerifyInProgress;
                    }
                    
                    // The GUI sets a fixed timeout in OnVerifyComplete. Ideally we set a progress timer variable
                    // that is relative to the number of bytes per second that the bootcode is doing a CRC
                    // In theory we could calculate this from the erase size, but in actuality it takes a bit longer

                    var maxProgressValue = BytesTotal * 0.00226;
                    var progressValue = (data.u32 / maxProgressValue) * 100;
                    UpdateVerifyProgress(progressValue.LimitToRange(0d, 100d));
                    break;
                case (int)BootloaderResponse.RunOk:
                    // Firmware update completed
                    OnRunOK();
                    break;
                // Errors
                case (int)BootloaderResponse.ErrorVerify:
                case (int)BootloaderResponse.ErrorCrcFail:
                    Factory.Logger.Log($"Bootloader verify failed: CRC {data.u32}", LogLevel.Warning);
                    OnVerifyComplete(false);
                    break;
                case (int)BootloaderResponse.Error:
                case (int)BootloaderResponse.ErrorUnlock:
                case (int)BootloaderResponse.ErrorErase:
                case (int)BootloaderResponse.ErrorWrite:
                case (int)BootloaderResponse.ErrorRun:
                    OnUploadFailed(((BootloaderResponse)replyCode).GetDescription());
                    break;
                case (int)BootloaderResponse.ResponseInvalid:
                    OnUploadFailed(Errors.InvalidRequest);
                    break;
                case (int)BootloaderResponse.SequenceError:
                    OnUploadFailed(Errors.DataSequenceError);
                    break;
                // Any reply code not listed aborts the upload.
                default:
                    OnUploadFailed(Errors.InvalidResponce);
                    break;
            }
        }

        protected void ProcessError(int errorCode, MixedVar32 data)
        {
            // Where the bootloader sends an error response
            OnUploadFailed(((BootloaderResponse)errorCode).GetDescription());
        }

        public override bool OnNewCommsMessageReceived(ICommsData message)
        {
            if (message is not SerialCommsData commsMessageData)              
            {
                return false;
            }
            
            // We are no longer waiting for this response
            ResetResponseTimer(false);
            
            // If this message is for us we can safely discard it and move on.
            if (commsMessageData.HeaderInfo.Command == CommsCommand.ccDetect) // OK with sending header
            {
                Factory.Logger.Log("TCM Bootloader Detected!", LogLevel.Debug);
                var id = commsMessageData.HeaderInfo.SubCommandA;
                var version = (int)commsMessageData.HeaderInfo.SubCommandC.u32;

                // Hellos are acted on only when the ID matches this device and the boot code
                // version is in range. Other hellos are consumed without effect.
                if (id == ParentDevice.ID && BootCodeVersionIsOk(version))
                {
                    _bootCodeVersion = version;
                    var bootMode = CanEnterBootloader(version);
                    OnBootloaderEntry(bootMode);
                }
            }
            else if (commsMessageData.HeaderInfo.Command == CommsCommand.ccBootloader) // General bootloader response
            {
                ProcessResponse(commsMessageData.HeaderInfo.SubCommandA, commsMessageData.HeaderInfo.SubCommandB);
            }
            else if (commsMessageData.HeaderInfo.Command == CommsCommand.ccError) // OK, but no header and return direct response
            {
                ProcessError(commsMessageData.HeaderInfo.SubCommandA, commsMessageData.HeaderInfo.SubCommandB) ;
            }
            else
            {
                Factory.Logger.Log($"Unknown TCM Bootloader message received: Command: {commsMessageData.HeaderInfo.Command}", LogLevel.Warning);
            }
            
            // True is returned for every serial message, including unknown commands, so they are
            // treated as handled here.
            return true;
        }

        public override void Reset()
        {
            _bootloaderRequested = false;
            _responceTimer.Stop();
            ResetUploader();
            
            // Forces Disabled after ResetUploader, which keeps EnteredUnprompted, so a full reset
            // also leaves unprompted mode.
            Status = BootloaderStatus.Disabled;
        }
    }
}
