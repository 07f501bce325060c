/*
 * Specialises the uPDM4 device for its second protocol revision, which uses extended CAN
 * identifiers and a compact block of frames at offsets 0 to 6 from the base address.
 * SetupCanMessages registers the four receive frames with extended IDs. OnIdFrameDataReceived
 * splits the ID frame into two kinds chosen by its last byte: one confirms discovery against the
 * serial number encoded in the address, the other reports the firmware version. Each device owns
 * its own bootloader, built in the constructor with a reference back to the device.
 */
using Valvario.Common;
using Valvario.CAN;
using System;

namespace CyreZa.Core
{
    public class uPDM4v2 : uPDM4
    {
        #region Constants

        /// <summary>
        /// Requests and responses alternate: odd offsets go to the device, offsets 2, 4 and 6 come
        /// back, and the ID frame is offset 0.
        /// </summary>
        protected const int ID_FRAME_V2 = 0;
        protected const int CONFIG_READ_REQUEST_FRAME_V2 = 1;   // PC -> uPDM4
        protected const int CONFIG_READ_RESPONCE_FRAME_V2 = 2;  // uPDM4 -> PC
        protected const int CONFIG_WRITE_REQUEST_FRAME_V2 = 3;  // PC -> uPDM4
        protected const int CONFIG_WRITE_RESPONCE_FRAME_V2 = 4; // uPDM4 -> PC
        protected const int COMMAND_REQUEST_FRAME_V2 = 5;       // PC -> uPDM4
        protected const int COMMAND_RESPONCE_FRAME_V2 = 6;      // uPDM4 -> PC

        #endregion // Constants

        #region Properties

        public override int BaseAddressDefault => BASE_ADDRESS_DEFAULT_V2;
        /// <summary>
        /// Base addresses are 16 apart, the same step the serial check in OnIdFrameDataReceived
        /// divides by.
        /// </summary>
        public override int BaseAddressSpacing => 16;
        
        protected override bool UsesCanExtendedId => true;

        protected override int IdFrameOffset => ID_FRAME_V2;

        protected override int CommandResponseFrameOffset => COMMAND_RESPONCE_FRAME_V2;
        protected override int ConfigReadResponseFrameOffset => CONFIG_READ_RESPONCE_FRAME_V2;
        protected override int ConfigWriteResponseFrameOffset => CONFIG_WRITE_RESPONCE_FRAME_V2;

        protected override int CommandRequestFrameOffset => COMMAND_REQUEST_FRAME_V2;
        protected override int ConfigReadRequestFrameOffset => CONFIG_READ_REQUEST_FRAME_V2;
        protected override int ConfigWriteRequestFrameOffset => CONFIG_WRITE_REQUEST_FRAME_V2;

        /// <summary>
        /// A base of 0x200 gives 0x20F, covering all seven frame offsets.
        /// </summary>
        public override int AddressMaximum => CanBaseAddress + 16 - 1;

        public override IBootloader Bootloader => _bootloader;

        #endregion // Properties

        #region Fields

        private readonly uPDM4BootRev2 _bootloader;

        #endregion // Fields

        #region Constructors

        public uPDM4v2(int id, string name, string abbreviation, string rootPath, string fwExtension, int baseAddress = -1)
            : base(id, name, abbreviation, rootPath, fwExtension, baseAddress, 2)
        {
            // The bootloader is given this device, so each instance has its own.
            _bootloader = new uPDM4BootRev2(this);
        }

        #endregion // Constructors

