using Valvario.Common;
using Valvario.Common.MVVM;
using System;
using System.Collections.Generic;
using System.Timers;

namespace Valvario.CAN;

/// <summary>
/// Display model for one CAN frame. It tracks timestamps, rates, counts and a reception timeout for
/// a single ID and direction.
/// </summary>
public abstract class CANFrameBase : BindableBase, ICanMessage, IDisposable
{
    #region IDisposable

    private bool _disposed;

    #endregion
    
    private static bool _showValuesInHex = false;

    private System.Timers.Timer _timer;
    private int _timeout = 1000;
    private bool _timeOutAutoReset = false;
    /// <summary>
    /// Captures the global hex setting at construction time. Update refreshes it when the setting
    /// changes.
    /// </summary>
    private bool _useHex = _showValuesInHex;

    protected Valvario.Common.CanIdentifierTypes _idType = CanIdentifierTypes.Standard;

    private Valvario.Common.MessageDirections _direction = Common.MessageDirections.Receive;
    protected int _id = 0;
    protected int _dlc = 0;
    protected int _length = 0;
    protected List<DataByte> _data;
    protected TimeSpan _timeStamp;
    protected TimeSpan _timeInterval;

    protected int _rxCount = 0;
    protected int _txCount = 0;

    protected object dataLock = new object();

    #region Events

    public event EventHandler<ICommsData> NewDataReceived;
    public event EventHandler<ICommsData> MessageTransmitted;
    public event EventHandler<Valvario.Common.CommsMessageEventArgs> MessageTimedOut;

    #endregion

    #region ICommsMessage parents
    public Valvario.Common.ConnectionTypes ConnectionType => Common.ConnectionTypes.CAN;
    #endregion

    /// <summary>
    /// Gets or sets a value indicating whether bytes should be displayed in CAN frames as hexadecimal or decimal values
    /// </summary>
    public static bool ShowValuesInHex { get => _showValuesInHex; set => _showValuesInHex = value; }
    

    /// <summary>
    /// Gets or sets the data rate mode (Slow, Normal, Flexible).
    /// This is a read-only member.
    /// </summary>
    public abstract Common.CanDataRateModes DataRateMode { get; }

    /// <summary>
    /// Gets or sets the Data Length Code of the CAN frame
    /// </summary>
    public abstract int DLC { get; set; }

    /// <summary>
    /// Gets or sets the number of data bytes in the CAN frame
    /// </summary>
    public abstract int Length { get; set; }

    /// <summary>
    /// Gets the maximum number of data bytes the CAN frame can hold
    /// </summary>
    public abstract int MaxLength { get; }

    /// <summary>
    /// Gets a value indicating whether this is a CAN-FD frame
    /// </summary>
    public abstract bool IsCanFd { get; }

    /// <summary>
    /// Gets or sets the type of CAN Frame, can be CAN or CANFD
    /// </summary>
    public Valvario.Common.CanMessageTypes MessageType { get; set; }

    /// <summary>
    /// Gets or sets the type of CAN frame identifier, can be Standard or Extended
    /// </summary>
    public Valvario.Common.CanIdentifierTypes IdType { get => _idType; set => _idType = value; }

    /// <summary>
    /// Gets or sets the direction of message transmission
    /// </summary>
    public Valvario.Common.MessageDirections Direction { get => _direction; set => _direction = value; }

    /// <summary>
    /// Gets a displayable string with the direction of message transmission
    /// </summary>
    public string DirectionString => _direction == Common.MessageDirections.Receive ? "Rx" : "Tx";

    /// <summary>
    /// Gets the data bytes of the CAN message frame, each byte wrapped in a nice object.
    /// </summary>
    public List<DataByte> Data
    {
        get { return _data; }
    }

    /// <summary>
    /// Gets the a copy of the raw data bytes of the CAN message frame, as byte array.
    /// This property can be used to send the contents of the frame via CAN interfaces.
    /// </summary>
    public byte[] Bytes
    {
        get { return DataByte.GetBytes(Data); }
    }

    /// <summary>
    /// Gets or sets the timestamp of the CAN frame,
    /// the time elapsed since all counting devices in the system (eg. an embedded device) have been started.
    /// The <see cref="CANFrameBase.TimeInterval"/> property is implicitly updated on set.
    /// </summary>
    public TimeSpan TimeStamp
    {
        get { return _timeStamp; }
        set
        {
            // calculate the interval on set
            this._timeInterval = value - _timeStamp;
            this._timeStamp = value;
        }
    }

    /// <summary>
    /// Gets the <see cref="CANFrameBase.TimeStamp"/> as displayable string
    /// </summary>
    public string TimeStampString
    {
        get { return TimeStamp.TotalSeconds.ToString("0.000"); }
    }

