/*
 * Wraps one CAN parameter's packed configuration struct as a bindable, undoable variable that maps
 * a runtime channel, static value, checksum or multiplexer onto a bit range of a CAN stream.
 * Property setters follow one pattern: take a copy with GetCopy, change the struct, compare with
 * IsEqual, and only on a real change add an undo entry, raise notifications and call UpdateDevice.
 * Several fields share the ConfigFlags byte: bits written by position for byte order, sign, float
 * and timeout, plus a two-bit type field. Reset, LoadFromCalFile and ImportFromXml set
 * SuspendUpdates around batches of setters, and static counters summarise how the current device's
 * parameters are assigned to streams.
 */
using System.Globalization;
using CyreZa.Core.Languages;
using Valvario.Common;
using Prism.Commands;
using System;
using System.Xml;

namespace CyreZa.Core
{
    public class VariableCanParameterConfig: VariableStruct<CanParameterConfigData>, ICanParameter
    {
        private int _index;
        private bool _applyRequired;

        /// <summary>
        /// Static, so subscribers receive changes from every instance; the sender and the argument
        /// are both the changed parameter.
        /// </summary>
        public static event EventHandler<ICanParameter>? CanParameterValueChanged;

        /// <summary>
        /// Reads the current device's firmware on every access rather than this instance's parent,
        /// and gives 0 when no device, no Valvario firmware or no parameter list is present.
        /// </summary>
        public static int TotalParameters
        {
            get
            {
                var result = 0;
                var firmware = Factory.AppController.CurrentDevice?.Firmware as IValvarioFirmware;
                if (firmware?.CANParameters is not null)
                {
                    result = firmware.CANParameters.Count;
                }

                return result;
            }
        }

