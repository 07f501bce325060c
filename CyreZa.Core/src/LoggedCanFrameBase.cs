/*
 * Holds the fields shared by logged CAN frames and turns them into display strings for the log
 * grid. Subclasses supply the Data buffer and DataRateMode. DataString and BitsString read Data
 * only up to the payload length that the DLC code maps to. One constructor sets just a timestamp,
 * and the other copies the header fields from a live message.
 */
using Valvario.Common;
using System;
using Valvario.CAN;

namespace CyreZa.Core
{
    /// <summary>
    /// Logged frame row. The string properties feed the log grid.
    /// </summary>
    public abstract class LoggedCanFrameBase : ILoggedCanFrame
    {
        /// <summary>
        /// Stays -1 until a caller assigns a number.
        /// </summary>
        protected int _messageNumber = -1;
        protected int _id;
        protected CanIdentifierTypes _idType;
        protected MessageDirections _direction;
        protected int _dlc;

        public abstract CanDataRateModes DataRateMode { get; }
        public int MessageNumber { get => _messageNumber; set => _messageNumber = value; }
        public TimeSpan TimeStamp { get; set; }
        public int Id { get => _id; set => _id = value; }
        public CanIdentifierTypes IdType { get => _idType; set => _idType = value; }
        public MessageDirections Direction { get => _direction; set => _direction = value; }
        public virtual int DLC { get => _dlc; set => _dlc = value; }
        /// <summary>
        /// Shows milliseconds with one decimal place, so 1234.56 ms reads "1234.6".
        /// </summary>
        public string TimeStampString => TimeStamp.TotalMilliseconds.ToString("0.0");
        public string DirectionString
        {
            get
            {
                // Any direction other than Receive or Transmit shows as "X".
                if (Direction == MessageDirections.Receive) return "Rx";
                else if (Direction == MessageDirections.Transmit) return "Tx";
                else return "X";
            }
        }
        public string IdString => Id.ToString(CanStudio.IdFormatString);
        public string DlcString => DLC.ToString();
        public string DataString
        {
            get
            {
                string ret = "";
                // Iterates up to the byte count of the DLC code, so a count larger than Data.Length would throw.
                int length = CANTools.GetLengthFromDLC(DLC);
                for (int i = 0; i < length; i++)
                {
                    // Each byte is followed by four spaces, so the text keeps a trailing gap.
                    ret += $"{Data[i].ToString(CanStudio.DataFormatString)}    ";
                }
                return ret;
            }
        }
        public string BitsString
        {
            get
            {
                string ret = "";
                int length = CANTools.GetLengthFromDLC(DLC);
                for (int i = 0; i < length; i++)
                {
                    ret += $"{StringHelper.ToBitString(Data[i])}    ";
                }
                // Trim drops the separator left after the last byte.
                return ret.Trim();
            }
        }
        public abstract byte[] Data { get; }


        /// <summary>
        /// Id, DLC and Direction keep their defaults until set.
        /// </summary>
        protected LoggedCanFrameBase(TimeSpan timeStamp)
        {
            TimeStamp = timeStamp;
        }
        protected LoggedCanFrameBase(ICanData msg)
        {
            // Stores the time relative to the log start, for example 15000 ms minus 5000 ms gives
            // 5000 ms. LogStartTime is used in the same unit as TotalMilliseconds.
            double startTime = Factory.CanStudio.Logger.LogStartTime;
            TimeStamp = TimeSpan.FromMilliseconds(msg.TimeStamp.TotalMilliseconds - startTime);
            Direction = msg.Direction;
            Id = msg.Id;
            // The virtual setter runs the most derived override, so the stored DLC is clamped by
            // the subclass; for example, 12 becomes 8 in LoggedCanFrame.
            DLC = msg.Dlc;
        }
    }
}