    /// <summary>
    /// Gets the time interval between this and the previous CAN message frame
    /// </summary>
    public TimeSpan TimeInterval
    {
        get { return _timeInterval; }
    }

    /// <summary>
    /// Gets the <see cref="CANFrameBase.TimeInterval"/> as displayable string
    /// </summary>
    public string IntervalString
    {
        get { return TimeInterval.TotalMilliseconds.ToString("0.0"); }
    }

    /// <summary>
    /// Gets the calculated message reception frequency in Hertz
    /// </summary>
    public double Frequency
    {
        // Before any interval is known, TotalMilliseconds is 0 and this returns infinity. For
        // example, an interval of 20 ms gives 50 Hz.
        get { return 1000d / _timeInterval.TotalMilliseconds; }
    }

    /// <summary>
    /// Gets the <see cref="CANFrameBase.Frequency"/> as displayable string
    /// </summary>
    public string FrequencyString
    {
        get { return Frequency.ToString("0.0"); }
    }

    /// <summary>
    /// Gets or sets the CAN frame's ID
    /// </summary>
    public int ID
    {
        get { return _id; }
        set
        {
            // Set IdType before ID. Otherwise an extended ID is cut to 11 bits.
            _id = IdType == Valvario.Common.CanIdentifierTypes.Extended
                ? value.LimitTo_29Bit()
                :
                // Limit to 11-bit
                value.LimitTo_11Bit();
        }
    }

    /// <summary>
    /// Gets the CAN frame's ID formatted for display
    /// </summary>
    public string IDString
    {
        get { return ShowValuesInHex ? "0x" + ID.ToString("X2") : ID.ToString(); }
    }

    /// <summary>
    /// Gets the CAN frame's single data byte fields formatted for display
    /// </summary>
    public string DataString
    {
        get
        {
            // Decimal values are padded to a width of 3 so the columns line up with each other.
            string fmtString = (ShowValuesInHex) ? "X2" : "D3";
            string result = "";

            var sourceBytes = Bytes;

            foreach (byte b in sourceBytes)
            {
                result += b.ToString(fmtString) + "  ";
            }

            return result;
        }
    }

    /// <summary>
    /// Gets or sets the timeout of CAN frame reception.
    /// This is particularly useful for detecting periodic messages going missing.
    /// A value of zero disables timing (<see cref="CANFrameBase.MessageTimedOut"/> event is
    /// never triggered and there is no background <see cref="Timer"/> overhead).
    /// </summary>
    public int Timeout
    {
        get
        {
            return _timeout;
        }
        set
        {
            SetTimeout(value, false);
        }
    }

    /// <summary>
    /// Gets the number of times this message frame TYPE has been transmitted on the bus.
    /// </summary>
    public int TxCount
    {
        get { return _txCount; }
    }

    /// <summary>
    /// Gets the number of times this message frame TYPE has been received from the bus.
    /// </summary>
    public int RxCount
    {
        get { return _rxCount; }
    }

    /// <summary>
    /// Gets the Transmit or Receive count, depending on the frame direction in this object instance
    /// </summary>
    public int Count
    {
        get { return (Direction == Common.MessageDirections.Receive) ? RxCount : TxCount; }
    }

    /// <summary>
    /// Gets the <see cref="CANFrameBase.Count"/> as displayable string
    /// </summary>
    public string CountString
    {
        get { return Count.ToString(); }
    }

    public CANFrameBase()
    {
        // Replaces the field initializer of 1000 ms. The timer is created but not started until
        // SetTimeout or Update runs.
        _timeout = 5000;
        _timer = new System.Timers.Timer(_timeout);
        _timer.AutoReset = false;
        _timer.Elapsed += TimeoutElapsed;
        _rxCount = _txCount = 0;
    }

    private void TimeoutElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        _timer?.Stop();

        // A timeout of zero suppresses the event. Auto-reset restarts the timer so that repeated
        // timeouts are reported.
        if (_timeout > 0)
        {
            MessageTimedOut?.Invoke(this, new Common.CommsMessageEventArgs(this));
        }

