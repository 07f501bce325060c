/*
 * Holds one 32-bit floating-point device variable and moves its value between the device link,
 * user edits and calibration XML. UpdateValue and ChangeValue turn an edit into a raw double and
 * pass it to UpdateRawValue. UpdateRawValue assigns FloatValue, whose setter refreshes BaseValue
 * and raises the value-changed event, and then stages an upload packet through UpdateDevice when
 * the value moved. ReadFromBuffer applies device replies without staging an upload.
 * OnVariableStored and OnVariableSaved record the baselines that StoreRequired and SaveRequired
 * compare against.
 */
using System.Globalization;
using System;
using Valvario.Common;

namespace CyreZa.Core
{
    public class VariableFloat32 : Variable
    {
        public override double RawValue => FloatValue;

        private float _floatValue;
        public float FloatValue
        {
            get => _floatValue;
            set
            {
                // SetProperty gets the value after LimitToRange with RawMin and RawMax cast to
                // float. BaseValue and the event follow only when it reports a change, so
                // assigning an equal value raises nothing.
                if (SetProperty(ref _floatValue, value.LimitToRange((float)RawMin, (float)RawMax)))
                {
                    // Update Base Value
                    BaseValue = GetBaseValueFromRaw(_floatValue);
                    // Raise Global Event
                    RaiseValueChangedEvent();
                }
            }
        }

        public override bool StoreRequired
        {
            get
            {
                // Two values count as equal when GetDisplayValueString formats them to the same
                // text, so a difference that does not show in the formatted text never flags a
                // store.
                if (!CompareFloatsAsStrings(FloatValue, (float)_rawValueStored))
                {
                    return true;
                }
                return false;
            }
        }

        public override bool SaveRequired
        {
            get
            {
                if (!CompareFloatsAsStrings(FloatValue, (float)_rawValueSaved))
                {
                    return true;
                }
                return false;
            }
        }

        public override int DataSize => 4;

        public VariableFloat32(IValvarioFirmware parent, int id, string label) 
            : base(parent, id, label, Valvario.Common.VariableTypes.eFloat32)
        {
        }

        public VariableFloat32(IValvarioFirmware parent, System.Xml.XmlNode xmlNode) 
            : base(parent, xmlNode, Valvario.Common.VariableTypes.eFloat32)
        {
        }

        private bool CompareFloatsAsStrings(float a, float b)
        {
            string aStr = GetDisplayValueString(a);
            string bStr = GetDisplayValueString(b);
            return (aStr == bStr);
        }

        /// <summary>
        /// Mask and offset are not used here. CalculateChange starts from the current DisplayValue
        /// with the multiplier and offset, and UpdateRawValue uploads its result only if the value
        /// changed.
        /// </summary>
        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = uint.MaxValue, int offset = 0)
        {
            // for floating types, ignore bitmask stuff
            var newValue = CalculateChange(changeMode, changeValue, DisplayValue, BaseDataMultiplier, BaseDataOffset);
            UpdateRawValue(newValue);
        }

        public override Valvario.Common.DataTransferResult ReadFromBuffer(Span<byte> data, int id = -1)
        {
            if (data == null || data.Length < 4)
            {
                return Valvario.Common.DataTransferResult.eInvalidRxSize;
            }

            float floatValue = Valvario.Common.ByteConverter.ToFloat(data, 0);
            // Passing false means a value read from the device is not staged back for upload and
            // raises no global change event.
            UpdateRawValue(floatValue, false);

            DownloadRequired = false;
            HasData = true;

            int storedCode = 0;

            // An optional fifth byte carries the stored-status code; a four-byte reply passes 0 to
            // CheckForStoredStatus.
            if (data.Length >= 5)
            {
                storedCode = data[4];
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

            buffer.WriteToBuffer(FloatValue);
            return DataSize;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true)
        {
            // The change test uses the float-rounded value. For example, 1.00000001 against a
            // current 1.0 is no change, because both become the same float.
            float newFloatVal = (float)newRawValue;
            bool valueDifferent = RawValue != newFloatVal;

            FloatValue = newFloatVal;
            if (updateDevice && valueDifferent)
            {
                UpdateDevice();
                RaiseGlobalVariableChangedEvent();
            }
        }

        /// <summary>
        /// Undoes the display transform. With multiplier 0.1 and offset 0, an entry of 12.5 becomes
        /// a raw value of about 125.
        /// </summary>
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

            VariableDataPacket packet = new VariableDataPacket(ID);

            packet.DataType = (int)DataType;
            // BitConverter.GetBytes yields the float's four bytes in the host's byte order.
            packet.Data = BitConverter.GetBytes(FloatValue);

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
            float newValue = XMLParser.AttributeToFloat(varNode, "Value", 0);

            // Assigning FloatValue directly still clamps and raises the value-changed event, but
            // it does not call UpdateDevice, so loading a cal file stages no upload.
            FloatValue = newValue;
            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void OnVariableSaved()
        {
            // The current value becomes the baseline that SaveRequired compares against, and the
            // notifications make observers re-read SaveRequired and ValueColour.
            _rawValueSaved = FloatValue;

            RaisePropertyChanged(nameof(SaveRequired));
            RaisePropertyChanged(nameof(ValueColour));
        }

        public override void OnVariableStored()
        {
            _rawValueStored = FloatValue;

            RaisePropertyChanged(nameof(StoreRequired));
            RaisePropertyChanged(nameof(ValueColour));
        }

        public override void WriteTypeSpecificAttributes(ref System.Xml.XmlWriter xmlWriter)
        {
            base.WriteTypeSpecificAttributes(ref xmlWriter);
        }

        public override void WriteTypeSpecificCalSettings(ref System.Xml.XmlWriter xmlWriter)
        {
            // InvariantCulture keeps '.' as the decimal separator in the file, whatever the
            // machine's regional settings are.
            xmlWriter.WriteAttributeString("Value", FloatValue.ToString(CultureInfo.InvariantCulture));
        }
    }
}