        #region Message Interrogation Methods
        protected override void SetupCanMessages()
        {
            _can = new CommsCAN(this);

            // This will be our node.
            var node = new CanNode() { ID = BaseAddress, Label = Name };

            // ID Responce
            _idFrame = new CANFrameNormal
            {
                IdType = CanIdentifierTypes.Extended,
                ID = BaseAddress + IdFrameOffset,
                Direction = MessageDirections.Receive
            };
            _idFrame.SetTimeout(DISCOVERY_TIMEOUT);
            _idFrame.NewDataReceived += OnIdFrameDataReceived;
            _idFrame.MessageTimedOut += OnIdFrameMessageTimedOut;
            node?.AddMessage(_idFrame);

            // Command Responce
            _rxCommandResponce = new CANFrameNormal
            {
                IdType = CanIdentifierTypes.Extended,
                ID = BaseAddress + CommandResponseFrameOffset,
                Direction = MessageDirections.Receive
            };
            _rxCommandResponce.NewDataReceived += OnCommandResponse;
            _rxCommandResponce.MessageTimedOut += OnCommandResponceTimeout;
            node?.AddMessage(_rxCommandResponce);

            // Config Header Read Responce
            _rxConfigRead = new CANFrameNormal
            {
                IdType = CanIdentifierTypes.Extended,
                ID = BaseAddress + ConfigReadResponseFrameOffset,
                Direction = MessageDirections.Receive
            };
            _rxConfigRead.NewDataReceived += OnConfigReadResponce;
            _rxConfigRead.MessageTimedOut += OnConfigReadResponceTimeout;
            node?.AddMessage(_rxConfigRead);

            // Config Header Write Responce
            _rxConfigWrite = new CANFrameNormal
            {
                IdType = CanIdentifierTypes.Extended,
                ID = BaseAddress + ConfigWriteResponseFrameOffset,
                Direction = MessageDirections.Receive
            };
            _rxConfigWrite.NewDataReceived += OnConfigWriteResponce;
            _rxConfigWrite.MessageTimedOut += OnConfigWriteMessageTimedOut;
            node?.AddMessage(_rxConfigWrite);

            _can.Node = node;
            Comms = _can;
        }

        public override void RequestUpdateCounter()
        {
            // Devices whose firmware major version is below 2 are skipped; Firmware is
            // dereferenced without a check, so it must be set before calling.
            if (Firmware.Version.Major < 2)
                return;

            SendCommand(Commands.GetUpdateCounter);
        }

        protected override void OnIdFrameDataReceived(object sender, ICommsData message)
        {
            if (message.Id != BaseAddress + IdFrameOffset)
                return;

            _detectedVendorID = message.Bytes[0];
            _detectedDeviceID = message.Bytes[1];
            // In this revision the ID type sits in byte 7, leaving bytes 2 to 6 for the payload.
            int idType = message.Bytes[7];

            if (_detectedVendorID == VENDOR_ID_VALVARIO && _detectedDeviceID == DEVICE_ID_UPDM4)
            {
                // ID types other than 0 and 1 are ignored without changing Discovered.
                switch (idType)
                {
                    case 0:
                        // Type 0: bytes 2 and 3 hold the serial number, which must equal the
                        // frame's slot counted from the default base in steps of 16. Example: an
                        // ID 5 × 16 above BASE_ADDRESS_DEFAULT_V2 requires serial 5; any mismatch
                        // clears Discovered.
                        uint serial = ByteConverter.ToUInt16(message.Bytes, 2);
                        if ((message.Id - BASE_ADDRESS_DEFAULT_V2) / 16 == serial)
                        {
                            // The serial is adopted only while none is known, so one already held
                            // is never overwritten.
                            if (SerialNumber == 0)
                                SerialNumber = serial;

                            Discovered = true;
                            _idFrame.SetTimeout(DISCOVERY_TIMEOUT);
                            SendVariableUpdates();
                        }
                        else
                            Discovered = false;
                        break;
                    case 1:
                        // Type 1: bytes 2 to 4 give Major, Minor and Revision, and bytes 5 and 6
                        // the Build value; Discovered and the timeout are left as they are.
                        ushort crcCheck = ByteConverter.ToUInt16(message.Bytes, 5);

                        var fwVersion = new VersionInfo(message.Bytes[2], message.Bytes[3], message.Bytes[4], crcCheck);
                        // Updates and notifications fire only on a change, and Firmware.Version is
                        // written only while not connected.
                        if (!_detectedFirmware.Equals(fwVersion))
                        {
                            _detectedFirmware = fwVersion;
                            if (Firmware != null && !IsConnected)
                                Firmware.Version = fwVersion;

                            RaisePropertyChanged(nameof(FirmwareString));
                            OnFirmwareVersionChanged(fwVersion);
                        }
                        break;
                }
            }
            else
                Discovered = false;
        }
        #endregion // Message Interrogation Methods

        #region Private Methods
        #endregion // Private Methods
    }
}
