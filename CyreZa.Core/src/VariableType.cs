/*
 * Holds a numeric variable whose raw value has type T, mapped to one of nine variable types and
 * scaled to a base value by a multiplier and an offset. A device read takes exactly DataSize bytes
 * from the start of the buffer, and a device update stages one packet holding the raw bytes. User
 * edits arrive through UpdateValue or ChangeValue, which convert display or base numbers back to
 * raw ones before passing them to UpdateRawValue. Snapshots of the saved and stored raw values are
 * taken by OnVariableSaved and OnVariableStored.
 */
using System.Globalization;
using Valvario.Common;
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Xml;

namespace CyreZa.Core
{
    partial class VariableType<T> : Variable
        where T : struct, INumber<T>
    {
        private T _rawValue;
        private T _rawValueSaved;
        private T _rawValueStored;

        /// <summary>
        /// Setting this recomputes BaseValue and raises the value-changed event, but only when the
        /// value actually changed.
        /// </summary>
        private T RawValueInternal
        {
            get { return _rawValue; }
            set 
            {
                if (SetProperty(ref _rawValue, value))
                {
                    // double.CreateChecked is exact for integers up to 32 bits, while large 64-bit
                    // integers round to the nearest double.
                    BaseValue = GetBaseValueFromRaw(double.CreateChecked(_rawValue));
                    RaiseValueChangedEvent();
                }
            }
        }

        public override int DataSize
        {
            get { return Marshal.SizeOf<T>(); }
        }

        public override double RawValue
        {
            get { return double.CreateChecked(_rawValue); }
        }

        public bool IsFloat => DataType is VariableTypes.Float32 or VariableTypes.Double64;

        public VariableType(IValvarioFirmware parent, int id, string label)
            : base(parent, id, label, DataTypeToVariableTypeEnum())
        {
        }

        public VariableType(IValvarioFirmware parent, XmlNode xmlNode)
            : base(parent, xmlNode, DataTypeToVariableTypeEnum())
        {
        }

        /// <summary>
        /// T is checked against each supported primitive in turn, and any other T, such as sbyte,
        /// yields VariableTypes.None.
        /// </summary>
        public static VariableTypes DataTypeToVariableTypeEnum()
        {
            if (typeof(T) == typeof(byte))
            { return VariableTypes.UInt8; }
            else if (typeof(T) == typeof(short))
            { return VariableTypes.Int16; }
            else if (typeof(T) == typeof(ushort))
            { return VariableTypes.UInt16; }
            else if (typeof(T) == typeof(int))
            { return VariableTypes.Int32; }
            else if (typeof(T) == typeof(uint))
            { return VariableTypes.UInt32; }
            else if (typeof(T) == typeof(long))
            { return VariableTypes.Int64; }
            else if (typeof(T) == typeof(ulong))
            { return VariableTypes.UInt64; }
            else if (typeof(T) == typeof(float))
            { return VariableTypes.Float32; }
            else if (typeof(T) == typeof(double))
            { return VariableTypes.Double64; }

            return VariableTypes.None;
        }


        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = 0xffffffff, int offset = 0)
        {
            double curValue = DisplayValue;
            double newValue;

            // A mask other than all ones edits only part of the raw value: the change is computed
            // on the masked bits, and UpdateWithMask merges the result back into the full raw
            // value.
            if (mask != uint.MaxValue)
            {
                uint full = (uint)RawValue;
                uint masked = full.GetValueWithMask(mask, offset);

                curValue = GetDisplayValue(masked);
            }

            newValue = CalculateChange(changeMode, changeValue, curValue, BaseDataMultiplier, BaseDataOffset);

            if (mask != uint.MaxValue)
            {
                uint full = (uint)RawValue;
                uint masked = full.UpdateWithMask((uint)newValue, mask, offset);

                UpdateRawValue(masked);
            }
            else
            {
                UpdateRawValue(newValue);
            }
        }

        public override DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            // Exactly DataSize bytes are read from the start of the buffer, and id and any extra
            // bytes are ignored; for example, an int takes the first 4 bytes of an 8-byte buffer.
            if (buffer == null || buffer.Length < DataSize)
            { return DataTransferResult.NotEnoughData; }

            T value = MemoryMarshal.Read<T>(buffer);

            // Passing false keeps a value that came from the device from being sent straight back
            // to it.
            UpdateRawValue(double.CreateChecked(value), false);
            DownloadRequired = false;
            HasData = true;
            int offset = 0;

            // The offset is 0 because the whole value arrives in one read.
            CheckForStoredStatus(offset);

            return (DataTransferResult.Ok);
        }

        public override void UpdateDevice()
        {
            if (SuspendUpdates)
            {
                return;
            }

            if (ParentFirmware?.ParentDevice is not IValvarioDevice device)
            {
                return;
            }

            VariableDataPacket packet = new VariableDataPacket(ID);

            packet.DataType = (int)DataType;

            byte[] data = new byte[DataSize];

            // MemoryMarshal writes the value in the machine's native byte order, so the packet
            // carries T's in-memory bytes.
            MemoryMarshal.Write(data, ref _rawValue);
            packet.Data = data;

            UploadPending = true;
            device?.StageVariableForUpdate(packet);
        }

        /// <summary>
        /// This reverses the display scaling. Display units convert the number to base, then the
        /// offset is removed and the result is divided by the multiplier; for example, a base of 25
        /// with an offset of 5 and a multiplier of 0.5 gives a raw value of 40.
        /// </summary>
        public override void UpdateValue(double newValue)
        {
            if (DisplayUnits != null)
            {
                newValue = DisplayUnits.GetBaseValue(newValue);
            }

            newValue -= BaseDataOffset;
            newValue /= BaseDataMultiplier;

            UpdateRawValue(newValue);
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < DataSize)
            { return 0; }

            // Only DataSize bytes at the start of the buffer are written, and that count is
            // returned; a shorter buffer gets nothing and 0.
            buffer.WriteToBuffer(_rawValue, 0);
                        
            return DataSize;
        }

        public override void OnVariableSaved()
        {
            _rawValueSaved = _rawValue;
            base.OnVariableSaved();
        }

        public override void OnVariableStored()
        {
            _rawValueStored = _rawValue;
            base.OnVariableStored();
        }

        public override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
        {
            base.WriteTypeSpecificAttributes(ref xmlWriter);
        }

        public override void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
        {
            // The invariant culture keeps the number format in cal files the same whatever the
            // machine's locale.
            xmlWriter.WriteAttributeString("Value", _rawValue.ToString(null, CultureInfo.InvariantCulture));
        }
    }
}