        if (_timer != null && _timeOutAutoReset)
        {
            _timer.Start();
        }
    }

    /// <summary>
    /// Creates a CAN Message Frame by copying data from an <see cref="ICanData"/> object
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static ICanMessage CreateFrom(ICanData data)
    {
	    ICanMessage newMessage;

		if (!data.IsFd)
        {
	        newMessage = new CANFrameNormal();
		}
		else
        {
	        newMessage = new CANFrameFD();
		}

		// Bit value 2 of Type is read as the extended flag. IdType is set before ID so the ID is
		// not truncated.
		newMessage.IdType = ((byte)data.Type & 2) > 0 ? CanIdentifierTypes.Extended : CanIdentifierTypes.Standard;
        newMessage.ID = data.Id;
        newMessage.DLC = data.Dlc;
        newMessage.Direction = data.Direction;
        newMessage.UpdateData(data.Bytes, 0, CANTools.GetLengthFromDLC(data.Dlc));
        return newMessage;
    }

    public void SetTimeout(int mSec, bool autoReset = false)
    {
        _timer?.Stop();
        // Clamped to 0..60000 ms. A value of zero only stops the timer and leaves the auto-reset
        // setting unchanged.
        _timeout = mSec.LimitToRange(0, 60000);
        if (_timeout > 0)
        {
            _timeOutAutoReset = autoReset;
            if (_timer != null)
            {
                _timer.Interval = _timeout.LimitToRange(1, 60000);
                _timer?.Start();
            }
        }
    }

    private void ClearTimer()
    {
        if (_timer == null) return;
        _timer?.Stop();
        _timer.Elapsed -= TimeoutElapsed;
    }

    public void ResetCounters()
    {
        _rxCount = _txCount = 0;
    }

    /// <summary>
    /// Updates the data part of the CAN frame by copying the values in a byte array argument.
    /// The number of bytes copied is limited to the smaller number of the source data and the target(this).
    /// </summary>
    /// <param name="data">Byte array of new data values</param>
    /// <param name="offset">Where to start copying</param>
    /// <param name="length">Amount of bytes to expect in the data array</param>
    public void UpdateData(byte[] data, int offset, int length)
    {
        // Only the first copyLength source bytes are copied, starting at offset. The copy is
        // skipped entirely if that would read past the source array.
        int copyLength = Math.Min(this.Data.Count, data.Length);
        copyLength = Math.Min(copyLength, length);
        if ((copyLength + offset) > data.Length)
        {
            return;
        }

        for (int i = 0; i < copyLength; i++)
        {
            this.Data[i].Value = data[i + offset];
        }
    }

    /// <summary>
    /// Updates the data part of the CAN frame by copying the values from a list of DataBytes
    /// The number of bytes copied is limited to the smaller number of the source data and the target (this).
    /// </summary>
    /// <param name="data">Byte array of new data values</param>
    /// <param name="offset">Where to start copying</param>
    /// <param name="length">Amount of bytes to expect in the data array</param>
    public void UpdateData(List<DataByte> data, int offset, int length)
    {
        int copyLength = Math.Min(this.Data.Count, data.Count);
        copyLength = Math.Min(copyLength, length);
        if ((copyLength + offset) > data.Count)
        {
            return;
        }

        for (int i = 0; i < copyLength; i++)
        {
            this.Data[i].Value = data[i + offset].Value;
        }
    }

    /// <summary>
    /// Updates frame attributes to a new CanMessage. Also proceeds counting this frame, and fires changed events..
    /// </summary>
    /// <param name="message"></param>
    /// <returns>True if the object was updated with a new message</returns>
    public bool Update(ICanData message)
    {
        if (message == null)
            return false;

        if (_disposed)
            return false;

        // A frame only takes updates for its own ID and direction. A frame with a standard ID
        // rejects extended messages.
        if (message.Id != this.ID)
            return false;

        if (message.IsFd && DataRateMode != Common.CanDataRateModes.FlexibleDataRate)
            return false;

        if (message.Direction != this.Direction)
            return false;

        if ((message.Type & CanMessageTypeFlags.CanMsgExtended) == CanMessageTypeFlags.CanMsgExtended && IdType != Common.CanIdentifierTypes.Extended)
            return false;

        TimeStamp = message.TimeStamp;
        // Setting Length recomputes the DLC through the derived setter.
        Length = CANTools.GetLengthFromDLC(message.Dlc);

        UpdateData(message.Bytes, 0, Length);

        if (this.Direction == Valvario.Common.MessageDirections.Receive)
        {
            // Every received frame restarts the timeout window. The event fires only if the next
            // frame arrives late.
            _timer?.Stop();
            if (Timeout > 0)
                _timer?.Start();
            _rxCount++;

        }
        else
            _txCount++;

        if (ShowValuesInHex != _useHex)
        {
            _useHex = ShowValuesInHex;
        }

        if (this.Direction == Valvario.Common.MessageDirections.Receive)
            NewDataReceived?.Invoke(this, message);
        else
            MessageTransmitted?.Invoke(this, message);

        // An empty property name tells bindings that every property has changed.
        RaisePropertyChanged(string.Empty);
        return true;
    }

    /// <summary>
    /// Only the timer is released. After disposal, Update always returns false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        if (_timer != null)
        {
            _timer.Elapsed -= TimeoutElapsed;
            _timer.Dispose();
            _timer = null;
        }

        _disposed = true;
    }
}
