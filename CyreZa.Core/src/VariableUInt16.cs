/*
 * Holds one unsigned 16-bit device variable and carries its value between the device link, user
 * edits and calibration XML. Edits arrive through UpdateValue or ChangeValue as raw doubles.
 * UpdateRawValue rounds them, saturates them to 0..65535 and assigns UShortValue, whose setter
 * refreshes BaseValue and raises the value-changed event. A changed value is then staged for
 * upload by UpdateDevice. ReadFromBuffer takes device data in without staging an upload, and the
 * cal-file methods read and write the value as a Value attribute.
 */
using System;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableUInt16 : Variable
    {
        public override double RawValue => UShortValue;

        private ushort _uShortValue;
        public ushort UShortValue
        {
            get => _uShortValue;
            // Protected setter: outside code goes through UpdateRawValue or UpdateValue.
            // SetProperty receives the LimitToRange result for RawMin and RawMax cast to ushort,
            // and BaseValue and the event follow only on a reported change.
            protected set
            {
                if (SetProperty(ref _uShortValue, value.LimitToRange((ushort)RawMin, (ushort)RawMax)))
                {
                    // Update Base Value
                    BaseValue = GetBaseValueFromRaw(_uShortValue);
                    // Raise Global Event
                    RaiseValueChangedEvent();
                }
            }
        }

        public override int DataSize => 2;

        public VariableUInt16(IValvarioFirmware parent, int id, string label) 
            : base(parent, id, label, Valvario.Common.VariableTypes.eUInt16)
        {
        }

        public VariableUInt16(IValvarioFirmware parent, System.Xml.XmlNode xmlNode) 
            : base(parent, xmlNode, Valvario.Common.VariableTypes.eUInt16)
        {
        }

        /// <summary>
        /// Mask and offset are not used; the change applies to the whole value.
        /// </summary>
        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = uint.MaxValue, int offset = 0)
        {
            // ignore the bitmask stuff
            var newValue = CalculateChange(changeMode, changeValue, DisplayValue, BaseDataMultiplier, BaseDataOffset);
            UpdateRawValue(newValue);
        }

        public override Valvario.Common.DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 2)
            {
                return Valvario.Common.DataTransferResult.eInvalidRxSize;
            }

            ushort newUShortValue = Valvario.Common.ByteConverter.ToUInt16(buffer);

            // Passing false applies the device value locally, with no upload staged and no global
            // event.
            UpdateRawValue(newUShortValue, false);

            DownloadRequired = false;
            HasData = true;

            int storedCode = 0;

            // No status byte is read in this type, so CheckForStoredStatus always receives 0 here.
            CheckForStoredStatus(storedCode);

            return Valvario.Common.DataTransferResult.eDataTransferNominal;
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 2)
            {
                return 0;
            }

            buffer.WriteToBuffer(UShortValue);
            return DataSize;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true)
        {
            // Rounds, then saturates to 0..65535 before the cast. For example, -5 becomes 0 and
            // 70000.4 rounds to 70000 and becomes 65535.
            ushort newShortValue = (ushort)Math.Min(Math.Max(Math.Round(newRawValue), 0), ushort.MaxValue);

            bool valueDifferent = false;
            if (UShortValue != newShortValue)
            {
                valueDifferent = true;
            }

            UShortValue = newShortValue;
            // The device and the global event are updated only when requested and when the
            // saturated value differs from the one held before.
            if (updateDevice)
            {
                if(valueDifferent)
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
            // For example, offset -40 and multiplier 0.1 turn a base value of 25 into (25 + 40) /
            // 0.1, about 650 raw.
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
            // The packet carries the two bytes of UShortValue in the host's byte order.
            packet.Data = BitConverter.GetBytes(UShortValue);

            UploadPending = true;

            device?.StageVariableForUpdate(packet);
        }

        public override void LoadFromCalFile(System.Xml.XmlNode varNode, bool isModuleImport = false)
        {
            //Check data type
            var tmpType = XMLParser.AttributeToEnum(varNode, "DataType", Valvario.Common.VariableTypes.eInvalid);

            if (DataType != tmpType)
            {
                // A mismatch is only logged; the Value attribute is still read and applied.
                Factory.Logger.Log(Label + ": " + "Datatype mismatch in cal file", Valvario.Common.LogLevel.eError);
            }

            //Get Var Details
            ushort newValue = (ushort)XMLParser.AttributeToInt(varNode, "Value", 0);

            // Direct assignment limits and notifies but calls no UpdateDevice, so loading a cal
            // file uploads nothing.
            UShortValue = newValue;
            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificAttributes(ref System.Xml.XmlWriter xmlWriter)
        {
            base.WriteTypeSpecificAttributes(ref xmlWriter);
        }

        public override void WriteTypeSpecificCalSettings(ref System.Xml.XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Value", UShortValue.ToString());

        }
    }
}
