using CyreZa.Core.Languages;
using Valvario.Common;
using Valvario.CAN;

namespace CyreZa.Core
{
    /// <summary>
    /// Rev 2 boot code addresses each device separately, so several units can share the bus without
    /// an address clash.
    /// </summary>
    public class uPDM4BootRev2 : uPDM4Bootloader, IBootloader
    {
        #region Constants

        /// <summary>
        /// Fixed boot code version number for Rev 2.
        /// </summary>
        public const int BOOTCODE_VERSION_REV2 = 27;

        /// <summary>
        /// CAN address of the bootloader. The serial number is added later.
        /// </summary>
        private const int BASE_ADDRESS_REV2 = 0x4000;

        /// <summary>
        /// Offset to the bootloader Rx CAN address.
        /// </summary>
        private const int RX_OFFSET = 0;

        /// <summary>
        /// Offset to the bootloader Tx CAN address.
        /// </summary>
        private const int TX_OFFSET = 1;

        #endregion

        #region Properties

        public override string DeviceNotes => StringsGeneral.BootloaderNotes_uPDM4Rev2;

        public override string EntryTimedOutHelpMessage => StringsGeneral.BootloaderEntryHelp_uPDM4Rev2;

        public override int BootCodeMinVersion => BOOTCODE_VERSION_REV2;

        public override int BootCodeMaxVersion => BOOTCODE_VERSION_REV2;

        public override VersionInfo MinFirmwareVersion => new VersionInfo(2, 0, 0, 0);

        public override VersionInfo MaxFirmwareVersion => new VersionInfo(0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF);

        /// <summary>
        /// With a parent device, transmit is its base address plus one; without one, it is 0x4000 +
        /// 1 + serial, so serial 5 gives 0x4006.
        /// </summary>
        public override int CanTxAddress => ParentDevice != null ? ((IDevice)ParentDevice).BaseAddress + TX_OFFSET : BASE_ADDRESS_REV2 + 1 + (int)DeviceSerialNumber;

        /// <summary>
        /// Replies come on the base address itself; without a parent device that is 0x4000 +
        /// serial, so serial 5 gives 0x4005.
        /// </summary>
        public override int CanRxAddress => ParentDevice != null ? ((IDevice)(ParentDevice)).BaseAddress + RX_OFFSET : BASE_ADDRESS_REV2 + (int)DeviceSerialNumber;

        #endregion

        #region Constructors

        public uPDM4BootRev2(IValvarioDevice parentDevice) : base(parentDevice)
        {
            _parentDevice = parentDevice;
            InitCan();
        }

        #endregion

        #region Public Methods

        public void InitCan()
        {
            RequestCancel = false;
            Responce = Responces.BL_RESP_WAITING;

            ResetUploader();

            //Cannot run without device
            _gatewayAvailable = false;
            if (Factory.AppController.CanInterface?.Status == CanInterfaceStatus.Connected)
            {
                _gatewayAvailable = true;
            }
        }

        protected override void ConfigureGateway()
        {
            //No configuration needed.
        }

        public override void RestoreGateway()
        {
            //No restore needed.
        }

        /// <summary>
        /// Unlike the base version, a matched message is always reported as handled, even when its
        /// first byte is not a known response.
        /// </summary>
        public override bool OnNewCommsMessageReceived(ICommsData message)
        {
            if (message.Id != CanRxAddress)
            {
                return false; //Message is not for this bootloader.
            }

            ProcessReceivedData(message);
            return true;
        }

        #endregion
    }
}
