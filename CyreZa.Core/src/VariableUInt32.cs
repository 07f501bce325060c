/*
 * Holds one unsigned 32-bit device variable and keeps it in step with the device, user edits and
 * calibration XML. UpdateValue and ChangeValue produce a raw double that UpdateRawValue rounds,
 * raises to at least 0 and assigns to UIntValue. That setter limits the value, refreshes BaseValue
 * and raises the value-changed event. A real change then stages a four-byte upload through
 * UpdateDevice. ReadFromBuffer applies device data without an upload, and OnVariableStored and
 * OnVariableSaved are left to the base class.
 */
using System;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableUInt32 : Variable
    {
        public override double RawValue => UIntValue;

        private uint _uIntValue;
        public uint UIntValue
        {
            get => _uIntValue;
            set
            {
                // The LimitToRange result for RawMin and RawMax cast to uint is what gets stored.
                // BaseValue and the event follow only when SetProperty reports a change.
                if (SetProperty(ref _uIntValue, value.LimitToRange((uint)RawMin, (uint)RawMax)))
                {
                    // Update Base Value
                    BaseValue = GetBaseValueFromRaw(_uIntValue);
                    // Raise Global Event
                    RaiseValueChangedEvent();
                }
            }
        }

        public override int DataSize => 4;

        public VariableUInt32(IValvarioFirmware parent, int id, string label) 
            : base(parent, id, label, Valvario.Common.VariableTypes.eUInt32)
        {
        }

        public VariableUInt32(IValvarioFirmware parent, System.Xml.XmlNode xmlNode) 
            : base(parent, xmlNode, Valvario.Common.VariableTypes.eUInt32)
        {
        }

        /// <summary>
        /// The mask and offset parameters have no effect here.
        /// </summary>
        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = uint.MaxValue, int offset = 0)
        {
            // just ignore the bitmask stuff
            var newValue = CalculateChange(changeMode, changeValue, DisplayValue, BaseDataMultiplier, BaseDataOffset);
            UpdateRawValue(newValue);
        }

        public override Valvario.Common.DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 4)
            {
                return Valvario.Common.DataTransferResult.eInvalidRxSize;
            }

            uint newUIntValue = Valvario.Common.ByteConverter.ToUInt32(buffer);

            // False stops a device-supplied value from being staged for upload or raising the
            // global change event.
            UpdateRawValue(newUIntValue, false);

            DownloadRequired = false;
            HasData = true;

            int storedCode = 0;

            // When at least five bytes arrived, byte 4 is taken as the stored-status code;
            // otherwise 0 is passed.
            if(buffer.Length >= 5)
            {
                storedCode = buffer[4];
            }

            CheckForStoredStatus(storedCode);

            return Valvario.Common.DataTransferResult.eDataTransferNominal;
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 4)
            {
                return 0;
            }
            
            buffer.WriteToBuffer(UIntValue);
            return DataSize;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true)
        {
            // Negative values are raised to 0 before the cast: -1.2 rounds to -1 and becomes 0.
            // The other limits come from LimitToRange in the setter.
            uint newUintValue = (uint)Math.Max(0.0, Math.Round(newRawValue));
            bool valueDifferent = UIntValue != newUintValue;

            UIntValue = newUintValue;
            // Both a caller request and a changed value are needed before anything is staged or
            // announced.
            if (updateDevice && valueDifferent)
            {
                UpdateDevice();
                RaiseGlobalVariableChangedEvent();
            }
        }

        public override void UpdateValue(double newValue)
        {
            if (DisplayUnits != null)
            {
                newValue = DisplayUnits.GetBaseValue(newValue);
            }

            newValue -= BaseDataOffset;
            // For example, multiplier 1000 and offset 0 turn a base value of 2.5 into a raw value
            // of 2500.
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
            // The packet carries the four bytes of UIntValue in the host's byte order.
            packet.Data = BitConverter.GetBytes(UIntValue);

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
            uint newValue = XMLParser.AttributeToUInt(varNode, "Value", 0);

            // The value is read with AttributeToUInt and a fallback of 0. Assigning UIntValue
            // directly stages no upload before the base class processes the node.
            UIntValue = newValue;
            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificAttributes(ref System.Xml.XmlWriter xmlWriter)
        {
            base.WriteTypeSpecificAttributes(ref xmlWriter);
        }

        public override void WriteTypeSpecificCalSettings(ref System.Xml.XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Value", UIntValue.ToString());
        }
    }
}
