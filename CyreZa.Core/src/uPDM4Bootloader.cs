/*
 * CAN bootloader protocol for uPDM4 devices. It recognises the device's hello reply and may ask
 * the user whether to enter, then unlocks the device for programming. It streams the firmware file
 * in frames carrying 4 data bytes each, waiting for a write acknowledgement after every frame,
 * then checks the result with a CRC32 over the padded image and finally sends the run command.
 * Subclasses supply the Tx/Rx CAN addresses, the accepted boot code versions and the gateway
 * setup. Replies arrive through `OnNewCommsMessageReceived` into `ProcessReceivedData`, which
 * drives each next step. Every failure goes through `OnUploadFailed`, which resets the shared
 * state and restores the gateway.
 */
using CyreZa.Core.Languages;
using Force.Crc32;
using Valvario.Common;
using Valvario.CAN;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Text;

namespace CyreZa.Core
{
    /// <summary>
    /// Implements the generic uPDM4 boot communications protocol using the Common library.
    /// See the detailed documentation for the protocol in 012-011 uPDM4 Bootloader Protocol.pdf
    /// </summary>
    public abstract class uPDM4Bootloader : Bootloader
    {
        #region Constants

        //Constants as defined in the protocol

        //Content of the Magic byte in the 2nd byte of data in each message to and from the bootloader.
        public const int VALVARIO = 222;
        public const uint DATA_FLASH_ADDRESS = 0x400000;
        public const uint BL_SIZE = 2048;
        public const byte HEADER_MAGIC = 0xE2;
        /// <summary>
        /// The image size is rounded up to whole pages of this size, and the unlock request reports
        /// the size as a count of these pages.
        /// </summary>
        public const uint PAGE_SIZE = 64;
        public const uint ADDR_MASK = 0xFFFFFF00;
        /// <summary>
        /// Clears the low five bits of the size before the page count is computed in `Unlock`.
        /// </summary>
        public const uint SIZE_MASK = 0xFFFFFFE0;

        /// <summary>
        /// Quiet period used only for boot code versions from Rev 2 onward, to suppress repeated
        /// unprompted-entry dialogs.
        /// </summary>
        public const int DETECT_TIMEOUT_MS = 4000; //4 second timeout to re-enable detect mode


        /// <summary>
        /// First byte of every request. Each request is 8 bytes: command, a command-specific byte,
        /// `HEADER_MAGIC`, payload size, then up to 4 payload bytes.
        /// </summary>
        protected enum Commands 
        {
            BL_CMD_UNLOCK = 0xA0,
            BL_CMD_DATA   = 0xA1,
            BL_CMD_VERIFY = 0xA2,
            BL_CMD_RESET  = 0xA3,
            BL_CMD_RUN    = 0xA4,
        }

        /// <summary>
        /// First byte of every reply from the bootloader. `BL_RESP_WAITING` is only a local marker,
        /// set just before a request is sent.
        /// </summary>
        protected enum Responces
        {
            BL_RESP_WAITING      = 0,
            BL_RESP_HELLO        = 0x96,
            BL_RESP_OK           = 0x50,
            BL_RESP_OK_UNLOCK    = 0x51,
            BL_RESP_OK_WRITE     = 0x52,
            BL_RESP_OK_VERIFY    = 0x53,
            BL_RESP_OK_RUN       = 0x54,
            BL_RESP_ERROR        = 0x55,
            BL_RESP_ERROR_HEADER = 0x56,
            BL_RESP_ERROR_UNLOCK = 0x57,
            BL_RESP_ERROR_WRITE  = 0x58,
            BL_RESP_ERROR_VERIFY = 0x59,
            BL_RESP_ERROR_RUN    = 0x5A,
            BL_RESP_INVALID      = 0x5B,
            BL_RESP_CRC_OK       = 0x5C,
            BL_RESP_CRC_FAIL     = 0x5D,
            BL_RESP_SEQ_ERROR    = 0x5E,
        }

        #endregion

        #region Properties

        public abstract int BootCodeMinVersion { get; }

