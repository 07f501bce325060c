using CyreZa.Core.Languages;
using Valvario.Common;
using Valvario.CAN;

namespace CyreZa.Core
{
    /// <summary>
    /// Implements the Rev 1 uPDM4 boot communications protocol using the Common library.
    /// </summary>
    public class uPDM4BootRev1 : uPDM4Bootloader, IBootloader
    {
        #region Constants

        /// <summary>
        /// CAN address of the bootloader
        /// </summary>
        private const int BASE_ADDRESS_REV1 = 1114;

        /// <summary>
        /// Fixed boot code version number for Rev 1.
        /// </summary>
        public const int BOOTCODE_VERSION_REV1 = 26;

        /// <summary>
        /// Offset to the bootloader Rx CAN address.
        /// </summary>
        private const int RX_OFFSET = -1;

        /// <summary>
        /// Offset to the bootloader Tx CAN address.
        /// </summary>
        private const int TX_OFFSET = 0;

        #endregion

        #region Private Fields

        /// <summary>
        /// The single Rev 1 instance is built for the revision 1 uPDM4 signature when the class is
        /// first used, so every Rev 1 upload shares one set of upload state.
        /// </summary>
        private static readonly uPDM4BootRev1 _instance = new uPDM4BootRev1(Devices.GetDeviceSignature(DeviceTypes.uPDM4, 1).Device);

        #endregion

        #region Properties

        public static uPDM4BootRev1 Instance { get { return _instance; } }

        public override string DeviceNotes => StringsGeneral.BootloaderNotes_uPDM4;

        public override string EntryTimedOutHelpMessage => StringsGeneral.BootloaderEntryHelp_uPDM4;

        public override int BootCodeMinVersion => BOOTCODE_VERSION_REV1;

        public override int BootCodeMaxVersion => BOOTCODE_VERSION_REV1;

        public override VersionInfo MinFirmwareVersion => new VersionInfo(0, 0, 0, 0);

        public override VersionInfo MaxFirmwareVersion => new VersionInfo(1, 0xFFFF, 0xFFFF, 0xFFFF);

        public override int CanTxAddress => BASE_ADDRESS_REV1;

        /// <summary>
        /// Rev 1 receives on the address one below its transmit address, so replies arrive on 1113
        /// while commands go to 1114.
        /// </summary>
        public override int CanRxAddress => BASE_ADDRESS_REV1 - 1;

        #endregion

        #region Constructors

        /// <summary>
        /// Private so that only the shared Instance can exist for Rev 1.
        /// </summary>
        private uPDM4BootRev1(IValvarioDevice device) : base(device)
        {
            InitCan();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clears cancel, response and upload state, and marks the gateway usable only when the CAN
        /// interface is already connected.
        /// </summary>
        public void InitCan()
        {
            RequestCancel = false;
            Responce = Responces.BL_RESP_WAITING;

            ResetUploader();

            //Cannot run bootloader without device
            _gatewayAvailable = false;
            if (Factory.AppController.CanInterface?.Status == CanInterfaceStatus.Connected)
            {
                _gatewayAvailable = true;
            }
        }

        protected override void ConfigureGateway()
        {
            // A device reporting Rev 2 boot code or later keeps the current bus settings, so
            // nothing is changed here.
            if (_bootCodeVersion >= uPDM4BootRev2.BOOTCODE_VERSION_REV2)
            {
                //uPDM4 boot rev 2 onwards does not need us to change the CAN interface
                return;
            }

            if (Status == BootloaderStatus.EnteredUnprompted)
            {
                //No CAN Interface required for unprompted boot
                return;
            }

            ICanInterface? canInterface = Factory.AppController.CanInterface;
            if (canInterface == null)
            {
                return;
            }

            // Already at 1000 nominal, so reconfiguring would only reset the interface for
            // nothing.
            if (canInterface.BitRateNominal == CanBitRatesNominal.CAN_1M)
            {
                return;
            }

            RaiseMessageEvent(StringsGeneral.BootloaderConfiguringCANGateway);

            CanInterfaceConfig config = new CanInterfaceConfig
            {
                BitRateNominal = CanBitRatesNominal.CAN_1M,
                BitRateFast = CanBitRatesFast.CAN_2M,
                SilentOnBus = false,
                DataRateMode = CanDataRateModes.FlexibleDataRate,
                TerminationResistor = canInterface.Config.TerminationResistor
            };

            //Gateway Config 
            canInterface.SetConfig(config);
            //CAN modules in the indie devices need time to get ready after a reset.
            Thread.Sleep(1000);
        }

        public override void RestoreGateway()
        {
            ICanInterface? canInterface = Factory.AppController.CanInterface;
            if (canInterface == null)
            {
                return;
            }

            RaiseMessageEvent(StringsGeneral.BootloaderRestoreCANGateway);
            // Puts back the stored interface configuration that was replaced in ConfigureGateway.
            canInterface.SetConfig(CanConfig.Read()!);
        }

        #endregion
    }
}
