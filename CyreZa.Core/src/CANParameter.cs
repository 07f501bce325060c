/*
 * Describes where one runtime channel's value sits in a CAN frame. The members are the frame
 * index, a packed 16-bit runtime register (channel id, byte order and signed flag), start bit, bit
 * length, multiplier, divisor and offset. Each member has four copies: the live value, a temp
 * snapshot that CacheState takes and DiscardChanges restores, the last saved value and the last
 * stored value; SaveRequired and StoreRequired compare the live value against the last two. Device
 * data arrives one member per ReadFromBuffer call, and each call names the next member offset to
 * request. UpdateDevice and WriteToBuffer send the same members back, and the calibration-file
 * methods carry them as XML attributes.
 */
using System;
using System.Xml;
using Prism.Commands;
using Valvario.Common;
using CyreZa.Core.Languages;
#pragma warning disable 0067

namespace CyreZa.Core;

public class CANParameter : Variable, ICanParameter
{
    #region Data member offsets
    /// <summary>
    /// Each member's byte position in the device image, also added to ID to form that member's
    /// transfer ID; the gaps belong to two-byte members: runtime 1–2, multiplier 5–6, divisor 7–8,
    /// offset 9–10.
    /// </summary>
    protected const int FRAME_ID = 0;
    protected const int RUNTIME_ID = 1;
    protected const int START_ID = 3;
    protected const int LENGTH_ID = 4;
    protected const int MULT_ID = 5;
    protected const int DIV_ID = 7;
    protected const int OFFSET_ID = 9;
    #endregion
    #region Bit masks for single member data
    /// <summary>
    /// Layout of the runtime register: bits 0–13 hold the channel id (0..16383), bit 14 the byte
    /// order, bit 15 the signed flag; e.g. 0x8005 is channel 5, byte-order bit clear, signed.
    /// </summary>
    protected const int RUNTIME_MASK = 0x3FFF;
    protected const int RUNTIME_OFFSET = 0;
    protected const int SIGNED_MASK = 0x8000;
    protected const int SIGNED_OFFSET = 15;
    protected const int BYTEORDER_MASK = 0x4000;
    protected const int BYTEORDER_OFFSET = 14;
    #endregion
    /// <summary>
    /// Set by CacheState and cleared by DiscardChanges and UpdateDevice; while set,
    /// SetRuntimeRegister also overwrites the temp register copy and recomputes ApplyRequired.
    /// </summary>
    private bool _hasCachedChanges;
    private int _index;
    private int _frame;
    /// <summary>
    /// Temp copies: the snapshot CacheState takes and DiscardChanges writes back.
    /// </summary>
    private int _frameTemp;
    /// <summary>
    /// Saved copies: values at the last OnVariableSaved, compared by SaveRequired.
    /// </summary>
    private int _frameSaved;
    /// <summary>
    /// Stored copies: values at the last OnVariableStored or a ReadFromBuffer with the store flag,
    /// compared by StoreRequired.
    /// </summary>
    private int _frameStored;
    private int _runtimeReg;
    private int _runtimeRegTemp;
    private int _runtimeRegSaved;
    private int _runtimeRegStored;
    private int _startBit;
    private int _startBitTemp;
    private int _startBitSaved;
    private int _startBitStored;
    private int _length;
    private int _lengthTemp;
    private int _lengthSaved;
    private int _lengthStored;
    private int _multiplier;
    private int _multiplierTemp;
    private int _multiplierSaved;
    private int _multiplierStored;
    private int _divisor;
    private int _divisorTemp;
    private int _divisorSaved;
    private int _divisorStored;
    private int _offset;
    private int _offsetTemp;
    private int _offsetSaved;
    private int _offsetStored;

    /// <summary>
    /// Static, so one subscription sees changes from every CAN parameter; raised from the
    /// RaiseValueChangedEvent override after the base event.
    /// </summary>
    public static event EventHandler<VariableEventArgs> CANParameterValueChanged;

    /// <summary>
    /// Counts the current device's firmware CAN parameter list; yields 0 when there is no device,
    /// the firmware is not an IValvarioFirmware, or the list is null.
    /// </summary>
    public static int TotalParameters
    {
        get
        {
            var count = 0;
            var firmware = Factory.AppController.CurrentDevice?.Firmware as IValvarioFirmware;
            if (firmware?.CANParameters != null)
            {
                count = firmware.CANParameters.Count;
            }
            return count;
        }
    }

