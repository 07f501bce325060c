/*
 * Holds one logged classic CAN frame in a fixed eight-byte payload array. Constructors either
 * start empty at a given time or copy from a live message, with the base filling in the timestamp,
 * direction, ID and DLC.
 */
using Valvario.CAN;
using Valvario.Common;
using System;

namespace CyreZa.Core
{
    /// <summary>
    /// Classic CAN frame with an 8-byte buffer. DLC is clamped to 0..8.
    /// </summary>
    public class LoggedCanFrame : LoggedCanFrameBase, ILoggedCanFrame
    {
        protected byte[] _data;

        public override CanDataRateModes DataRateMode => CanDataRateModes.Normal;
        public override int DLC 
        { 
            get => _dlc; 
            set => _dlc = value.LimitToRange(0, 8); 
        }
        public override byte[] Data => _data;


        /// <summary>
        /// Starts with time zero and an all-zero payload.
        /// </summary>
        public LoggedCanFrame() : base (TimeSpan.Zero)
        {
            _data = new byte[8];
        }
        public LoggedCanFrame(TimeSpan time) : base (time)
        {
            _data = new byte[8];
        }
        public LoggedCanFrame(ICanData msg) : base (msg)
        {
            _data = new byte[8];
            // Copies the payload length for the DLC code, capped at 8, so a longer FD code still
            // copies only eight bytes.
            Array.Copy(msg.Bytes, _data, Math.Min(_data.Length, CANTools.GetLengthFromDLC(msg.Dlc)));
        }
    }
}