        /// <summary>
        /// A parameter counts as available when its ParentStreamId is 0, the same test as
        /// IsAvailable; yields 0 when there is no current device or list.
        /// </summary>
        public static int AvailableParameters
        {
            get
            {
                int result = 0;
                var firmware = Factory.AppController.CurrentDevice?.Firmware as IValvarioFirmware;
                if (firmware is not null && firmware.CANParameters is not null)
                {
                    //LINQ AVOIDANCE
                    foreach (var parameter in firmware.CANParameters)
                    {
                        if (parameter.ParentStreamId == 0)
                        {
                            result += 1;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Derived from the two counters above, e.g. 10 parameters with 3 on stream 0 gives 7 used;
        /// both counters read the current device separately.
        /// </summary>
        public static int UsedParameters
        {
            get
            {
                return TotalParameters - AvailableParameters;
            }
        }


        public int Version
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Always reports 0, and assignments are ignored.
        /// </summary>
        public int ParentFrameId
        {
            get
            {
                return 0;
            }
            set
            {
                //do nothing
            }
        }

        /// <summary>
        /// Alias of StreamId, so writes go through its clamping, undo and device update.
        /// </summary>
        public int ParentStreamId
        {
            get
            {
                return StreamId;
            }
            set
            {
                StreamId = value;
            }
        }

        /// <summary>
        /// Resolves ChannelId against the parent firmware's runtimes; if the firmware, the runtime
        /// list or the runtime is missing, the localised invalid text with "!" is returned instead.
        /// </summary>
        public string RuntimeLabel
        {
            get
            {
                var result = StringsGeneral.Invalid + "!";
                var RT = ParentFirmware?.Runtimes?.GetRuntime(ChannelId);
                if (RT != null)
                {
                    result = RT.Label;
                }

                return result;
            }
        }

        /// <summary>
        /// Only a static-value type maps to Static; every other type, multiplexer and checksum
        /// included, reads as Channel, and setting Channel writes the channel-value type through
        /// IsStaticValue.
        /// </summary>
        public CanParameterValueType ParameterValueType
        {
            get { return IsStaticValue ? CanParameterValueType.Static : CanParameterValueType.Channel; }
            set { IsStaticValue = (value == CanParameterValueType.Static); }
        }

        public ByteOrders ByteOrder
        {
            get { return IsMsbFirst ? ByteOrders.MSB : ByteOrders.LSB; }
            set { IsMsbFirst = (value == ByteOrders.MSB); }
        }

        /// <summary>
        /// Multiplier and Divisor always read as 1 and ignore writes; scaling for this type is
        /// carried by Factor and Offset.
        /// </summary>
        public int Multiplier
        {
            get => 1;
            set { }
        }

        public int Divisor
        {
            get => 1;
            set { }
        }

        public bool ApplyRequired
        {
            get { return _applyRequired; }
            set { _applyRequired = value; }
        }

        /// <summary>
        /// False when the runtime cannot be resolved; otherwise it mirrors the runtime's
        /// IsCanRxAllowed.
        /// </summary>
        public bool ChannelIsWriteable
        {
            get
            {
                bool result = false;
                var RT = ParentFirmware?.Runtimes?.GetRuntime(ChannelId);
                if (RT != null)
                {
                    result = RT.IsCanRxAllowed;
                }

                return result;
            }
        }

        public string ChannelReadWriteStatus
        {
            get
            {
                if(ChannelIsWriteable)
                {
                    return "R/W";
                }
                else
                {
                    return "R/-";
                }
            }
        }

        /// <summary>
        /// The getter tests the MsbFirst flag while the setter writes bit position 0, so that flag
        /// and position must stay in step. Because the change is detected by comparing the whole
        /// struct, setting the current value adds no undo entry and sends nothing to the device.
        /// </summary>
        public bool IsMsbFirst
        {
            get { return (_struct.ConfigFlags & CanParameterConfigFlags.MsbFirst) > 0; }
            set
            {
                var copy = GetCopy();
                _struct.ConfigFlags = (CanParameterConfigFlags)ByteConverter.BitWrite((byte)_struct.ConfigFlags, (byte)0, value ? (byte)1 : (byte)0);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                    RaiseValueChangedEvent();
                }
            }
        }

        /// <summary>
        /// Bit position 1. Also notifies DataFormat because that property is derived from this flag
        /// and IsFloat.
        /// </summary>
        public bool IsSigned
        {
            get { return (_struct.ConfigFlags & CanParameterConfigFlags.IsSigned) > 0; }
            set
            {
                var copy = GetCopy();
                _struct.ConfigFlags = (CanParameterConfigFlags)ByteConverter.BitWrite((byte)_struct.ConfigFlags, (byte)1, value ? (byte)1 : (byte)0);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    base.RaisePropertyChanged("DataFormat");
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Bit position 2. Also notifies DataFormat, which gives Float precedence over the signed
        /// flag.
        /// </summary>
        public bool IsFloat
        {
            get { return (_struct.ConfigFlags & CanParameterConfigFlags.IsFloat) > 0; }
            set
            {
                var copy = GetCopy();
                _struct.ConfigFlags = (CanParameterConfigFlags)ByteConverter.BitWrite((byte)_struct.ConfigFlags, (byte)2, value ? (byte)1 : (byte)0);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    base.RaisePropertyChanged("DataFormat");
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// The setter assigns both flags one after the other, and each assignment that changes a
        /// bit makes its own undo entry and device update, so one change of format can add two undo
        /// entries.
        /// </summary>
        public CanDataFormats DataFormat
        {
            get { return IsFloat ? CanDataFormats.Float : IsSigned ? CanDataFormats.SignedInt : CanDataFormats.UnsignedInt; }
            set
            {
                if (value == CanDataFormats.Float)
                {
                    IsFloat = true;
                    IsSigned = false;
                }
                else if (value == CanDataFormats.SignedInt)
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

        /// <summary>
        /// Bit position 3. HoldOnTimeout below is stored in the same bit as its inverse.
        /// </summary>
        public bool ZeroOnTimeout
        {
            get { return (_struct.ConfigFlags & CanParameterConfigFlags.ZeroOnTimeout) > 0; }
            set
            {
                var copy = GetCopy();
                _struct.ConfigFlags = (CanParameterConfigFlags)ByteConverter.BitWrite((byte)_struct.ConfigFlags, (byte)3, value ? (byte)1 : (byte)0);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                }
            }
        }

        public bool HoldOnTimeout
        {
            get { return !ZeroOnTimeout; }
            set { ZeroOnTimeout = !value; }
        }

        

        /// <summary>
        /// The type lives in bits 4 and 5 of ConfigFlags: mask 48 keeps them and the shift by 4
        /// gives 0 to 3. The setter clears them with mask 207 and ORs in the shifted value; e.g.
        /// flags 0x05 with type 2 becomes 0x05 | 0x20 = 0x25, and reading back gives (0x25 &amp;
        /// 48) &gt;&gt; 4 = 2. The derived type properties are notified because they all read this
        /// field.
        /// </summary>
        public CanParameterType ParameterType
        {
            get { return (CanParameterType)(((byte)_struct.ConfigFlags & 48) >> 4); }
            set
            {
                var copy = GetCopy();
                _struct.ConfigFlags = (CanParameterConfigFlags)(byte)((byte)_struct.ConfigFlags & 207 | ((byte)value << 4));
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    RaiseValueChangedEvent();
                    base.RaisePropertyChanged("IsMultiplexer");
                    base.RaisePropertyChanged("IsStaticValue");
                    base.RaisePropertyChanged("IsChannel");
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Clearing this or IsStaticValue sets the channel-value type, whatever the type was
        /// before.
        /// </summary>
        public bool IsMultiplexer
        {
            get { return ParameterType == CanParameterType.Multiplexer; }
            set { ParameterType = (value == true) ? CanParameterType.Multiplexer :  CanParameterType.ChannelValue; }
        }

        public bool IsStaticValue
        {
            get { return ParameterType == CanParameterType.StaticValue; }
            set { ParameterType = (value == true) ? CanParameterType.StaticValue : CanParameterType.ChannelValue; }
        }

        public bool IsChannel
        {
            get { return ParameterType == CanParameterType.ChannelValue; }
        }

        public bool IsChecksum
        {
            get { return ParameterType == CanParameterType.Checksum; }
        }

        /// <summary>
        /// True for channel and static-value types, false for multiplexer and checksum.
        /// </summary>
        public bool IsValueType
        {
            get
            {
                return (IsChannel || IsStaticValue);
            }
        }

        /// <summary>
        /// The same field holds a runtime channel id, a static value or a checksum id, depending on
        /// ParameterType; all three labels derived from it are notified. The value is limited to
        /// 0..65535 to match the ushort field.
        /// </summary>
        public int ChannelId
        {
            get { return _struct.ChannelId; }
            set
            {
                var copy = GetCopy();
                _struct.ChannelId = (ushort)value.LimitToRange(0, UInt16.MaxValue);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    base.RaisePropertyChanged("RuntimeLabel");
                    base.RaisePropertyChanged("ChannelLabel");
                    base.RaisePropertyChanged("ChecksumLabel");
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Stored in ChannelId. Reads give 0 and writes are dropped unless the type is already
        /// StaticValue, so callers must set ParameterType first, as ImportFromXml does.
        /// </summary>
        public int StaticValue
        {
            get { return IsStaticValue ? ChannelId : 0; }
            set { if (IsStaticValue) ChannelId = value; }
        }

        /// <summary>
        /// Stored in a byte, hence the 0..255 limit; 0 means the parameter is on no stream.
        /// </summary>
        public int StreamId
        {
            get { return _struct.StreamId; }
            set
            {
                var copy = GetCopy();
                _struct.StreamId = (byte)value.LimitToRange(0, 255);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Limited to 0..511 before storing as ushort.
        /// </summary>
        public int StartBit
        {
            get { return _struct.StartBit; }
            set
            {
                var copy = GetCopy();
                _struct.StartBit = (ushort)value.LimitToRange(0, 511);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                    RaiseValueChangedEvent();
                }
            }
        }

        /// <summary>
        /// Limited to 0..64 bits before storing as a byte.
        /// </summary>
        public int Length
        {
            get { return _struct.Length; }
            set {
                var copy = GetCopy();
                _struct.Length = (byte)value.LimitToRange(0, 64);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                    RaiseValueChangedEvent();
                }
            }
        }

        public int MultiplexedId
        {
            get { return _struct.MultiplexedId; }
            set {
                var copy = GetCopy();
                _struct.MultiplexedId = (byte)value.LimitToRange(0, 255);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                    RaiseValueChangedEvent();
                }
            }
        }
        /// <summary>
        /// The struct holds a float, so values are narrowed on write; e.g. setting 0.1 reads back
        /// as about 0.100000001490116, and the equality check compares the narrowed value.
        /// </summary>
        public double Factor
        {
            get
            {
                return _struct.Factor;
            }
            set
            {
                var copy = GetCopy();
                _struct.Factor = (float)(value);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                }
            }
        }

        /// <summary>
        /// Narrowed to float like Factor.
        /// </summary>
        public double Offset 
        { 
            get
            {
                return _struct.Offset;
            }
            set
            {
                var copy = GetCopy();
                _struct.Offset = (float)(value);
                if (!IsEqual(ref copy))
                {
                    AddUndo(ref copy, true);
                    base.RaisePropertyChanged();
                    UpdateDevice();
                }
            }
        }

        public bool IsAvailable
        {
            get { return ParentStreamId == 0; }
        }

        public string ChannelLabel
        {
            get
            {
                var runtime = ParentFirmware?.Runtimes?.GetRuntime(ChannelId);
                if(runtime != null)
                {
                    return runtime.Label;
                }
                else
                {
                    return StringsGeneral.Invalid + "!";
                }
            }
        }

        public string ChannelAbbreviation
        {
            get
            {
                var runtime = ParentFirmware?.Runtimes?.GetRuntime(ChannelId);
                if (runtime != null)
                {
                    return runtime.Abbreviation;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Looks up the "Checksums" enum list on the current device's firmware, not on
        /// ParentFirmware, and falls back to the literal "Invalid!" rather than the localised text.
        /// </summary>
        public string ChecksumLabel
        {
            get
            {
                var firmware = Factory.AppController.CurrentDevice?.Firmware;
                var checksums = firmware?.EnumLists.FindEnumListByKey("Checksums");
                if (checksums != null)
                {
                    return checksums.GetEnumString(ChannelId);
                }
                else
                {
                    return "Invalid!";
                }
            }
        }

        public DelegateCommand CommandChangeRuntime { get; }

        public DelegateCommand CommandChangeChecksum { get; }


        /// <summary>
        /// Creates a parameter with index 0; the XML constructor below takes the index from the
        /// "Index" attribute instead.
        /// </summary>
        public VariableCanParameterConfig(IValvarioFirmware parent, int id, string label) : base(parent, id, label, VariableTypes.CanParameter)
        {
            _index = 0;
            CommandChangeRuntime = new DelegateCommand(ChangeRuntime);
            CommandChangeChecksum = new DelegateCommand(ChangeChecksum);
        }

        public VariableCanParameterConfig(IValvarioFirmware parent, XmlNode xmlNode) : base(parent, xmlNode, VariableTypes.CanParameter)
        {
            _index = XMLParser.AttributeToInt(xmlNode, "Index");
            CommandChangeRuntime = new DelegateCommand(ChangeRuntime);
            CommandChangeChecksum = new DelegateCommand(ChangeChecksum);
        }

        /// <summary>
        /// Base notification runs first, then the static event. In this file the setters for byte
        /// order, parameter type, start bit, length and multiplexed id call it.
        /// </summary>
        protected override void RaiseValueChangedEvent()
        {
            base.RaiseValueChangedEvent();

            CanParameterValueChanged?.Invoke(this, this);
        }

        public void CacheState()
        {
        }

        public void DiscardChanges()
        {
        }

        public bool IsOnReceiveStream()
        {
            return CanStreamAdvViewModel.IsStreamOnRxChannel(ParentStreamId);
        }

        /// <summary>
        /// Offers the runtime list chosen by whether the parameter's stream is on a receive
        /// channel, preselecting the current ChannelId; does nothing when there is no device,
        /// firmware or list. The selection goes through the ChannelId setter, so picking the
        /// current value adds no undo entry.
        /// </summary>
        private void ChangeRuntime()
        {
            var RX = this.IsOnReceiveStream();
            var enumList = Factory.AppController.CurrentDevice?.Firmware?.Runtimes?.GetRuntimeList(RX);
            if (enumList == null) return;

            int result = (int)Factory.Dialogs.SelectValue(StringsGeneral.SelectRuntime, enumList, ChannelId);
            ChannelId = result;
        }

        /// <summary>
        /// Same flow as ChangeRuntime, but over the firmware's "Checksums" enum list.
        /// </summary>
        private void ChangeChecksum()
        {
            var enumList = Factory.AppController.CurrentDevice?.Firmware?.EnumLists.FindEnumListByKey("Checksums");
            if (enumList == null) return;

            int result = (int)Factory.Dialogs.SelectValue("Select Checksum", enumList, ChannelId);
            ChannelId = result;
        }


        /// <summary>
        /// Reinitialises the parameter, optionally from another one, with SuspendUpdates held so
        /// the individual setters are batched and a single UpdateDevice runs at the end. A
        /// channelId below 0 means take copyFrom's channel, or 0 with no source. StartBit is placed
        /// right after the source's bits, e.g. source start 8 and length 16 gives 24; without a
        /// source the defaults are start 0, length 8, factor 1, offset 0, LSB first and zero on
        /// timeout.
        /// </summary>
        public void Reset(ICanParameter? copyFrom=null, int streamId=0, int channelId=-1, bool multiplexor=false)
        {
            SuspendUpdates = true;

            this.StreamId = streamId;
            // Flags are reset directly on the struct, which bypasses undo and notifications.
            // ParameterType is set last so the type bits are not overwritten by the flag setters
            // in between.
            this._struct.ConfigFlags = CanParameterConfigFlags.Default;
            this.ChannelId = channelId >= 0 ? channelId : copyFrom?.ChannelId ?? 0;
            this.StartBit = (copyFrom?.StartBit??0) + (copyFrom?.Length??0);
            this.Length = copyFrom?.Length ?? 8;
            this.Factor = copyFrom?.Factor ?? 1.0;
            this.Offset = copyFrom?.Offset ?? 0.0;
            this.IsSigned = copyFrom?.IsSigned ?? false;
            this.IsFloat = copyFrom?.IsFloat ?? false;
            this.ByteOrder = copyFrom?.ByteOrder ?? ByteOrders.LSB;
            this.ZeroOnTimeout = copyFrom?.ZeroOnTimeout ?? true;
            this.MultiplexedId = copyFrom?.MultiplexedId ?? 0;
            if (multiplexor)
            {
                this.ParameterType = CanParameterType.Multiplexer;
            }
            else
            {
                this.ParameterType = CanParameterType.ChannelValue;
            }
            SuspendUpdates = false;
            UpdateDevice();
        }

        /// <summary>
        /// Reads the calibration attributes written by WriteTypeSpecificCalSettings, with a default
        /// length of 16. ConfigFlags is assigned raw, so the type bits come from the file, and the
        /// base loader runs before updates resume.
        /// </summary>
        public override void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
        {
            SuspendUpdates = true;

            
            this.ParentStreamId = XMLParser.AttributeToInt(varNode, "StreamId", 0, false);
            this.MultiplexedId = XMLParser.AttributeToInt(varNode, "MultiplexedId", 0, false);
            this._struct.ConfigFlags = (CanParameterConfigFlags)(byte)XMLParser.AttributeToInt(varNode, "ConfigFlags", 0, false);
            this.ChannelId = XMLParser.AttributeToInt(varNode, "Runtime", 0, false);
            this.StartBit = XMLParser.AttributeToInt(varNode, "Start", 0, false);
            this.Length = XMLParser.AttributeToInt(varNode, "Length", 16, false);
            this.Factor = XMLParser.AttributeToDouble(varNode, "Factor", 1.0, false);
            // Offset is read as a double, matching how it is saved with Double.ToString.
            this.Offset = XMLParser.AttributeToDouble(varNode, "Offset", 0.0, false);
            base.LoadFromCalFile(varNode, isModuleImport); //loads value
            SuspendUpdates = false;
        }

        /// <summary>
        /// Attribute names and formats here must match LoadFromCalFile; ConfigFlags is written as
        /// its byte value, so it carries the type bits too.
        /// </summary>
        public override void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("StreamId", this.ParentStreamId.ToString());
            xmlWriter.WriteAttributeString("MultiplexedId", this.MultiplexedId.ToString());
            xmlWriter.WriteAttributeString("ConfigFlags", ((byte)this._struct.ConfigFlags).ToString());
            xmlWriter.WriteAttributeString("Runtime", this.ChannelId.ToString());
            xmlWriter.WriteAttributeString("Start", this.StartBit.ToString());
            xmlWriter.WriteAttributeString("Length", this.Length.ToString());
            // Invariant culture, as XMLParser reads it.
            xmlWriter.WriteAttributeString("Factor", this.Factor.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("Offset", this.Offset.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Writes the type as the enum name, which ImportFromXml parses back. Only channel-value,
        /// static-value and checksum types get an id attribute; a multiplexer has none. The start
        /// bit is named "StartBit" here, unlike "Start" in the calibration format.
        /// </summary>
        public void ExportToXml(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Parameter");

            xmlWriter.WriteAttributeString("Type", this.ParameterType.ToString());
            switch (this.ParameterType)
            {
                case CanParameterType.ChannelValue:
                    xmlWriter.WriteAttributeString("ChannelName", this.ChannelAbbreviation);
                    xmlWriter.WriteAttributeString("ChannelId", this.ChannelId.ToString());
                    break;
                case CanParameterType.StaticValue:
                    xmlWriter.WriteAttributeString("Value", this.StaticValue.ToString());
                    break;
                case CanParameterType.Checksum:
                    xmlWriter.WriteAttributeString("ChannelName", this.ChecksumLabel);
                    xmlWriter.WriteAttributeString("ChecksumId", this.ChannelId.ToString());
                    break;
            } 
            xmlWriter.WriteAttributeString("StreamId", this.ParentStreamId.ToString());
            xmlWriter.WriteAttributeString("MultiplexedId", this.MultiplexedId.ToString());
            xmlWriter.WriteAttributeString("ConfigFlags", ((byte)this._struct.ConfigFlags).ToString());
            xmlWriter.WriteAttributeString("StartBit", this.StartBit.ToString());
            xmlWriter.WriteAttributeString("Length", this.Length.ToString());
            xmlWriter.WriteAttributeString("Factor", this.Factor.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("Offset", this.Offset.ToString(CultureInfo.InvariantCulture));

            xmlWriter.WriteEndElement();
        }



        /// <summary>
        /// Sets ParameterType first so that StaticValue accepts its value, then reads the id for
        /// that type. The stream comes from the caller, not the file. ConfigFlags is then assigned
        /// raw, which overwrites the type bits set earlier with the file's byte, so the two stay
        /// consistent only when the file's Type and ConfigFlags agree, as ExportToXml writes them.
        /// </summary>
        public void ImportFromXml(XmlNode paramNode, int streamId)
        {
            SuspendUpdates = true;

            this.ParameterType = XMLParser.AttributeToEnum<CanParameterType>(paramNode, "Type", CanParameterType.ChannelValue, false);
            switch (this.ParameterType)
            {
                case CanParameterType.ChannelValue:
                    this.ChannelId = XMLParser.AttributeToInt(paramNode, "ChannelId", 0, false);
                    break;
                case CanParameterType.StaticValue:
                    this.StaticValue = XMLParser.AttributeToInt(paramNode, "Value", 0, false);
                    break;
                case CanParameterType.Checksum:
                    this.ChannelId = XMLParser.AttributeToInt(paramNode, "ChecksumId", 0, false);
                    break;
            }
            this.ParentStreamId = streamId;
            this.MultiplexedId = XMLParser.AttributeToInt(paramNode, "MultiplexedId", 0, false);
            this._struct.ConfigFlags = (CanParameterConfigFlags)(byte)XMLParser.AttributeToInt(paramNode, "ConfigFlags", 0, false);
            this.StartBit = XMLParser.AttributeToInt(paramNode, "StartBit", 0, false);
            this.Length = XMLParser.AttributeToInt(paramNode, "Length", 8, false);
            this.Factor = XMLParser.AttributeToDouble(paramNode, "Factor", 1.0, false);
            this.Offset = XMLParser.AttributeToDouble(paramNode, "Offset", 0.0, false);
            
            SuspendUpdates = false;
            UpdateDevice();
        }
    }
}
