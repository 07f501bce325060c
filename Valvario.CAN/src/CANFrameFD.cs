/*
 * Concrete CAN-FD frame built on CANFrameBase. It reports the flexible data rate mode and allows
 * up to 64 data bytes. Its DLC and Length setters keep each other in step, each one recomputing
 * the other through CANTools.
 */
using System;
using Valvario.Common;

namespace Valvario.CAN;

public class CANFrameFD : CANFrameBase
{
    public override Valvario.Common.CanDataRateModes DataRateMode => Valvario.Common.CanDataRateModes.FlexibleDataRate;

    public override int DLC
    {
        get { return _dlc; }
        // An out-of-range DLC is clamped, not rejected, and Length is then recomputed from the
        // clamped code.
        set
        {
            // DLC max value allowed: 0..15
            _dlc = value.LimitToRange(0, 15);
            _length = CANTools.GetLengthFromDLC(_dlc);
        }
    }
    public override int Length
    {
        get { return _length; }
        set
        {
            // The requested length is validated in FD mode first, and the DLC is derived from that
            // validated length, not from the raw argument.
            _length = CANTools.ValidateCanLength(value, true);
            _dlc = CANTools.GetDLCFromLength(_length);
        }
    }
    public override int MaxLength => 64;

    public override bool IsCanFd => true;
    public CANFrameFD()
    {
        _idType = Valvario.Common.CanIdentifierTypes.Standard;
        _id = 0;
        _dlc = 15;  // DLC must fit to Length, thus DLC will go to 15, which means 64-Bytes
        _length = 64;

        lock (dataLock)
        {
            _data = new System.Collections.Generic.List<DataByte>(_length);
            // All 64 DataByte slots are created up front whatever the current Length, so
            // UpdateData can copy a full FD payload without resizing the list.
            for (int i = 0; i < 64; i++)
            {
                _data.Add(new DataByte(this, i));
            }
        }
        _timeStamp = TimeSpan.Zero;
    }
}