        public abstract int BootCodeMaxVersion { get; }

        public abstract int CanTxAddress { get; }

        public abstract int CanRxAddress { get; }

        #endregion

        #region Private Fields

        /// <summary>
        /// The fields below hold the state of one upload session and are shared by the request and
        /// reply methods; `ResetUploader` clears most of them.
        /// </summary>
        protected bool _gatewayAvailable = false;
        protected bool _transmitDone = false;
        /// <summary>
        /// `_detectedTime` and `_detected` are used only by the unprompted-entry checks in
        /// `CanEnterBootloader`.
        /// </summary>
        protected long _detectedTime = 0;
        protected bool _detected = false;
        protected int _bootCodeVersion = 0;

        /// <summary>
        /// Last reply code received; `SendFileData` requires it to be `BL_RESP_OK_WRITE` before
        /// sending any frame after the first.
        /// </summary>
        protected Responces Responce = Responces.BL_RESP_WAITING;
        protected string? _filePathToUpload = null;
        protected FileStream? _fileStream = null;
        protected BinaryReader? _reader = null;
        protected bool _uploadInProgress = false;
        protected bool _unlockInProgress = false;
        protected bool _unlocked = false;
        protected long _fileBytes = 0;
        /// <summary>
        /// Set to 4 by `UploadFirmware` and sent as the payload size of each data frame.
        /// </summary>
        protected int _bytesPerFrame = 0;
        /// <summary>
        /// A byte, so the sequence number wraps from 255 back to 0 after 256 frames (1024 data
        /// bytes).
        /// </summary>
        protected byte _seqPos = 0;
        protected byte _seqPosRx = 0;
        protected bool _runRequested = false;
        protected bool _running = false;
        protected uint _crc32 = 0;

        #endregion

        #region Constructors

        protected uPDM4Bootloader(IValvarioDevice parentDevice) : base(parentDevice) 
        {
        }

        #endregion

        #region Protected Methods

        protected abstract void ConfigureGateway();

        /// <summary>
        /// Returns true if the bootloader code version is in range.
        /// </summary>
        protected bool BootCodeVersionIsOk(int bootCodeVersion)
        {
            // Inclusive on both ends. Both subclasses set min equal to max, so each accepts
            // exactly one version: 26 for Rev 1, 27 for Rev 2.
            return (bootCodeVersion >= BootCodeMinVersion && bootCodeVersion <= BootCodeMaxVersion);
        }

        /// <summary>
        /// Determines if the application should automatically enter the bootloader based upon comms data from a device.
        /// </summary>
        /// <param name="bootCodeVersion">Boot code version reported by the device.</param>
        /// <returns>The bootloader entry option to apply.</returns>
        protected override BootloaderEntryOptions CanEnterBootloader(int bootCodeVersion)
        {
            // Stored before the range check, so a rejected version is still recorded.
            _bootCodeVersion = bootCodeVersion;

            if (!BootCodeVersionIsOk(bootCodeVersion))
            {
                Factory.Logger.Log(Errors.BootloaderMinVersionNotMet, LogLevel.Error);
                return BootloaderEntryOptions.DoNotEnter;
            }

            //Unprompted bootloader entry can occur if the hello message is broadcast by a device when we have an open connection.
            if (!_bootloaderRequested && _appController.CurrentDevice == null)
            {
                //BC-965 - avoid multiple dialogs appearing.
                if (bootCodeVersion >= uPDM4BootRev2.BOOTCODE_VERSION_REV2)
                {
                    //Ignore if we're in a detect cycle, or we have opened a bootloader dialog in the last 4 seconds.
                    long currTime = Environment.TickCount64;
                    // Example: a hello at tick 10000 with `_detectedTime` at 7000 gives 3000 ms,
                    // which is under 4000, so it is ignored. Because the timestamp is updated even
                    // when ignoring, a steady stream of hellos keeps being ignored.
                    long timeDiff = currTime - _detectedTime;

                    _detectedTime = currTime;
                    if (_detected || timeDiff < DETECT_TIMEOUT_MS)
                    {
                        return BootloaderEntryOptions.DoNotEnter;
                    }
                }

                // `AskQuestion` blocks until the user answers, and `_detected` stays true for that
                // whole time so hellos arriving meanwhile are dropped.
                _detected = true; //Wait until the firmware update dialog is closed
                String message = ((IDevice)(ParentDevice)).Name + ": " + StringsGeneral.BootloaderDetected;
                bool bootloaderConfirm = Factory.Dialogs.AskQuestion("Enter Bootloader?", message, StringsGeneral.Yes, StringsGeneral.No);
                _detected = false;
                // Restarts the quiet period from when the dialog closed, not from when it opened.
                _detectedTime = Environment.TickCount64; //time stamp the dialog closure
                if (bootloaderConfirm)
                {
                    return BootloaderEntryOptions.UnpromptedBootloader;
                }
            }
            // Used when a bootloader was requested, a device is already open, or the user
            // declined.
            return base.CanEnterBootloader(bootCodeVersion);
        }

