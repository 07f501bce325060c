/*
 * Holds one unsigned 8-bit device variable, the only one of these types whose ChangeValue honours
 * a bit mask. With a mask, ChangeValue edits just a field of the byte and merges it back into the
 * byte. Every edit ends in UpdateRawValue, which rounds the value, saturates it to 0..255 and
 * assigns ByteValue. The setter refreshes BaseValue and raises the value-changed event, and a real
 * change then stages a one-byte upload through UpdateDevice. ReadFromBuffer applies device data
 * without staging an upload.
 */
using System;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableUInt8 : Variable
    {
        public override double RawValue => ByteValue;

        private byte _byteValue;
        public byte ByteValue
        {
            get => _byteValue;
            set
            {
                // SetProperty gets the LimitToRange result for RawMin and RawMax cast to byte, and
                // BaseValue and the event follow only on a reported change.
                if (SetProperty(ref _byteValue, value.LimitToRange((byte)RawMin, (byte)RawMax)))
                {
                    // Update Base Value
                    BaseValue = GetBaseValueFromRaw(_byteValue);
                    // Raise Global Event
                    RaiseValueChangedEvent();
                }
            }
        }

        public override int DataSize => 1;

        public VariableUInt8(IValvarioFirmware parent, int id, string label) 
            : base(parent, id, label, Valvario.Common.VariableTypes.eUInt8)
        {
        }

        public VariableUInt8(IValvarioFirmware parent, System.Xml.XmlNode xmlNode) 
            : base(parent, xmlNode, Valvario.Common.VariableTypes.eUInt8)
        {
        }

        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = uint.MaxValue, int offset = 0)
        {
            //put up bit mask checking and stuff
            double holder = DisplayValue;

            // The default mask of uint.MaxValue means the whole byte is edited, starting from
            // DisplayValue as in the other types.
            if (mask != uint.MaxValue)
            {
                uint valAsInt = (uint)RawValue;

                uint boolOnly = valAsInt.GetValueWithMask(mask, offset);

                // With a narrower mask, the starting point is the display value of what
                // GetValueWithMask returns for the current raw value, mask and offset.
                holder = GetDisplayValue(boolOnly);
            }

            // The change mode is applied to that starting value using the variable's multiplier
            // and offset.
            var newValue = CalculateChange(changeMode, changeValue, holder, BaseDataMultiplier, BaseDataOffset);

            if (mask != uint.MaxValue)
            {
                uint rawAsInt = (uint)RawValue;
                // UpdateWithMask combines the changed value, cast to uint, with the current raw
                // value under the same mask and offset. The combined result is what gets uploaded.
                uint updatedValue = rawAsInt.UpdateWithMask((uint)newValue, mask, offset);

                UpdateRawValue(updatedValue);
            }
            else
            {
                UpdateRawValue(newValue);
            }
        }

        public override Valvario.Common.DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 1)
            {
                return Valvario.Common.DataTransferResult.eInvalidRxSize;
            }

            // Only the first byte supplies the value.
            byte newByteValue = buffer[0];

            UpdateRawValue(newByteValue, false);

            DownloadRequired = false;
            HasData = true;

            int storedCode = 0;

            // The stored-status code sits at byte 4 when at least five bytes arrived; a shorter
            // reply passes 0.
            if (buffer.Length >= 5)
            {
                storedCode = buffer[4];
            }

            CheckForStoredStatus(storedCode);

            return Valvario.Common.DataTransferResult.eDataTransferNominal;
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 1)
            {
                return 0;
            }

            // The byte is written directly into the buffer, and the return value is the one-byte
            // DataSize.
            buffer[0] = ByteValue;
            return DataSize;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true)
        {
            // Rounds, then saturates to 0..255 before the cast. For example, 300.4 rounds to 300
            // and becomes 255, and -3 becomes 0.
            byte newByteValue = (byte)Math.Max(byte.MinValue, Math.Min(byte.MaxValue, Math.Round(newRawValue)));
            bool valueDifferent = ByteValue != newByteValue;

            ByteValue = newByteValue;
            // Nothing is staged or announced unless the caller asks for it and the byte actually
            // changed.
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

            // The packet's data is the single byte ByteValue.
            VariableDataPacket packet = new VariableDataPacket(ID)
            {
                DataType = (int)DataType,
                Data = new byte[] { ByteValue }
            };

            UploadPending = true;

            device?.StageVariableForUpdate(packet);
        }

        public override void LoadFromCalFile(System.Xml.XmlNode varNode, bool isModuleImport = false)
        {
            //Check data type
            var tmpType = XMLParser.AttributeToEnum(varNode, "DataType", Valvario.Common.VariableTypes.eInvalid);

            if (DataType != tmpType)
            {
                Factory.Logger.Log(Label + ": " + "Datatype mismatch in cal file", Valvario.Common.LogLevel.eError);
            }

            //Get Var Details
            byte newValue = (byte)XMLParser.AttributeToInt(varNode, "Value", 0);

            // Direct assignment limits and notifies but calls no UpdateDevice; the base class then
            // handles the rest of the node.
            ByteValue = newValue;
            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificCalSettings(ref System.Xml.XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Value", ByteValue.ToString());
        }
    }
}
