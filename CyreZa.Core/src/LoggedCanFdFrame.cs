/*
 * Stores a logged CAN FD frame in a fixed 64-byte data buffer.
 */
using Valvario.CAN;
using Valvario.Common;
using System;

namespace CyreZa.Core
{
    public class LoggedCanFdFrame : LoggedCanFrame, ILoggedCanFrame
    {
        protected byte[] _dataFd;

        public override CanDataRateModes DataRateMode => CanDataRateModes.FlexibleDataRate;
        public override int DLC
        {
            get => _dlc;
            // DLC is clamped to 0..64.
            set => _dlc = value.LimitToRange(0, 64);
        }
        public override byte[] Data => _dataFd;

        


        public LoggedCanFdFrame(TimeSpan time) : base(time)
        {
            _dataFd = new byte[64];
        }
        public LoggedCanFdFrame(ICanData msg) : base(msg)
        {
            _dataFd = new byte[64];
            // Copies only the byte count that CANTools derives from the DLC. The rest of the 64
            // bytes stays zero.
            Array.Copy(msg.Bytes, _dataFd, CANTools.GetLengthFromDLC(msg.Dlc));
        }
    }
}