    /// <summary>
    /// A parameter counts as available when its frame index is 0; reading ParentFrameId also raises
    /// status notifications on each parameter visited.
    /// </summary>
    public static int AvailableParameters
    {
        get
        {
            var count = 0;
            var firmware = Factory.AppController.CurrentDevice?.Firmware as IValvarioFirmware;
            if (firmware?.CANParameters != null)
            {
                foreach (var canParameter in firmware.CANParameters)
                {
                    if (canParameter.ParentFrameId == 0)
                        count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// E.g. 10 parameters with 3 unassigned gives 7 used.
    /// </summary>
    public static int UsedParameters => TotalParameters - AvailableParameters;

    public int Version => 1;

    public int Index => _index;

    #region Transfer IDs

    /// <summary>
    /// Absolute IDs per member; with ID 200 these are 200, 201, 203, 204, 205, 207 and 209.
    /// </summary>
    public int ID_Frame => ID;

    public int ID_Runtime => ID + RUNTIME_ID;

    public int ID_Start => ID + START_ID;

    public int ID_Length => ID + LENGTH_ID;

    public int ID_Multiplier => ID + MULT_ID;

    public int ID_Divisor => ID + DIV_ID;

    public int ID_Offset => ID + OFFSET_ID;

    /// <summary>
    /// Holds a member offset (not an absolute ID) set by ReadFromBuffer, or -1 once the sequence
    /// ends or fails.
    /// </summary>
    public override int NextIDForTransfer => _nextIDForTransfer;

    #endregion Transfer IDs

    public int ParentStreamId
    {
        get => CanStream.STREAM_ID_NONE;
        set { }
    }
    /// <summary>
    /// The getter raises status notifications before returning, so any read (including
    /// StoreRequired and SaveRequired) refreshes bound views.
    /// </summary>
    public int ParentFrameId
    {
        get
        {
            RaiseValueStatusChanged();
            return _frame;
        }
        set
        {
            // The upper bound is the firmware's frame count, or 0 without firmware or frames; with
            // 3 frames, 5 is logged and replaced by 0, while 3 is kept.
            var frameIndex = value;
            var indexMax = 0;
            var firmware = ParentFirmware;
            if (firmware != null)
            {
                if (firmware.CANFrames?.Count > 0)
                    indexMax = firmware.CANFrames.Count;
            }
            if (frameIndex > indexMax)
            {
                Factory.Logger.Log($"CAN Parameter Frame ID > Frame Count: {frameIndex}. Resetting to 0.", LogLevel.Warning);
                frameIndex = 0;    // Force to allowed range
            }
            // Only an actual change marks ApplyRequired and raises the value-changed events.
            if (SetProperty(ref _frame, frameIndex.LimitToRange(0, indexMax)))
            {
                ApplyRequired = true;
                RaiseValueChangedEvent();
            }
        }
    }

    public string ChannelLabel
    {
        get
        {
            // Missing firmware, runtime list or runtime entry all yield the invalid text followed
            // by "!".
            var channel = ParentFirmware?.Runtimes?.GetRuntime(ChannelId);
            if (channel == null)
                return StringsGeneral.Invalid + '!';
            return channel.Label;
        }
    }

    public int ChannelId
    {
        get
        {
            RaiseValueStatusChanged();
            // Only bits 0–13; the signed and byte-order bits are masked off.
            return _runtimeReg.GetValueWithMask(RUNTIME_MASK, RUNTIME_OFFSET);
        }
        set
        {
            // The id is limited to 0..0x3FFF and written into bits 0–13 only, so the flags
            // survive; e.g. register 0x8005 set to 7 becomes 0x8007.
            var limitedValue = value.LimitToRange(0, RUNTIME_MASK);
            var isDiff = _runtimeReg.GetValueWithMask(RUNTIME_MASK, RUNTIME_OFFSET) != limitedValue;
            _runtimeReg = _runtimeReg.UpdateWithMask(limitedValue, RUNTIME_MASK, RUNTIME_OFFSET);
            if (isDiff)
            {
                RaisePropertyChanged(nameof(ChannelId));
                // The label is derived from the channel id, so it is notified too.
                RaisePropertyChanged(nameof(ChannelLabel));
                ApplyRequired = true;
                RaiseValueChangedEvent();
            }
        }
    }

    /// <summary>
    /// This parameter is always an unsigned or signed integer channel value; the members below
    /// return fixed values and their setters discard input, so bindings can write to them without
    /// effect.
    /// </summary>
    public bool IsChannel => true;
    public bool IsMultiplexer
    {
        get => false;
        set { }
    }
    public bool IsStaticValue
    {
        get => false;
        set { }
    }
    public bool IsChecksum
    {
        get => false;
        set { }
    }
    public int StaticValue
    {
        get => 0;
        set { }
    }
    public bool IsValueType
    {
        get => !IsMultiplexer;
        set { }
    }
    public CanParameterType ParameterType
    {
        get => CanParameterType.ChannelValue;
        set { }
    }
    public CanParameterValueType ParameterValueType
    {
        get => CanParameterValueType.Channel;
        set { }
    }
    public int MultiplexedId
    {
        get => 0;
        set { }
    }

    public bool IsSigned
    {
        get
        {
            RaiseValueStatusChanged();
            var regValue = _runtimeReg.GetValueWithMask(SIGNED_MASK, SIGNED_OFFSET);
            return regValue.ToBool();
        }
        set
        {
            // The whole register is compared before and after, so writing the current flag raises
            // nothing.
            var bitToggle = value.ToInt();
            var newRegValue = _runtimeReg.UpdateWithMask(bitToggle, SIGNED_MASK, SIGNED_OFFSET);
            var isDelta = _runtimeReg != newRegValue;
            _runtimeReg = newRegValue;
            if (isDelta)
            {
                RaisePropertyChanged(nameof(IsSigned));
                ApplyRequired = true;
                RaiseValueChangedEvent();
            }
        }
    }

    public bool IsFloat
    {
        get => false;
        set { }
    }
    public CanDataFormats DataFormat
    {
        // Because IsFloat always reads false, this yields only SignedInt or UnsignedInt; assigning
        // Float clears the signed bit and reads back as UnsignedInt.
        get
        {
            if (IsFloat)
                return CanDataFormats.Float;
            if (IsSigned)
                return CanDataFormats.SignedInt;
            return CanDataFormats.UnsignedInt;
        }
        set
        {
            if (value == CanDataFormats.Float)
            {
                IsFloat = true;
                IsSigned = false;
            }
            else if(value == CanDataFormats.SignedInt)
            {
                IsFloat = false;
                IsSigned = true;
            }
            else
            {
                IsFloat = false;
                IsSigned = false;
            }
        }
    }

    public ByteOrders ByteOrder
    {
        get
        {
            RaiseValueStatusChanged();
            var regValue = _runtimeReg.GetValueWithMask(BYTEORDER_MASK, BYTEORDER_OFFSET);
            // Bit 14 gives 0 or 1, cast straight to the enum.
            return (ByteOrders)regValue;
        }
        set
        {
            var newRegValue = _runtimeReg.UpdateWithMask((int)value, BYTEORDER_MASK, BYTEORDER_OFFSET);
            var isDelta = _runtimeReg != newRegValue;
            _runtimeReg = newRegValue;
            if (isDelta)
            {
                RaisePropertyChanged(nameof(ByteOrder));
                ApplyRequired = true;
                RaiseValueChangedEvent();
                RaiseValueStatusChanged();
            }
        }
    }

    public int StartBit
    {
        get => _startBit;
        set
        {
            // 0..63 covers the bit positions of an 8-byte frame.
            if(SetProperty(ref _startBit, value.LimitToRange(0, 63)))
            {
                ApplyRequired = true;
                RaiseValueChangedEvent();
                RaiseValueStatusChanged();
            }
        }
    }

    public int Length
    {
        get => _length;
        set
        {
            // Limited to 1..32 bits; e.g. 40 becomes 32 and 0 becomes 1.
            if (SetProperty(ref _length, value.LimitToRange(1, 32)))
            {
                ApplyRequired = true;
                RaiseValueChangedEvent();
                RaiseValueStatusChanged();
            }
        }
    }

    public double Factor { get; set; } = 1;

    public int Multiplier
    {
        get => _multiplier;
        set
        {
            // Multiplier and divisor are limited to 1..32767, keeping the divisor non-zero and
            // both values within a positive 16-bit transfer.
            if (SetProperty(ref _multiplier, value.LimitToRange(1, 32767)))
            {
                ApplyRequired = true;
                RaiseValueChangedEvent();
                RaiseValueStatusChanged();
            }
        }
    }

    public int Divisor
    {
        get => _divisor;
        set
        {
            if (SetProperty(ref _divisor, value.LimitToRange(1, 32767)))
            {
                ApplyRequired = true;
                RaiseValueChangedEvent();
                RaiseValueStatusChanged();
            }
        }
    }

    public double Offset
    {
        get => _offset;
        set
        {
            // The double is limited to the int16 range and then cast, truncating toward zero: 12.7
            // becomes 12, -3.9 becomes -3, -40000 becomes -32768.
            if (SetProperty(ref _offset, (int)value.LimitToRange(-32768, 32767)))
            {
                ApplyRequired = true;
                RaiseValueChangedEvent();
                RaiseValueStatusChanged();
            }
        }
    }

    public bool ZeroOnTimeout
    {
        get => false;
        set { }
    }
    public bool HoldOnTimeout
    {
        // Always true, because ZeroOnTimeout ignores writes.
        get => !ZeroOnTimeout;
        set { ZeroOnTimeout = !value; }
    }

    public override bool StoreRequired
    {
        // Returns true at the first member that differs from the stored copy; the runtime flags
        // are covered by comparing the whole register.
        get
        {
            if (ParentFrameId != _frameStored)
                return true;
            if (_runtimeReg != _runtimeRegStored)
                return true;
            if (StartBit != _startBitStored)
                return true;
            if (Length != _lengthStored)
                return true;
            if (Multiplier != _multiplierStored)
                return true;
            if (Divisor != _divisorStored)
                return true;
            if (Offset != _offsetStored)
                return true;
            return false;
        }
    }

    public override bool SaveRequired
    {
        get
        {
            if (ParentFrameId != _frameSaved)
                return true;
            if (_runtimeReg != _runtimeRegSaved)
                return true;
            if (StartBit != _startBitSaved)
                return true;
            if (Length != _lengthSaved)
                return true;
            if (Multiplier != _multiplierSaved)
                return true;
            if (Divisor != _divisorSaved)
                return true;
            if (Offset != _offsetSaved)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Set by member setters and cleared by UpdateDevice; SetRuntimeRegister recomputes it while a
    /// cached snapshot exists.
    /// </summary>
    public bool ApplyRequired { get; protected set; }

    public override double RawValue => 0;

    /// <summary>
    /// Size of the WriteToBuffer image and the bound on member offsets it accepts.
    /// </summary>
    public override int DataSize => 16;

    /// <summary>
    /// Frame 0 means unassigned, the same test AvailableParameters counts.
    /// </summary>
    public bool IsAvailable => ParentFrameId == CanStream.STREAM_ID_NONE;

    public bool ChannelIsWriteable
    {
        get
        {
            // A missing runtime counts as read-only.
            var channel = ParentFirmware?.Runtimes?.GetRuntime(ChannelId);
            if (channel == null)
                return false;
            return channel.IsCanRxAllowed;
        }
    }
    public string ChannelReadWriteStatus
    {
        get
        {
            if (!ChannelIsWriteable)
                return "R/-";
            return "R/W";
        }
    }

    public DelegateCommand CommandChangeRuntime { get; }

    public CANParameter(IValvarioFirmware parent, int id, string label) :
        base(parent, id, label, VariableTypes.CANData)
    {
        _hasCachedChanges = false;
        CommandChangeRuntime = new DelegateCommand(ChangeRuntime);
    }

    public CANParameter(IValvarioFirmware parent, XmlNode xmlNode) :
        base(parent, xmlNode, VariableTypes.CANData)
    {
        _hasCachedChanges = false;
        _index = xmlNode.AttributeToInt("Index", 0);
        CommandChangeRuntime = new DelegateCommand(ChangeRuntime);
    }

    public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = 0xFFFFFFFF, int offset = 0)
    {
    }

    /// <summary>
    /// Notifies the colour and both pending-state flags, which depend on every member.
    /// </summary>
    private void RaiseValueStatusChanged()
    {
        RaisePropertyChanged(nameof(ValueColour));
        RaisePropertyChanged(nameof(StoreRequired));
        RaisePropertyChanged(nameof(SaveRequired));
    }

    public override DataTransferResult ReadFromBuffer(Span<byte> data, int id = 0)
    {
        if (data == null || data.Length < 1)
            return DataTransferResult.Error;

        var returnVal = true;
        // Turns the absolute id into a member offset; e.g. ID 200 and id 205 give MULT_ID.
        var localID = id - ID;
        var isStoringData = true;
        // Byte 4, when present, is the store flag: non-zero, or a packet shorter than 5 bytes,
        // also records the received value as stored.
        if (data.Length >= 5)
        {
            isStoringData = data[4] != 0;
        }

        switch (localID)
        {
            case FRAME_ID:
                // A single byte, then clamped by the ParentFrameId setter.
                ParentFrameId = data[0];
                _nextIDForTransfer = RUNTIME_ID;
                if(isStoringData)
                _frameStored = ParentFrameId;
                break;
            case RUNTIME_ID:
                // SetRuntimeRegister replaces all 16 bits, flags included, without going through
                // the ChannelId setter.
                if (data.Length >= 2)
                    SetRuntimeRegister(data.ToUInt16(0));
                else
                    returnVal = false;
                if(isStoringData)
                _runtimeRegStored = _runtimeReg;
                _nextIDForTransfer = START_ID;
                break;
            case START_ID:
                StartBit = data[0];
                if(isStoringData)
                _startBitStored = StartBit;
                _nextIDForTransfer = LENGTH_ID;
                break;
            case LENGTH_ID:
                Length = data[0];
                if(isStoringData)
                _lengthStored = Length;
                _nextIDForTransfer = MULT_ID;
                break;
            case MULT_ID:
                // The two-byte members need at least 2 bytes; a shorter packet makes the result
                // Error.
                if (data.Length >= 2)
                    Multiplier = data.ToInt16(0);
                else
                    returnVal = false;
                if(isStoringData)
                _multiplierStored = Multiplier;
                _nextIDForTransfer = DIV_ID;
                break;
            case DIV_ID:
                if (data.Length >= 2)
                    Divisor = data.ToInt16(0);
                else
                    returnVal = false;
                if(isStoringData)
                _divisorStored = Divisor;
                _nextIDForTransfer = OFFSET_ID;
                break;
            case OFFSET_ID:
                if (data.Length >= 2)
                    Offset = data.ToInt16(0);
                else
                    returnVal = false;
                if(isStoringData)
                _offsetStored = (int)Offset;
                _nextIDForTransfer = -1;
                break;
            // An offset that names no member fails and ends the sequence.
            default:
                returnVal = false;
                _nextIDForTransfer = -1;
                break;
        }

        // Only the final offset member yields Ok, clears DownloadRequired and refreshes status;
        // earlier members yield NextDataRequired, and any failure yields Error.
        if (returnVal)
        {
            if (localID == OFFSET_ID)
            {
                DownloadRequired = false;
                RaiseValueStatusChanged();
                return DataTransferResult.Ok;
            }
        }
        else
        {
            return DataTransferResult.Error;
        }
        return DataTransferResult.NextDataRequired;
    }

    /// <summary>
    /// Sets the whole register from the device or a calibration file and notifies the three
    /// properties derived from it. With a snapshot cached, the incoming value also becomes the
    /// snapshot's register, and ApplyRequired records whether it differs from the register being
    /// replaced.
    /// </summary>
    private void SetRuntimeRegister(int rawID)
    {
        if (_hasCachedChanges)
        {
            _runtimeRegTemp = rawID;
            ApplyRequired = _runtimeRegTemp != _runtimeReg;
        }
        _runtimeReg = rawID;
        RaisePropertyChanged(nameof(ChannelId));
        RaisePropertyChanged(nameof(ByteOrder));
        RaisePropertyChanged(nameof(IsSigned));
    }

    private void ChangeRuntime()
    {
        // The chosen value passes through the ChannelId setter, so it is limited to 0..16383.
        var runtimeId = (int)Factory.Dialogs.SelectValue(StringsGeneral.SelectRuntime, 
            1, ChannelId);
        ChannelId = runtimeId;
    }

    /// <summary>
    /// Must run before DiscardChanges can restore anything.
    /// </summary>
    public void CacheState()
    {
        _frameTemp = _frame;
        _runtimeRegTemp = _runtimeReg;
        _startBitTemp = _startBit;
        _lengthTemp = _length;
        _multiplierTemp = _multiplier;
        _divisorTemp = _divisor;
        _offsetTemp = _offset;
        _hasCachedChanges = true;
    }

    /// <summary>
    /// Writes the fields directly, so no setter runs, and this method raises no change events and
    /// leaves ApplyRequired unchanged; it does nothing without a cached snapshot.
    /// </summary>
    public void DiscardChanges()
    {
        if (_hasCachedChanges)
        {
            {
                _frame = _frameTemp;
                _runtimeReg = _runtimeRegTemp;
                _startBit = _startBitTemp;
                _length = _lengthTemp;
                _multiplier = _multiplierTemp;
                _divisor = _divisorTemp;
                _offset = _offsetTemp;
                _hasCachedChanges = false;
            }
        }
    }

    public override void UpdateDevice()
    {
        // Nothing is sent while DownloadRequired is set or the parent device is not an
        // IValvarioDevice.
        if (DownloadRequired)
            return;  // no point sending data for an outdated version
        var device = ParentFirmware?.ParentDevice as IValvarioDevice;
        if (device == null)
            return;

        // Send variable data ...
        var dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = FRAME_ID,
            Data = BitConverter.GetBytes(_frame),
        };
        // One packet per member, each tagged with its member offset and carrying the member's int
        // as BitConverter bytes.
        device?.StageVariableForUpdate(dataPacket);
        
        dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = RUNTIME_ID,
            Data = BitConverter.GetBytes(_runtimeReg),
        };
        device?.StageVariableForUpdate(dataPacket);

        dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = START_ID,
            Data = BitConverter.GetBytes(_startBit),
        };
        device?.StageVariableForUpdate(dataPacket);

        dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = LENGTH_ID,
            Data = BitConverter.GetBytes(_length),
        };
        device?.StageVariableForUpdate(dataPacket);

        dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = MULT_ID,
            Data = BitConverter.GetBytes(_multiplier),
        };
        device?.StageVariableForUpdate(dataPacket);

        dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = DIV_ID,
            Data = BitConverter.GetBytes(_divisor),
        };
        device?.StageVariableForUpdate(dataPacket);