        protected void CloseConnection()
        {
        }

        protected virtual bool InitialiseCanBootloader(string filePathToUpload)
        {
            // Clears any previous session, including the file path, so the new path is stored only
            // once the interface is confirmed connected.
            ResetUploader();

            ICanInterface? canInterface = Factory.AppController.CanInterface;
            if (canInterface == null)
            {
                Factory.Logger.Log("Cannot run uPDM4 bootloader. No CAN interface.", LogLevel.Warning);
                return false;
            }

            // The connection is made without prompting because the interface is used in the
            // background for bootloader traffic.
            if (canInterface.Status != CanInterfaceStatus.Connected)
            {
                //Do not prompt the user because we are using the CAN interface in the background for bootloader communications.
                canInterface.Connect(-1, false);
            }
            if (canInterface.Status == CanInterfaceStatus.Connected)
            {
                _filePathToUpload = filePathToUpload;

                // `_bootloaderRequested` is set last, so a hello arriving after this is not
                // treated as unprompted entry.
                ConfigureGateway();
                OnInitialised();
                _bootloaderRequested = true;
                return true;
            }

            // Returns false when the interface could not be connected; no state other than the
            // reset has changed.
            return false;
        }

        #endregion

        #region Public Methods

        public override bool InitialiseBootloader(string filePathToUpload)
        {
            return InitialiseCanBootloader(filePathToUpload);
        }

        public override bool OnNewCommsMessageReceived(ICommsData message)
        {
            // Only frames addressed to this bootloader's Rx CAN id are decoded; everything else is
            // left for other handlers.
            if (message.Id == CanRxAddress)
            {
                return ProcessReceivedData(message);
            }
            return false;
            
        }

