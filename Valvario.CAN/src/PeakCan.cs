using System.Linq;

using Valvario.Common;
using Peak.Can.Basic.BackwardCompatibility;

namespace Valvario.CAN
{   /// <summary>
    /// PCAN-USB interface
    /// </summary>
    public class PeakCan : PeakCanBase, ICanInterface
    {
        #region Singleton

        private static readonly PeakCan _instance = new();

        public PeakCan()
        { }

        public static PeakCan GetInstance()
        {
            return _instance;
        }

        #endregion

        public override CanInterfaceTypes InterfaceType => CanInterfaceTypes.PeakCAN;

        // Assign the relevant members from the incoming config data
        public override bool SetConfig(CanInterfaceConfig config)
        {
            return SetInterfaceConfig(config);
        }

        // Scanning stops when this adapter is switched away; its device is then free for the other one to find
        public override void StopScanningForHardware()
        {
            base.StopScanningForHardware();
            PeakCanBase.pPeakDeviceFound = false;
        }

        // Overwrite base and use all channels
        public override int CheckInterfaceIsAvailable()
        {
            // false selects non-Valvario devices, as opposed to the true passed by ValvarioCanFd.
            // The shared flag tells whether the other interface holds the device, so this one's own
            // flag is cleared first; otherwise each scan after a find would lose the device again.
            PeakCanBase.pPeakDeviceFound = false;
            int count = CheckPeakInterfaceIsAvailable(false);
            // Records in shared base state that a Peak device was found.
            PeakCanBase.pPeakDeviceFound = count > 0;

            return count;
        }

    }
}