        dataPacket = new VariableDataPacket(ID)
        {
            DataType = (int)DataType,
            DataOffset = OFFSET_ID,
            Data = BitConverter.GetBytes(_offset),
        };
        device?.StageVariableForUpdate(dataPacket);

        // The sent values become the new snapshot, but the flag is cleared, so DiscardChanges does
        // nothing until CacheState runs again.
        UploadPending = true;
        ApplyRequired = false;
        CacheState();
        _hasCachedChanges = false;
    }

    /// <summary>
    /// Sends one caller-built packet after setting its data type; skipped under the same conditions
    /// as above, or when the packet is null or empty.
    /// </summary>
    protected void UpdateDevice(VariableDataPacket data)
    {
        if (DownloadRequired)
            return;  // no point sending data for an outdated version
        if (data == null || data.Data.Length < 1)
            return;
        data.DataType = (int)DataType;
        var device = ParentFirmware?.ParentDevice as IValvarioDevice;
        device?.StageVariableForUpdate(data);
    }

    public override void OnVariableSaved()
    {
        // Makes SaveRequired false until a member changes again.
        _frameSaved = ParentFrameId;
        _runtimeRegSaved = _runtimeReg;
        _startBitSaved = StartBit;
        _lengthSaved = Length;
        _multiplierSaved = Multiplier;
        _divisorSaved = Divisor;
        _offsetSaved = (int) Offset;
        RaisePropertyChanged(nameof(SaveRequired));
        RaisePropertyChanged(nameof(ValueColour));
    }

    public override void OnVariableStored()
    {
        // Makes StoreRequired false until a member changes again.
        _frameStored = ParentFrameId;
        _runtimeRegStored = _runtimeReg;
        _startBitStored = StartBit;
        _lengthStored = Length;
        _multiplierStored = Multiplier;
        _divisorStored = Divisor;
        _offsetStored = (int) Offset;
        RaisePropertyChanged(nameof(StoreRequired));
        RaisePropertyChanged(nameof(ValueColour));
    }

    /// <summary>
    /// Matches ID and each member ID; offsets inside two-byte members, e.g. ID+2, return false.
    /// </summary>
    public override bool FindID(int id)
    {
        if (id == ID)
            return true;
        if (id == ID_Frame)
            return true;
        if (id == ID_Runtime)
            return true;
        if (id == ID_Start)
            return true;
        if (id == ID_Length)
            return true;
        if (id == ID_Multiplier)
            return true;
        if (id == ID_Divisor)
            return true;
        if (id == ID_Offset)
            return true;
        return false;
    }

    /// <summary>
    /// Writes the members in the byte layout that ReadFromBuffer reads, starting at the member the
    /// id names (the whole parameter when id is -1).
    /// </summary>
    public override int WriteToBuffer(Span<byte> buffer, int id = -1)
    {
        // A negative id means the whole image from offset 0; an offset outside 0..15 or an empty
        // buffer writes nothing and returns 0.
        int offset = id < 0 ? 0 : id - ID;

        if (buffer.IsEmpty || offset < 0 || offset >= DataSize)
            return 0;

        Span<byte> image = stackalloc byte[DataSize];
        // Members go to their ReadFromBuffer positions: the frame, start and length as single
        // bytes, the others as 16-bit values.
        image[FRAME_ID] = (byte)_frame;
        BitConverter.TryWriteBytes(image[RUNTIME_ID..], (ushort)_runtimeReg);
        image[START_ID] = (byte)_startBit;
        image[LENGTH_ID] = (byte)_length;
        BitConverter.TryWriteBytes(image[MULT_ID..], (short)_multiplier);
        BitConverter.TryWriteBytes(image[DIV_ID..], (short)_divisor);
        BitConverter.TryWriteBytes(image[OFFSET_ID..], (short)_offset);

        // Copies from the requested offset up to the end of the image or the buffer; e.g. offset 5
        // into a 4-byte buffer writes bytes 5–8, the multiplier and divisor.
        int count = Math.Min(DataSize - offset, buffer.Length);
        image.Slice(offset, count).CopyTo(buffer);
        return count;
    }

    /// <summary>
    /// A CAN parameter has no single value; its members are set through their own properties.
    /// </summary>
    public override void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None)
    {
    }

    public override void UpdateValue(double newValue)
    {
    }

    protected override void RaiseValueChangedEvent()
    {
        base.RaiseValueChangedEvent();
        CANParameterValueChanged?.Invoke(this, new VariableEventArgs(this));
    }

    public override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
    {
        base.WriteTypeSpecificAttributes(ref xmlWriter);
    }

    public override void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
    {
        // Defaults apply when attributes are absent (length 16, multiplier and divisor 1, the rest
        // 0); the setters still clamp and may set ApplyRequired, and the runtime attribute
        // restores the full packed register.
        ParentFrameId = varNode.AttributeToInt("Frame", 0);
        SetRuntimeRegister(varNode.AttributeToInt("Runtime", 0));
        StartBit = varNode.AttributeToInt("Start", 0);
        Length = varNode.AttributeToInt("Length", 16);
        Multiplier = varNode.AttributeToInt("Multiplier", 1);
        Divisor = varNode.AttributeToInt("Divisor", 1);
        Offset = varNode.AttributeToInt("Offset", 0);
        base.LoadFromCalFile(varNode, isModuleImport);
    }

    public override void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
    {
        xmlWriter.WriteAttributeString("Frame", ParentFrameId.ToString());
        // Written as the packed register, so the channel id and both flags round-trip through the
        // Runtime attribute.
        xmlWriter.WriteAttributeString("Runtime", _runtimeReg.ToString());
        xmlWriter.WriteAttributeString("Start", StartBit.ToString());
        xmlWriter.WriteAttributeString("Length", Length.ToString());
        xmlWriter.WriteAttributeString("Multiplier", Multiplier.ToString());
        xmlWriter.WriteAttributeString("Divisor", Divisor.ToString());
        xmlWriter.WriteAttributeString("Offset", Offset.ToString());
    }

    public void Reset(ICanParameter copyFrom = null, int streamId = CanStream.STREAM_ID_NONE, int channelId = -1, bool multiplexor = false)
    {

    }

    public void ExportToXml(ref XmlWriter xmlWriter)
    {
        xmlWriter.WriteStartElement("Parameter");
        xmlWriter.WriteEndElement();
    }

    public void ImportFromXml(XmlNode paramNode, int streamId)
    {
    }
}
