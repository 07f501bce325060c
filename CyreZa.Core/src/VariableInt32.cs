/*
 * Holds one signed 32-bit device variable and keeps it in step with the device, user edits and
 * calibration XML. UpdateValue converts a display entry to raw units, ChangeValue applies a change
 * mode to the current display value, and both end in UpdateRawValue. UpdateRawValue rounds the
 * double and assigns IntValue, whose setter limits the value and refreshes BaseValue.
 * UpdateRawValue then stages a four-byte packet through UpdateDevice when the value changed.
 * ReadFromBuffer takes device data in without any upload.
 */
using System;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableInt32 : Variable
    {
        public override double RawValue => IntValue;

        private int _intValue;
        public int IntValue
        {
            get => _intValue;
            set
            {
                // The value stored is the one returned by LimitToRange with RawMin and RawMax cast
                // to int. BaseValue is recalculated and the event raised only when SetProperty
                // reports that the stored value changed.
                if (SetProperty(ref _intValue, value.LimitToRange((int)RawMin, (int)RawMax)))
                {
                    // Update Base Value
                    BaseValue = GetBaseValueFromRaw(_intValue);
                    // Raise Global Event
                    RaiseValueChangedEvent();
                }
            }
        }

        public override int DataSize => 4;

        public VariableInt32(IValvarioFirmware parent, int id, string label) 
            : base(parent, id, label, Valvario.Common.VariableTypes.eInt32)
        {
        }

        public VariableInt32(IValvarioFirmware parent, System.Xml.XmlNode xmlNode) 
            : base(parent, xmlNode, Valvario.Common.VariableTypes.eInt32)
        {
        }

        /// <summary>
        /// Mask and offset are accepted but unused; CalculateChange works on the full DisplayValue.
        /// </summary>
        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = uint.MaxValue, int offset = 0)
        {
            // ignore bit masking
            var newValue = CalculateChange(changeMode, changeValue, DisplayValue, BaseDataMultiplier, BaseDataOffset);
            UpdateRawValue(newValue);
        }

        public override Valvario.Common.DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 4)
            {
                return Valvario.Common.DataTransferResult.eInvalidRxSize;
            }

            int newIntValue = Valvario.Common.ByteConverter.ToInt32(buffer);

            // False keeps a value read from the device from being staged for upload or announced
            // globally.
            UpdateRawValue(newIntValue, false);

            DownloadRequired = false;
            HasData = true;

            int storedCode = 0;

            // A fifth byte, when present, is the stored-status code passed to
            // CheckForStoredStatus; otherwise 0 is passed.
            if (buffer.Length >= 5)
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

            buffer.WriteToBuffer(IntValue);
            return DataSize;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true)
        {
            // Rounding is the only conversion here, and Math.Round takes midpoints to even: 2.5
            // becomes 2 and 3.5 becomes 4. Range limits come from the IntValue setter.
            int newIntValue = (int)Math.Round(newRawValue);

            bool valueDifferent = false;
            if (IntValue != newIntValue)
            {
                valueDifferent = true;
            }

            IntValue = newIntValue;

            // An upload and the global event need both the caller's request and a changed rounded
            // value, so repeating the current value sends nothing.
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
            // For example, multiplier 0.01 and offset 0 turn a base value of 3.25 into a raw value
            // of about 325, which rounds to 325.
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

            // Without a parent firmware whose parent device implements IValvarioDevice there is
            // nowhere to send the packet, so the method returns before UploadPending is touched.
            var device = ParentFirmware?.ParentDevice as IValvarioDevice;

            if (device == null)
            {
                return;
            }

            VariableDataPacket packet = new VariableDataPacket(ID);

            packet.DataType = (int)DataType;
            packet.Data = BitConverter.GetBytes(IntValue);

            // UploadPending is set before the packet is handed to StageVariableForUpdate.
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
            int newValue = XMLParser.AttributeToInt(varNode, "Value", 0);

            // Assigning IntValue directly limits and notifies but stages no upload; the base
            // implementation then handles the rest of the node.
            IntValue = newValue;
            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificAttributes(ref System.Xml.XmlWriter xmlWriter)
        {
            base.WriteTypeSpecificAttributes(ref xmlWriter);
        }

        public override void WriteTypeSpecificCalSettings(ref System.Xml.XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Value", IntValue.ToString());
        }
    }
}
