/*
 * Holds a variable whose value is a whole struct of T, moved to and from a device as raw bytes in
 * T's marshalled layout. A read may arrive in pieces: each piece is placed at its offset from ID
 * in a byte copy of the struct, and the next expected offset is tracked until the struct is full.
 * An upload splits the struct into packets no larger than the device's maximum data length and
 * stages them on the device. Snapshots of the last stored and last saved values let StoreRequired
 * and SaveRequired report pending work, and undo and redo swap whole struct values.
 */
using Valvario.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace CyreZa.Core
{
    public class VariableStruct<T> : Variable where T : struct
    {
        /// <summary>
        /// _structStored and _structSaved are snapshots taken by OnVariableStored and
        /// OnVariableSaved, and they are compared with this current value.
        /// </summary>
        protected T _struct;
        protected T _structStored;
        protected T _structSaved;

        public override int DataSize
        {
            // The size follows the marshalled layout, which is the layout ByteConverter reads and
            // writes.
            get { return Marshal.SizeOf(typeof(T)); }
        }

        public override double RawValue
        {
            // A struct has no single number, so its numeric raw value is always 0.
            get { return 0; }
        }

        public override bool SaveRequired
        {
            get
            {
                if (!EqualityComparer<T>.Default.Equals(_structSaved, _struct))
                { return true; }
                return false;
            }
        }

        public override bool StoreRequired
        {
            get
            {
                // A store is reported as needed only while the current device is connected.
                if (Factory.AppController.CurrentDevice?.IsConnected == true)
                {
                    if (!EqualityComparer<T>.Default.Equals(_structStored, _struct))
                    { 
                        return true; 
                    }
                }

                return false;
            }
        }

        public VariableStruct(IValvarioFirmware parent, int id, string label, VariableTypes dataType) : base(parent, id, label, dataType)
        {
            _struct = new T();
        }

        public VariableStruct(IValvarioFirmware parent, XmlNode xmlNode, VariableTypes dataType) : base(parent, xmlNode, dataType)
        {
            _struct = new T();
        }

        public T GetCopy()
        {
            byte[] bytes = ByteConverter.StructToBytes(_struct);
            T result = ByteConverter.BytesToStruct<T>(bytes);
            return result;
        }

        public bool IsEqual(ref T other)
        {
            byte[] structBytes = ByteConverter.StructToBytes(_struct);
            byte[] otherBytes = ByteConverter.StructToBytes(other);

            // The marshalled bytes are compared one by one, stopping at the first difference; both
            // arrays are built from values of type T.
            for (int i = 0; i < structBytes.Length; i++)
            {
                if (structBytes[i] != otherBytes[i])
                { return false; }
            }

            return true;
        }

        public void AddUndo(ref T oldValue, bool clearRedo = true)
        {
            ((IVariablesHolder)ParentFirmware).UndoManager?.AddUndo(new UndoEntryStruct<T>(this, oldValue), clearRedo);
        }

        protected void AddRedo(ref T oldValue)
        {
            ((IVariablesHolder)ParentFirmware).UndoManager?.AddRedo(new UndoEntryStruct<T>(this, oldValue));
        }

        /// <summary>
        /// Undo pushes the current value to the redo list before taking the old one. Redo pushes it
        /// to the undo list with clearRedo false, so the rest of the redo chain survives. Both then
        /// raise a change for every property and send the new value to the device.
        /// </summary>
        public void Undo(T value)
        {
            T curValue = GetCopy();

            AddRedo(ref curValue);

            _struct = value;
            RaisePropertyChanged(string.Empty);
            RaiseValueChangedEvent();
            UpdateDevice();
        }

        public void Redo(T value)
        {
            T curValue = GetCopy();

            AddUndo(ref curValue, false);

            _struct = value;
            RaisePropertyChanged(string.Empty);
            RaiseValueChangedEvent();
            UpdateDevice();
        }

        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = 0xffffffff, int offset = 0)
        {
            // Not valid for structs.  Override if you need this to do something
        }

        public override bool FindID(int id)
        {
            // An id belongs to this variable when it falls within the struct's bytes; for example,
            // ID 100 with a size of 8 covers ids 100 to 107.
            return (id >= ID && id < ID + DataSize);
        }

        public override DataTransferResult ReadFromBuffer(Span<byte> data, int id = 0)
        {
            if (ParentFirmware?.ParentDevice is not IValvarioDevice device)
            {
                return DataTransferResult.Error;
            }

            // Pico devices (a type this version of the program does not have) deliver at most 4
            // bytes per read. Zero means no limit beyond the buffer length.
            int maxLenth = 0;

            return ReadFromBuffer(data, id, maxLenth);
        }

        /// <summary>
        /// id is an absolute address and offset is its byte position inside the struct.
        /// _nextIDForTransfer holds the offset expected next, and -1 accepts any offset.
        /// </summary>
        protected DataTransferResult ReadFromBuffer(Span<byte> data, int id = 0, int maxLength = 0)
        {
            int offset = id - ID;

            if (_nextIDForTransfer >= 0 && offset != _nextIDForTransfer)
            {
                return DataTransferResult.DataOutOfOrder;
            }

            int targetLen = maxLength > 0 ? Math.Min(maxLength, data.Length) : data.Length;

            // A read at offset 0 with room for the whole struct is taken in one step and clears
            // any partial transfer.
            if (offset == 0 && targetLen >= DataSize)
            {
                _struct = ByteConverter.BytesToStruct<T>(data);
                _nextIDForTransfer = -1;
                DownloadRequired = false;
                HasData = true;
                RaiseValueChangedEvent();

                return DataTransferResult.Ok;
            }

            if (_nextIDForTransfer <= 0)
            { _nextIDForTransfer = 0; }

            byte[] bytes = ByteConverter.StructToBytes(_struct);

            // Each piece is clipped to the bytes left in the struct. For example, with a size of
            // 10, an offset of 8 and a 4-byte buffer, 2 bytes are copied, reaching 10 and
            // completing the read.
            targetLen = Math.Min(targetLen, DataSize - offset);

            for (int i = 0; i < targetLen; i++)
            {
                bytes[offset + i] = data[i];
            }

            _struct = ByteConverter.BytesToStruct<T>(bytes);

            _nextIDForTransfer = (offset + targetLen);

            // A completed piecewise read resets the marker to 0, not -1, so the next read must
            // start at offset 0.
            if (_nextIDForTransfer >= DataSize)
            {
                _nextIDForTransfer = 0;
                DownloadRequired = false;
                HasData = true;
                RaiseValueChangedEvent();
                return DataTransferResult.Ok;
            }
            else
            {
                // DownloadRequired stays true between pieces, which makes UpdateDevice skip
                // uploading a half-received struct.
                DownloadRequired = true;
                Factory.Logger.Log($"Received Struct Data {ID}: {offset}: {targetLen}");
                return DataTransferResult.NextDataRequired;
            }
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            if (buffer == null || buffer.Length < 1)
            { return 0; }

            if (id == -1) // Write Entire Variable
            { id = ID; }

            int offset = id - ID;

            // A whole-struct write goes straight into the buffer; a false return from StructToSpan
            // falls through to the byte-copy path.
            if (offset == 0 && buffer.Length >= DataSize && ByteConverter.StructToSpan(_struct, buffer))
            {
                return DataSize;
            }

            byte[] fullTargetValue = ByteConverter.StructToBytes(_struct);
            // Only what fits from offset onward is copied; for example, a size of 10, an offset of
            // 4 and a 4-byte buffer return bytes 4 to 7 and a count of 4.
            int bytesCopied = Math.Min(DataSize - offset, buffer.Length);

            for (int i = 0; i < bytesCopied; i++)
            {
                buffer[i] = fullTargetValue[offset + i];
            }

            return bytesCopied;
        }

        public override void UpdateDevice()
        {
            if (DownloadRequired) // Avoid overwriting what the device tells us!
            {
                return;
            }

            if (SuspendUpdates)
            {
                return;
            }

            if (ParentFirmware?.ParentDevice is not IValvarioDevice device)
            {
                return;
            }

            // The packet count rounds up. A size of 10 with a device limit of 4 gives three 4-byte
            // packets, and the last holds bytes 8 and 9 followed by two zero bytes.
            int packetLen = Math.Min(DataSize, device.MaxCommsDataLength);
            int packets = DataSize / packetLen;

            if ((DataSize % packetLen) > 0)
            { packets++; }

            byte[] bytes = ByteConverter.StructToBytes(_struct);

            for (int i = 0; i < packets; i++)
            {
                int offset = i * packetLen;
                int id = ID + offset;
                int dataOffset = 0;

                // Each packet is addressed by the absolute id of its first byte, so DataOffset
                // stays 0.
                VariableDataPacket packet = new VariableDataPacket(id)
                {
                    DataType = (int)DataType,
                    DataOffset = dataOffset
                };

                packet.Data = new byte[packetLen];

                for (int j = 0; j < packetLen && offset + j < bytes.Length; j++)
                {
                    packet.Data[j] = bytes[offset + j];
                }
                device?.StageVariableForUpdate(packet);
            }

            UploadPending = true;
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None)
        {
            // Override if needed
        }

        public override void UpdateValue(double newValue)
        {
            // Override if needed
        }


        public override void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
        {
            // When the cal entry's DataType differs, an error is logged and the value and the base
            // loading are both skipped.
            VariableTypes type = XMLParser.AttributeToEnum(varNode, "DataType", VariableTypes.None, true);

            if (DataType != type)
            {
                Factory.Logger.Log(Label + ": Datatype mismatch in cal file", LogLevel.Error);
                return;
            }

            string bytes = XMLParser.AttributeToString(varNode, "ValueBytes");

            if (bytes.HasData())
            {
                byte[] values = bytes.SplitToByteArray();
                // Bytes that cannot be turned into T reset the struct to its default instead of
                // failing the load.
                try
                {
                    _struct = ByteConverter.BytesToStruct<T>(values);
                }
                catch
                {
                    _struct = new T();
                }
            }

            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
        {
        }

        public override void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
        {
            byte[] bytes = ByteConverter.StructToBytes(_struct);

            // The marshalled bytes are written as a delimited list under "ValueBytes", the
            // attribute that LoadFromCalFile splits back into bytes.
            xmlWriter.WriteAttributeString("ValueBytes", bytes.ToDelimitedString());
        }

        public override void OnVariableSaved()
        {
            _structSaved = _struct;
            base.OnVariableSaved();
        }

        public override void OnVariableStored()
        {
            _structStored = _struct;
            base.OnVariableStored();
        }
    }
}