        protected virtual bool ProcessReceivedData(ICommsData message)
        {
            // Any reply from the bootloader clears pending retries and restarts the response timer
            // before it is decoded.
            _retriesRemaining = 0;
            ResetResponseTimer(false); 

            switch (message.Bytes[0])
            {
                case (byte)Responces.BL_RESP_HELLO:
                    Responce = Responces.BL_RESP_HELLO;
                    // Hello layout: byte 1 must equal `VALVARIO` and byte 2 carries the boot code
                    // version; a hello that fails either check is recorded but otherwise ignored.
                    int valvarioId = message.Bytes[1];
                    int bootCodeVersion = message.Bytes[2];
                    if (valvarioId == VALVARIO && BootCodeVersionIsOk(bootCodeVersion))
                    {
                        _bootCodeVersion = bootCodeVersion;
                        BootloaderEntryOptions option =  CanEnterBootloader(bootCodeVersion); //allow overriding
                        OnBootloaderEntry(option);
                    }
                    break;

                case (byte)Responces.BL_RESP_OK_UNLOCK:
                    Responce = Responces.BL_RESP_OK_UNLOCK;
                    // Acts only on the first unlock acknowledgement of a pending unlock;
                    // duplicates do not start a second data stream.
                    if (_unlocked == false && _unlockInProgress)
                    {
                        OnUnlock(); //Device is now unlocked for programming
                        SendFileData();
                    }
                    break;

                case (byte)Responces.BL_RESP_OK_WRITE:
                    Responce = Responces.BL_RESP_OK_WRITE;
                    byte seqRx = message.Bytes[1];
                    if (_uploadInProgress)
                    {
                        // Stop-and-wait: each write acknowledgement records the echoed sequence
                        // number and triggers sending exactly one more frame.
                        _seqPosRx = seqRx;
                        SendFileData();
                    }
                    break;

                // Only recorded. Verify progress is driven by the CRC replies instead.
                case (byte)Responces.BL_RESP_OK:
                case (byte)Responces.BL_RESP_OK_VERIFY:
                    Responce = (Responces)message.Bytes[0];
                    break;

                case (byte)Responces.BL_RESP_ERROR:
                case (byte)Responces.BL_RESP_ERROR_UNLOCK:
                case (byte)Responces.BL_RESP_ERROR_WRITE:
                case (byte)Responces.BL_RESP_ERROR_VERIFY:
                case (byte)Responces.BL_RESP_ERROR_RUN:
                    // The enum name of the error code becomes the failure reason shown to the
                    // user.
                    Responce = (Responces)message.Bytes[0];
                    OnUploadFailed(Responce.ToString());
                    break;

                case (byte)Responces.BL_RESP_INVALID:
                    Responce = Responces.BL_RESP_INVALID;
                    OnUploadFailed(Errors.InvalidRequest);
                    break;

                case (byte)Responces.BL_RESP_CRC_OK:
                    Responce = Responces.BL_RESP_CRC_OK;
                    OnVerifyComplete(true);
                    break;

                case (byte)Responces.BL_RESP_CRC_FAIL:
                    Responce = Responces.BL_RESP_CRC_FAIL;
                    OnVerifyComplete(false);
                    break;

                case (byte)Responces.BL_RESP_SEQ_ERROR:
                    Responce = Responces.BL_RESP_SEQ_ERROR;
                    OnUploadFailed(Errors.DataSequenceError);
                    break;

                case (byte)Responces.BL_RESP_OK_RUN:
                    Responce = Responces.BL_RESP_OK_RUN;
                    OnRunOK();
                    break;

                default:
                    // Unknown reply codes are ignored while the bootloader is disabled, so idle
                    // traffic on the Rx id does not cause failures.
                    if (Status == BootloaderStatus.Disabled)
                    {
                        return false;
                    }
                    OnUploadFailed(Errors.InvalidResponce);
                    break;
            }

            return true;
        }

        public override bool UploadFirmware(string filePath)
        {
            // The gateway is configured again here because upload can start from
            // `OnBootloaderEntry` without going through `InitialiseCanBootloader`.
            ConfigureGateway();

            try
            {
                _fileStream = new(filePath, FileMode.Open, FileAccess.Read);
                _reader = new BinaryReader(_fileStream, Encoding.UTF8, false);
                _bytesPerFrame = 4;
                _bytesDone = 0;
                _fileBytes = _fileStream.Length;
                // Rounds up to a whole page. Example: a 100-byte file gives 100 + (64 - 36) = 128
                // total bytes.
                _totalBytes = _fileBytes + (PAGE_SIZE - (_fileBytes % PAGE_SIZE));
                _seqPos = 0;
            }
            catch (Exception ex) 
            {
                OnUploadFailed(ex.Message);
                return false;
            }

            //new firmware is loaded from within unlock response if we previously failed to verify.
            if (_uploadInProgress == false)
            {
                Unlock(); //request unlock for programming
            }
            
            return true;
        }

