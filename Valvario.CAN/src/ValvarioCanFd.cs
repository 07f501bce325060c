/*
 * Adapts the shared PCAN-based interface code to the Valvario MCAN-FD device and adds control of
 * its silent and bus-termination digital pins. Device presence goes into a shared static flag, so
 * this interface and the plain PCAN one each see whether the other has claimed a device. While
 * connected, each status check also reads the supply voltage from the analog input.
 */
using Valvario.Common;
using Peak.Can.Basic.BackwardCompatibility;
using System.Linq;

namespace Valvario.CAN
{
    public  class ValvarioCanFd : PeakCanBase, ICanInterface
    {
        #region Singleton

        private static readonly ValvarioCanFd _instance = new();

        public ValvarioCanFd()
        {
            // These values set the library and device names used in log messages and the flag that
            // marks this interface as the Valvario one.
            pLibraryName = "M-CAN";
            pDeviceName = "Valvario MCAN-FD";
            pIsValvarioInterface = true;
        }

        public static ValvarioCanFd GetInstance()
        {
            return _instance;
        }

        #endregion

        public override CanInterfaceTypes InterfaceType => CanInterfaceTypes.ValvarioMCAN;

        /// <summary>
        /// The output mask combines the two pin masks below: 0x0004 | 0x0010 = 0x0014.
        /// </summary>
        private const uint OutputsMask = 0x0014;        // B0010100
        private const uint SilentPinMask = 0x0004;      // B00000100
        private const uint TermPinMask = 0x0010;        // B00010000   
        

        #region Properties

        private double _supplyVolts;
        public double SupplyVolts
        {
            get => _supplyVolts;
            set
            {
                // The string form is refreshed only when SetProperty reports that the value
                // changed.
                if (SetProperty(ref _supplyVolts, value))
                {
                    RaisePropertyChanged(nameof(SupplyVoltsString));
                }
            }
        }

        public string SupplyVoltsString => $"{_supplyVolts:0.000 V}";

        #endregion

        #region Metods

        // Assign the relevant members from the incoming config data
        public override bool SetConfig(CanInterfaceConfig config)
        {
            return SetInterfaceConfig(config);
        }
     

        // Scanning stops when this adapter is switched away; its device is then free for the other one to find
        public override void StopScanningForHardware()
        {
            base.StopScanningForHardware();
            PeakCanBase.pValvarioDeviceFound = false;
        }

        // Overwrite base and use all channels
        public override int CheckInterfaceIsAvailable()
        {
            // Its own flag is cleared before checking, so a device this interface found on the
            // last scan is not treated as held by the other interface. It is set again from the
            // count.
            PeakCanBase.pValvarioDeviceFound = false;
            int count = CheckPeakInterfaceIsAvailable(true);
            PeakCanBase.pValvarioDeviceFound = count > 0;

            return count;
        }

        #region Configure IO

        // Called when case config is changed
        // Seem to need to call this to ensure the outputs can be used
        protected override TPCANStatus SetIoConfig(ushort channel)
        {
            // The digital I/O configuration is written with the mask that covers both the silent
            // and the termination pins.
            uint ioConfig = OutputsMask;
            TPCANStatus error = PCANBasic.SetValue(channel, TPCANParameter.PCAN_IO_DIGITAL_CONFIGURATION, ref ioConfig, sizeof(uint));

            if (error != TPCANStatus.PCAN_ERROR_OK)
            {
                Logger?.Log($"{pLibraryName}: Can not set IO Configuration: {ShowStatus(error)}", LogLevel.Informative);
            }
            return error;
        }

        protected override TPCANStatus SetSilentMode(ushort channel)
        {
            // The silent pin is driven high when SilentOnBus is set and low otherwise. The
            // termination pin below follows TerminationResistor in the same way.
            TPCANStatus error = Config.SilentOnBus ? SetDigitalHigh(channel, SilentPinMask) : SetDigitalLow(channel, SilentPinMask);

            if (error != TPCANStatus.PCAN_ERROR_OK)
            {
                Logger?.Log(pLibraryName + ": Can not set Silent Mode: " + ShowStatus(error), LogLevel.Informative);
            }

            return error;
        }

        protected override TPCANStatus SetBusTermination(ushort channel)
        {
            TPCANStatus error = Config.TerminationResistor ? SetDigitalHigh(channel, TermPinMask) : SetDigitalLow(channel, TermPinMask);

            if (error != TPCANStatus.PCAN_ERROR_OK)
            {
                Logger?.Log(pLibraryName + ": Can not set Bus Termination: " + ShowStatus(error), LogLevel.Informative);
            }

            return error;
        }

        #endregion

        protected override void CheckCanStatus()
        {
            base.CheckCanStatus();
            
            // The voltage is only refreshed while connected; otherwise SupplyVolts keeps its last
            // value.
            if (Status == CanInterfaceStatus.Connected)
            {
                // Analog val will have 11 bits significance
                double voltsADC = GetAnalogValue(CanHandle) * 2;
                SupplyVolts = voltsADC;
            }
        }    
        #endregion
    }
}
