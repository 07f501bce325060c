using Valvario.Common;
using Valvario.CAN;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// A channel whose value is decoded from a bit field of a CAN frame; the constructor subscribes
    /// it to its CAN ID through the parent firmware's runtime collection.
    /// </summary>
    public class RuntimeCAN : Runtime
    {
        public ICanMessage CanMessage { get { return _canMessage; } }
        public virtual int CanId
        {
            get { return _canId; }
            set { SetProperty(ref _canId, value); }
        }
        public virtual int StartBit
        {
            get { return _startBit; }
            set { SetProperty(ref _startBit, value); }
        }
        public virtual int Length
        {
            get { return _length; }
            set { SetProperty(ref _length, value); }
        }
        public virtual bool IsSigned
        {
            get
            {
                // Reads as signed when the flag is set or the format is TwosComplement, so setting
                // the format alone changes how ParseCanData picks the conversion.
                return _isSigned || DataFormat == CanDataFormats.SignedInt;
            }
            set { SetProperty(ref _isSigned, value); }
        }
        public virtual CanDataFormats DataFormat
        {
            get { return _dataFormat; }
            set { SetProperty(ref _dataFormat, value); }
        }
        public virtual ByteOrders ByteOrder
        {
            get { return _byteOrder; }
            set { SetProperty(ref _byteOrder, value); }
        }

        protected ICanMessage _canMessage;
        /// <summary>
        /// -1 means no explicit CAN ID; InitCanMessage then derives it from the device base address
        /// plus MessageID.
        /// </summary>
        protected int _canId = -1;
        protected int _startBit;

        /// <summary>
        /// Defaults to one byte, matching the fallback used when the XML has no Length attribute.
        /// </summary>
        protected int _length = 8;

        protected CanDataFormats _dataFormat;

        protected bool _isSigned;

        protected ByteOrders _byteOrder;

        /// <summary>
        /// Constructor for Embedded version.
        /// </summary>
        /// <param name="parent">The parent firmware it belongs to.</param>
        /// <param name="rtNode">The XML node.</param>
        public RuntimeCAN(IFirmware parent, XmlNode rtNode) : base(parent, rtNode)
        {
            // Only StartBit and Length are required; a bad value there aborts loading with the
            // channel ID in the message, while the remaining attributes fall back to defaults.
            try
            {
                _startBit = rtNode.AttributeToInt("StartBit", 0);
                _length = rtNode.AttributeToInt("Length", 8);
            }
            catch
            {
                throw new Exception("Failed to load CAN Runtime definition: " + this.ID);
            }
            _canId = rtNode.AttributeToInt("CANID", _canId, false);//may not be defined for file-based can
            _isSigned = rtNode.AttributeToBool("IsSigned", _isSigned, false);
            _dataFormat = rtNode.AttributeToEnum<CanDataFormats>("DataFormat", CanDataFormats.UnsignedInt, false);
            _byteOrder = rtNode.AttributeToEnum<ByteOrders>("ByteOrder", ByteOrders.LSB, false);
            InitCanMessage();
        }

        /// <summary>
        /// Constructor for custom runtimes.
        /// </summary>
        /// <param name="id">The unique id number.</param>
        /// <param name="label">The long label.</param>
        /// <param name="abbreviation">The unique abbreviation label.</param>
        /// <param name="type">Tells the underlying data type size.</param>
        public RuntimeCAN(IFirmware parent, int id, string label, string abbreviation, Valvario.Common.RuntimeTypes type)
            : base(parent, id, label, abbreviation, type) { }

        protected void SubscribeToCanMessage(int canId)
        {
            ParentFirmware?.Runtimes?.SubscribeRuntimeToCanMessage(this, canId);
        }

        /// <summary>
        /// Init the CAN message for storing raw data.
        /// </summary>
        protected virtual void InitCanMessage()
        {
            // A negative MessageID means this channel is not tied to a message, so no subscription
            // is made.
            if (this.MessageID < 0) { return; }
            var device = this.ParentFirmware?.ParentDevice;
            if (device == null)
            {
                Factory.Logger.Log("Can't attach CAN message to parent device. Device is null.", LogLevel.Error);
                return;
            }
            int canId;
            // An explicit CAN ID wins; otherwise the ID is relative, e.g. base address 0x100 plus
            // MessageID 5 gives 0x105.
            if (this.CanId >= 0)
            {//it was defined in runtimes xml, override the computed value
                canId = this.CanId;
            }
            else
            {
                canId = device.BaseAddress + this.MessageID;
            }
            SubscribeToCanMessage(canId);
        }

        public override void StartStream()
        {
            // Without a CAN message there is nothing to stream, so the flag is forced off and the
            // base start is skipped.
            if (_canMessage == null)
            {
                _streaming = false;
                return;
            }
            _streaming = true;
            base.StartStream();
        }

        public override void StopStream()
        {
            if (CanMessage == null)
            {
                _streaming = false;
                return;
            }

            base.StopStream();
        }

        public virtual bool OnCanMessageReceived(ICommsData message)
        {
            // Frames arriving outside the DeviceOpen or CanStudioOpen states are rejected and
            // reported as not handled.
            if (!(Factory.AppController.CurrentAppState == ApplicationStates.DeviceOpen ||
                  Factory.AppController.CurrentAppState == ApplicationStates.CanStudioOpen))
            {
                return false;//not ready to process it.
            }
            if (message.Length < 1) { return false; }
            // Multiplexed channels only take a value when the selector byte, masked, equals this
            // channel's multiplexor value; otherwise the frame is ignored but still reported as
            // handled.
            if (this.MultiplexorPosition >= 0 && this.Multiplexor >= 0)
            {
                // Clamps the selector position into the frame, e.g. position 9 on an 8-byte frame
                // reads byte 7; the following check still requires the position itself to lie
                // inside the byte array.
                int posByteIndex = this.MultiplexorPosition.LimitToRange(0, (message.Length - 1));
                if (message.Bytes.Length > this.MultiplexorPosition && (message.Bytes[posByteIndex] & this.MultiplexorMask) == this.Multiplexor)
                {
                    //this is a match. proceed.
                    this.RawValue = ParseCanData(message.Bytes);
                }
            }
            else
            {
                this.RawValue = ParseCanData(message.Bytes);
            }
            return true;//parsed successfuly
        }

        protected virtual void OnNewCommsDataReceived(object sender, ICommsData message)
        {
            //if I subscribe to this again I will need to unsub in onclose.
            OnCanMessageReceived(message);
        }

        /// <summary>
        /// Picks the widest matching integer or float read for the extracted bits; branch order
        /// matters, e.g. a signed 24-bit field falls past the signed 32 and 16 cases and is
        /// sign-extended from its own bit length.
        /// </summary>
        private double ParseCanData(byte[] data)
        {
            byte[] converted = ByteConverter.ParseBitsToBytes(data, bitStart: this.StartBit, bitLength: this.Length, byteOrder: this.ByteOrder);
            double val = 0;
            if (converted.Length < 1) { return val; }
            // Float is only used for a full 32-bit field declared as Float32; any other length is
            // read as an integer.
            if (this.DataType == Valvario.Common.RuntimeTypes.Float32 && this.Length == 32)
            {
                val = BitConverter.ToSingle(converted);
            }
            else if (this.IsSigned && this.Length == 32)
            { //treat as formatted
                val = BitConverter.ToInt32(converted);
            }
            else if (!this.IsSigned && this.Length > 16)
            {
                // Unsigned fields from 17 to 32 bits are read as UInt32, and 9 to 16 bits as
                // UInt16; fewer than 32 bits are padded to the 4 bytes ToUInt32 reads.
                Array.Resize(ref converted, 4);
                val = BitConverter.ToUInt32(converted);
            }
            else if (this.IsSigned && this.Length == 16)
            {
                val = BitConverter.ToInt16(converted);
            }
            else if (!this.IsSigned && this.Length > 8)
            {
                val = BitConverter.ToUInt16(converted);
            }
            else if (this.IsSigned && this.Length == 8)
            {
                // The cast to sbyte gives the two's-complement value, e.g. 0xFF reads as -1.
                val = (sbyte)converted[0];
            }
            else if (this.IsSigned && this.Length > 0 && this.Length < 32)
            {
                long raw = 0;
                for (int i = 0; i < converted.Length && i < 4; i++) { raw |= (long)converted[i] << (8 * i); }
                raw &= (1L << this.Length) - 1;
                if ((raw & (1L << (this.Length - 1))) != 0) { raw -= 1L << this.Length; }
                val = raw;
            }
            else
            {
                val = converted[0];
            }
            return val;
        }

        protected override void WriteAdditionalDataToXML(ref XmlWriter xmlWriter)
        {
            // Only fields differing from their load defaults are written, so a reload reproduces
            // the same values; CANID is omitted when it is derived.
            if (_canId >= 0) { xmlWriter.WriteAttributeString("CANID", this.CanId.ToString()); }
            xmlWriter.WriteAttributeString("StartBit", this.StartBit.ToString());
            xmlWriter.WriteAttributeString("Length", this.Length.ToString());
            if (this.IsSigned) { xmlWriter.WriteAttributeString("IsSigned", this.IsSigned.ToString()); }
            if (this.DataFormat != CanDataFormats.UnsignedInt) { xmlWriter.WriteAttributeString("DataFormat", this.DataFormat.ToString()); }
            if (this.ByteOrder != ByteOrders.LSB) { xmlWriter.WriteAttributeString("ByteOrder", this.ByteOrder.ToString()); }
            // CAN network signals append their own extra attributes after the common ones.
            if (this is CanNetworkSignal basicSignal)
            {//add the extra stuff too.
                basicSignal.WriteAdditionCanNetworkDataToXML(ref xmlWriter);
            }
        }

        protected override void OnDispose()
        {
            StopStream();
            _canMessage = null;
        }
    }
}