        protected override void OnBootloaderEntry(BootloaderEntryOptions entryMode)
        {
            // On unprompted entry, the firmware updater is opened on the UI dispatcher because
            // replies arrive on the comms thread.
            base.OnBootloaderEntry(entryMode);
            if (entryMode == BootloaderEntryOptions.UnpromptedBootloader)
            {
                //Device has requested bootloader entry. If Uploader has not been opened, take no further action
                OnBootloaderEnteredUnprompted();
                Factory.RunDispatcherAction(() =>
                {
                    Factory.Dialogs.ShowFirmwareUpdater(ParentDevice!);
                });
            }
            else if (entryMode == BootloaderEntryOptions.EnterImmediately)
            {
                if (_filePathToUpload == null)
                {
                    //BC-989: Use the last (most recent) firmware file in the list.
                    List<IFirmwareFile> firmwareFiles = Devices.GetDeviceSignature(((IDevice)ParentDevice!).DeviceType, ParentDevice.Revision).GetFirmwareFiles();
                    if (firmwareFiles != null && firmwareFiles.Count > 0)
                    {
                        // When no file was chosen, the last entry in the device signature's
                        // firmware file list is used.
                        _filePathToUpload = firmwareFiles[firmwareFiles.Count - 1].FilePath;
                    }
                }

                if (_filePathToUpload != null)
                {
                    UploadFirmware(_filePathToUpload);
                }
            }
        }

        protected override void OnUploadComplete()
        {
            // Verification starts as soon as the last frame is acknowledged, with the response
            // timer stopped until the verify request restarts it.
            _uploadInProgress = false;
            _responceTimer.Stop();
            VerifyFirmware(_filePathToUpload!);
            base.OnUploadComplete();
        }

        protected override void OnUploadFailed(string reason)
        {
            // Order matters: stop the timer, clear the session state, restore the gateway, then
            // let the base class report the failure.
            _responceTimer.Stop();
            ResetUploader();
            CloseConnection();
            RestoreGateway();
            base.OnUploadFailed(reason);
        }

