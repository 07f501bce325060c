/*
 * Classic CAN 2.0 frame variant of CANFrameBase with at most 8 data bytes. Its DLC and Length
 * setters keep each other consistent via CANTools, and DLC is clamped to 0..8.
 */
using System;
using Valvario.Common;

namespace Valvario.CAN
{
    /// <summary>
	/// Represents a standard CAN 2.0 compliant Communication frame
	/// </summary>
	public class CANFrameNormal : CANFrameBase
	{
        public override Valvario.Common.CanDataRateModes DataRateMode => Valvario.Common.CanDataRateModes.Normal;

        public override int DLC
		{
			get { return _dlc; }
			set
			{
                // DLC max value allowed: 0..8
                _dlc = value.LimitToRange(0, 8);
				_length = CANTools.GetLengthFromDLC(_dlc);
			}
		}
        public override int Length
        {
            get { return _length; }
            set
            {
                // Validated in classic, non-FD mode before the DLC is derived from it, so the pair
                // always describes the same length.
                _length = CANTools.ValidateCanLength(value, false);
                _dlc = CANTools.GetDLCFromLength(_length);
            }
        }
        public override int MaxLength => 8;

        public override bool IsCanFd => false;

        public CANFrameNormal()
		{
			_idType = Valvario.Common.CanIdentifierTypes.Standard;
			_id = 0;
			_dlc = 8;
			_length = 8;

			lock (dataLock)
			{
				_data = new System.Collections.Generic.List<DataByte>(_length);
				// Each of the eight slots knows its parent and index, so DataByte.DisplayValue can
				// show blank for bytes at or beyond the frame's current Length.
				for (int i = 0; i < _length; i++)
				{
					_data.Add(new DataByte(this, i));
				}
			}
			_timeStamp = TimeSpan.Zero;
		}
	}
}
