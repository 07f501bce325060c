/*
 * Holds one signed 16-bit device variable and carries it between the device link, user edits and
 * calibration XML. UpdateValue and ChangeValue produce a raw double, and UpdateRawValue rounds it,
 * saturates it to the short range and assigns ShortValue. That setter refreshes BaseValue and
 * raises the value-changed event, and a real change then stages a two-byte upload through
 * UpdateDevice. ReadFromBuffer applies device data without staging an upload, while
 * LoadFromCalFile and WriteTypeSpecificCalSettings read and write the value as a Value attribute.
 */
using System;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableInt16 : Variable
    {
        public override double RawValue => ShortValue;

        private short _shortValue;
        public short ShortValue
        {
            get => _shortValue;
            // The setter is protected, so outside code changes the value through UpdateRawValue or
            // UpdateValue. SetProperty gets the value after LimitToRange with RawMin and RawMax
            // cast to short, and BaseValue and the event follow only when it reports a change.
            protected set
            {
                if (SetProperty(ref _shortValue, value.LimitToRange((short)RawMin, (short)RawMax)))
                {
                    // Update Base Value
                    BaseValue = GetBaseValueFromRaw(_shortValue);
                    // Raise Global Event
                    RaiseValueChangedEvent();
                }
            }
        }

        public override int DataSize => 2;

        public VariableInt16(IValvarioFirmware parent, int id, string label) 
            : base(parent, id, label, Valvario.Common.VariableTypes.eInt16)
        {
        }

        public VariableInt16(IValvarioFirmware parent, System.Xml.XmlNode xmlNode) 
            : base(parent, xmlNode, Valvario.Common.VariableTypes.eInt16)
        {
        }

        /// <summary>
        /// Mask and offset are not used; the whole value is recalculated from DisplayValue.
        /// </summary>
        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = uint.MaxValue, int offset = 0)
        {
            // ignore bitmask stuff
            var newValue = CalculateChange(changeMode, changeValue, DisplayValue, BaseDataMultiplier, BaseDataOffset);
            UpdateRawValue(newValue);
        }

        public override Valvario.Common.DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 2)
            {
                return Valvario.Common.DataTransferResult.eInvalidRxSize;
            }

            short newShortValue = Valvario.Common.ByteConverter.ToInt16(buffer);

            // Passing false applies the device's value locally without staging it back or raising
            // the global change event.
            UpdateRawValue(newShortValue, false);

            DownloadRequired = false;
            HasData = true;

            int storedCode = 0;

            // The stored-status code is taken from byte 4 whenever at least five bytes arrived,
            // apart from the two bytes before it; otherwise 0 is passed.
            if (buffer.Length >= 5)
            {
                storedCode = buffer[4];
            }

            CheckForStoredStatus(storedCode);

            return Valvario.Common.DataTransferResult.eDataTransferNominal;
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 2)
            {
                return 0;
            }

            buffer.WriteToBuffer(ShortValue);
            return DataSize;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true)
        {
            // Rounds, then clamps to the short range before the cast, so out-of-range doubles
            // saturate. For example, 40000 gives 32767, -40000.6 rounds to -40001 and gives
            // -32768, and 2.5 gives 2 because Math.Round takes midpoints to the even neighbour.
            short newByteValue = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(newRawValue)));

            bool valueDifferent = false;
            if (ShortValue != newByteValue)
            {
                valueDifferent = true;
            }

            ShortValue = newByteValue;

            // The upload and the global event happen only when the caller asks for them and the
            // rounded value differs from the one held before.
            if (updateDevice)
            {
                if (valueDifferent)
                {
                    UpdateDevice();
                    RaiseGlobalVariableChangedEvent();
                }
            }
        }

        public override void UpdateValue(double newValue)
        {
            if (DisplayUnits != null)
            {
                newValue = DisplayUnits.GetBaseValue(newValue);
            }

            // For example, with offset 10 and multiplier 0.5, a base value of 30 becomes (30 - 10)
            // / 0.5 = 40 raw.
            newValue -= BaseDataOffset;
            newValue /= BaseDataMultiplier;

            //Update raw value and push change to device
            UpdateRawValue(newValue);
        }

        public override void UpdateDevice()
        {
            if (SuspendUpdates)
            {
                return;
            }

            var device = ParentFirmware?.ParentDevice as IValvarioDevice;

            if (device == null)
            {
                return;
            }

            VariableDataPacket packet = new VariableDataPacket(ID);

            packet.DataType = (int)DataType;
            // The packet carries the two bytes of ShortValue in the host's byte order.
            packet.Data = BitConverter.GetBytes(ShortValue);

            UploadPending = true;

            device?.StageVariableForUpdate(packet);
        }

        public override void LoadFromCalFile(System.Xml.XmlNode varNode, bool isModuleImport = false)
        {
            //Check data type
            var tmpType = XMLParser.AttributeToEnum(varNode, "DataType", Valvario.Common.VariableTypes.eInvalid);

            if (DataType != tmpType)
            {
                // A type mismatch is only logged; the Value attribute is still applied below.
                Factory.Logger.Log(Label + ": " + "Datatype mismatch in cal file", Valvario.Common.LogLevel.eError);
            }

            //Get Var Details
            short newValue = (short)XMLParser.AttributeToInt(varNode, "Value", 0);

            // Direct assignment clamps and notifies but does not call UpdateDevice, so nothing is
            // staged for upload.
            ShortValue = newValue;
            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificAttributes(ref System.Xml.XmlWriter xmlWriter)
        {
            base.WriteTypeSpecificAttributes(ref xmlWriter);
        }

        public override void WriteTypeSpecificCalSettings(ref System.Xml.XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Value", ShortValue.ToString());
        }
    }
}