        public override bool VerifyFirmware(string filePath)
        {
            // Releases the upload's file handle before the same file is opened again for reading.
            _fileStream?.Close();

            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fileStream))
            {
                // The buffer matches what was written to the device: file bytes followed by 0xFF
                // padding up to `_totalBytes`. Example: a 100-byte file gets 28 bytes of 0xFF.
                byte[] fileBytes = new byte[_totalBytes];
                for (int i = 0; i < _totalBytes; i++)
                {
                    if(i < fileStream.Length)
                    {
                        fileBytes[i] = (byte)fileStream.ReadByte();
                    }
                    else
                    {
                        fileBytes[i] = 0xFF;
                    }
                }
                fileStream.Close();//'using' is keeping this open, so close it manually

                Crc32Algorithm fwCrc32 = new Crc32Algorithm(false);
                byte[] result = fwCrc32.ComputeHash(fileBytes, 0, (int)_totalBytes);

                // The hash bytes are read as a uint and every bit is inverted before the value is
                // sent.
                uint newCrc = BitConverter.ToUInt32(result,0);
                _crc32 = newCrc ^ 0xFFFFFFFF;

                // Messages come from a pool. Each rented message is returned after sending, and an
                // empty pool aborts the upload.
                Valvario.CAN.CanDataStd message = CanDataStd.Rent(CanTxAddress, 8);
                if (message == null)
                {
                    OnUploadFailed("CAN message pool limit reached.");
                    return false;
                }

                message.Bytes[0] = (byte)Commands.BL_CMD_VERIFY;
                message.Bytes[1] = 0x00;  //command specific
                message.Bytes[2] = HEADER_MAGIC;  //magic number
                message.Bytes[3] = sizeof(uint); //Size of data
                byte[] crcBytes = BitConverter.GetBytes(_crc32);
                Array.Copy(crcBytes, 0, message.Bytes, 4, crcBytes.Length.LimitToRange(0, 4)); //Range limit to satisfy coverity warning
                Factory.AppController.CanInterface?.SendCanMessage(message);
                CanDataStd.Return(message);

                ResetResponseTimer(false);

                // The device then answers with `BL_RESP_CRC_OK` or `BL_RESP_CRC_FAIL`, and
                // `ProcessReceivedData` passes the result to `OnVerifyComplete`.
                Status = BootloaderStatus.VerifyRequested;
                return true;
            }
        }

        protected override void OnRunOK()
        {
            _running = true;
            _runRequested = false;
            _responceTimer.Stop();
            ResetUploader();
            CloseConnection();
            base.OnRunOK();
        }

        protected void ResetUploader()
        {
            // Returns every session flag, counter and open file to idle so a new upload starts
            // from sequence 0.
            _runRequested = false;
            _running = false;
            _bootloaderRequested = false;
            _uploadInProgress = false;
            _unlockInProgress = false;
            _unlocked = false;
            _transmitDone = false;

            _seqPos = 0;
            _seqPosRx = 0;
            _fileBytes = 0;
            _totalBytes = 0;
            _bytesDone = 0;
            _bytesPerFrame = 0;
            _filePathToUpload = null;

            _fileStream?.Dispose();
            _fileStream = null;

            _reader?.Dispose();
            _reader = null;

            _crc32 = 0;

            // An unprompted-entry status is kept across the reset, and the backing field is
            // written directly. Rev 1's `ConfigureGateway` reads this status to skip gateway
            // changes.
            if (Status != BootloaderStatus.EnteredUnprompted)
            {
                _status = BootloaderStatus.Disabled;
            }
        }

        protected virtual void Unlock()
        {
            Valvario.CAN.CanDataStd message = CanDataStd.Rent(CanTxAddress, 8);
            if (message == null)
            {
                OnUploadFailed("CAN message pool limit reached.");
                return;
            }

            message.Bytes[0] = (byte)Commands.BL_CMD_UNLOCK;
            message.Bytes[1] = 0;  //command specific
            message.Bytes[2] = HEADER_MAGIC;
            // The payload is two ushorts: maximum frame size, then page count.
            message.Bytes[3] = sizeof(ushort)*2;
            ushort maxFrameSize = 32;
            // Example: 128 total bytes masked stays 128, and 128 / 64 = 2 pages.
            ushort totalPages = (ushort)((_totalBytes & SIZE_MASK) / PAGE_SIZE);

            ByteConverter.WriteValueToBuffer(Valvario.Common.DataTypes.UInt16, message.Bytes, 4, maxFrameSize);
            ByteConverter.WriteValueToBuffer(Valvario.Common.DataTypes.UInt16, message.Bytes, 4 + sizeof(ushort), totalPages);
            // The request is sent only once per session; a repeated call just returns the rented
            // message to the pool.
            if (!_unlockInProgress)
            {
                _unlockInProgress = true;
                Responce = Responces.BL_RESP_WAITING;
                Factory.AppController.CanInterface?.SendCanMessage(message);

                ResponseTimeout = 4000; 
                Status = BootloaderStatus.UnlockRequested;
            }
            CanDataStd.Return(message);
        }

        protected override void OnUnlock()
        {
            // Setting `_uploadInProgress` here is what lets `SendFileData` pass its precondition
            // check.
            _unlocked = true;
            _unlockInProgress = false;
            _uploadInProgress = true;
            base.OnUnlock();
        }

        protected virtual void SendFileData()
        {
            // Fails when there is no file, no unlocked session, or an empty image, and zeroes the
            // counters first.
            if (_filePathToUpload == null || !_uploadInProgress || !_unlocked || _totalBytes < 1)
            {
                _seqPos = 0;
                _totalBytes = 0;
                OnUploadFailed(Errors.NoFileToUpload);
                return;
            }

            if (_totalBytes > 0 && _bytesDone == 0)
            {
                OnUploadStarted();
            }

            // Because `_totalBytes` is a multiple of 64 and each frame adds 4, `_bytesDone`
            // reaches `_totalBytes` exactly.
            if (_totalBytes - _bytesDone <= 0)
            {
                _fileStream!.Close();
                OnUploadComplete();
                return;
            }

            // Cancellation is checked between frames, so it takes effect on the next
            // acknowledgement.
            if (RequestCancel)
            {
                OnUploadFailed(Errors.UserCancelled);
                return;
            }

            // After the first frame, only a write acknowledgement may trigger the next one; any
            // other stored reply aborts.
            if (_bytesDone > 0 && Responce != Responces.BL_RESP_OK_WRITE)
            {
                OnUploadFailed(Errors.WriteError);
                return;
            }

            _uploadInProgress = true;
            Status = BootloaderStatus.UploadInProgress;
            byte headerSize = 0x04;
            int lastFrameSize = (int)Math.Min(_bytesPerFrame, _totalBytes - _bytesDone);
            Valvario.CAN.CanDataStd message = CanDataStd.Rent(CanTxAddress, 8);
            if (message == null)
            {
                OnUploadFailed("CAN message pool limit reached.");
                return;
            }

            message.Bytes[0] = (byte)Commands.BL_CMD_DATA;
            message.Bytes[1] = _seqPos;
            message.Bytes[2] = HEADER_MAGIC;
            message.Bytes[3] = (byte)_bytesPerFrame;
            // Fills payload bytes 4 to 7 from the file, padding with 0xFF once the file is
            // exhausted; `_bytesDone` counts padding too.
            for (int byteIndex = headerSize; byteIndex < 8; byteIndex ++)
            {
                if (_bytesDone < _fileBytes)
                {
                    message.Bytes[byteIndex] = _reader!.ReadByte();
                }
                else
                {
                    message.Bytes[byteIndex] = 0xFF;
                }
                _bytesDone++;
            }

            Responce = Responces.BL_RESP_WAITING;
            Factory.AppController.CanInterface?.SendCanMessage(message);
            CanDataStd.Return(message);
            _seqPos++;
            ResponseTimeout = 4000;

            // 32 bytes is 8 frames, so progress is reported once every 8 acknowledged writes.
            if (_bytesDone % 32 == 0)
            {
                //updating progress every frame can overwhelm the UI
                UpdateProgress(Progress);
            }
        }

        protected override void OnResponseTimeout()
        {
            // Depends on the numeric order of `BootloaderStatus`: any status from `EntryRequested`
            // to `VerifyRequested` counts as an entry timeout, and any other status except run or
            // complete counts as a failed upload.
            if (Status >= BootloaderStatus.EntryRequested && Status <= BootloaderStatus.VerifyRequested)
            {
                OnBootloaderEntryTimeout();
            }
            else if(Status != BootloaderStatus.RunOk && Status != BootloaderStatus.UploadComplete)
            {
                OnUploadFailed(Errors.ResponceTimeout);
            }
            base.OnResponseTimeout();
        }

        protected override void OnVerifyComplete(bool pass)
        {
            base.OnVerifyComplete(pass);
            // A passing CRC leads directly to running the new firmware, and a failing one ends the
            // session through the failure path.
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
            Valvario.CAN.CanDataStd message = CanDataStd.Rent(CanTxAddress, 8);
            if (message == null)
            {
                OnUploadFailed("CAN message pool limit reached.");
                return;
            }

            message.Bytes[0] = (byte)Commands.BL_CMD_RUN;
            message.Bytes[1] = 0;  //command specific, not used
            message.Bytes[2] = HEADER_MAGIC;
            message.Bytes[3] = 4; //Size of data. uint.
            // Sent only once; the device sends no reply, so the timeout is disabled and success is
            // reported at once.
            if (!_runRequested)
            {
                _runRequested = true;
                Responce = Responces.BL_RESP_WAITING;
                Factory.AppController.CanInterface?.SendCanMessage(message);

                ResponseTimeout = 0;//no response expected.
                OnRebootRequested();
                OnRunOK();
            }

            CanDataStd.Return(message);
        }

        public override void Reset()
        {
            // Used to abandon a session from outside; it clears the request flag, stops the timer
            // and returns the gateway and status to idle.
            _bootloaderRequested = false;
            _responceTimer.Stop();
            ResetUploader();
            CloseConnection();
            RestoreGateway();
            Status = BootloaderStatus.Disabled;
        }

        #endregion
    }
}
