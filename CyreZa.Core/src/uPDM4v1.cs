/*
 * Specialises the uPDM4 device for its first protocol revision, which uses standard CAN
 * identifiers at fixed offsets from the device's base address. The overridden offsets tell the
 * base class where each frame lives. SetupCanMessages builds the receive frames and attaches them
 * to a CAN node, and OnIdFrameDataReceived turns the ID frame into discovery state and the
 * detected firmware version. A valid ID frame re-arms the discovery timeout and triggers variable
 * updates.
 */
using Valvario.Common;
using Valvario.CAN;
using System;

namespace CyreZa.Core
{
    public class uPDM4v1 : uPDM4
    {
        #region Constants

        /// <summary>
        /// Offsets are added to the base address: ID frame at 0, responses at 13 to 15, requests at
        /// 29 to 31.
        /// </summary>
        protected const int ID_FRAME_V1 = 0;

        protected const int COMMAND_RESPONCE_FRAME_V1 = 13;
        protected const int CONFIG_READ_RESPONCE_FRAME_V1 = 14;
        protected const int CONFIG_WRITE_RESPONCE_FRAME_V1 = 15;
        protected const int COMMAND_REQUEST_FRAME_V1 = 29;
        protected const int CONFIG_READ_REQUEST_FRAME_V1 = 30;
        protected const int CONFIG_WRITE_REQUEST_FRAME_V1 = 31;

        #endregion // Constants

        #region Properties

        public override int BaseAddressDefault => BASE_ADDRESS_DEFAULT_V1;
        /// <summary>
        /// Base addresses of neighbouring devices are 32 apart in this revision.
        /// </summary>
        public override int BaseAddressSpacing => 32;

        protected override int IdFrameOffset => ID_FRAME_V1;

        protected override int CommandResponseFrameOffset => COMMAND_RESPONCE_FRAME_V1;
        protected override int ConfigReadResponseFrameOffset => CONFIG_READ_RESPONCE_FRAME_V1;
        protected override int ConfigWriteResponseFrameOffset => CONFIG_WRITE_RESPONCE_FRAME_V1;

        protected override int CommandRequestFrameOffset => COMMAND_REQUEST_FRAME_V1;
        protected override int ConfigReadRequestFrameOffset => CONFIG_READ_REQUEST_FRAME_V1;
        protected override int ConfigWriteRequestFrameOffset => CONFIG_WRITE_REQUEST_FRAME_V1;

        /// <summary>
        /// With _rxOffset at 16 this is CanBaseAddress + 15; a base of 0x100 gives 0x10F.
        /// </summary>
        public override int AddressMaximum => CanBaseAddress + _rxOffset - 1;
        public override IBootloader Bootloader => uPDM4BootRev1.Instance;

        #endregion // Properties

        #region Fields

        protected int _rxOffset = 16;
        protected int _txOffset;
        protected bool _usingExtId;

        #endregion // Fields

        #region Constructors

        public uPDM4v1(int id, string name, string abbreviation, string rootPath, string fwExtension, int baseAddress = -1)
    		: base(id, name, abbreviation, rootPath, fwExtension, baseAddress, 1)
        {
            _usingExtId = false;
        }

        #endregion // Constructors

        #region Public Methods
        #endregion // Public Methods

        #region Message Interrogation Methods
        protected override void SetupCanMessages()
        {
            // A fresh CommsCAN and node are built on each call; the four receive frames are
            // registered on the node before the node is attached to _can and _can becomes Comms.
            _can = new CommsCAN(this);

            // This will be our node.
            var node = new CanNode() { ID = BaseAddress, Label = Name };

            // ID Responce
            _idFrame = new CANFrameNormal
            {
                ID = BaseAddress + IdFrameOffset,
                Direction = MessageDirections.Receive
            };
            // The timeout routes silence to OnIdFrameMessageTimedOut; each valid ID frame re-arms
            // it.
            _idFrame.SetTimeout(DISCOVERY_TIMEOUT);
            _idFrame.NewDataReceived += OnIdFrameDataReceived;
            _idFrame.MessageTimedOut += OnIdFrameMessageTimedOut;
            node?.AddMessage(_idFrame);

            // Command Responce
            _rxCommandResponce = new CANFrameNormal
            {
                ID = BaseAddress + CommandResponseFrameOffset,
                Direction = MessageDirections.Receive
            };
            _rxCommandResponce.NewDataReceived += OnCommandResponse;
            _rxCommandResponce.MessageTimedOut += OnCommandResponceTimeout;
            node?.AddMessage(_rxCommandResponce);

            // Config Header Read Responce
            _rxConfigRead = new CANFrameNormal
            {
                ID = BaseAddress + ConfigReadResponseFrameOffset,
                Direction = MessageDirections.Receive
            };
            _rxConfigRead.NewDataReceived += OnConfigReadResponce;
            _rxConfigRead.MessageTimedOut += OnConfigReadResponceTimeout;
            node?.AddMessage(_rxConfigRead);

            // Config Header Write Responce
            _rxConfigWrite = new CANFrameNormal
            {
                ID = BaseAddress + ConfigWriteResponseFrameOffset,
                Direction = MessageDirections.Receive
            };
            _rxConfigWrite.NewDataReceived += OnConfigWriteResponce;
            _rxConfigWrite.MessageTimedOut += OnConfigWriteMessageTimedOut;
            node?.AddMessage(_rxConfigWrite);

            _can.Node = node;
            Comms = _can;
        }

        protected override void OnIdFrameDataReceived(object sender, ICommsData message)
        {
            // Frames with any other identifier are ignored.
            if (message.Id != BaseAddress + IdFrameOffset)
                return;

            _detectedVendorID = message.Bytes[0];
            _detectedDeviceID = message.Bytes[1];
            // Byte 2 serves both as the ID type check and as the major version, so only major
            // versions 0 and 1 pass.
            int idType = message.Bytes[2];

            if (_detectedVendorID == VENDOR_ID_VALVARIO && _detectedDeviceID == DEVICE_ID_UPDM4 && idType <= 1)
            {
                // Bytes 5 and 6 form the Build part; bytes 2 to 4 give Major, Minor and Revision,
                // so 1, 4, 2 yields 1.4.2 plus that Build value.
                ushort crcCheck = ByteConverter.ToUInt16(message.Bytes, 5, true);

                var fwVersion = new VersionInfo(message.Bytes[2], message.Bytes[3], message.Bytes[4], crcCheck);
                // State and notifications change only when the version differs from the last one
                // seen; Firmware.Version is overwritten only while not connected.
                if (!_detectedFirmware.Equals(fwVersion))
                {
                    _detectedFirmware = fwVersion;
                    if (Firmware != null && !IsConnected)
                        Firmware.Version = fwVersion;
                    RaisePropertyChanged(nameof(FirmwareString));
                    OnFirmwareVersionChanged(fwVersion);
                }

                // Discovery is confirmed, the timeout restarted and variable updates sent, in that
                // order.
                Discovered = true;
                _idFrame.SetTimeout(DISCOVERY_TIMEOUT);
                SendVariableUpdates();
            }
            else
                Discovered = false;
        }
        #endregion // Message Interrogation Methods

        #region Private Methods
        #endregion // Private Methods
    }
}
