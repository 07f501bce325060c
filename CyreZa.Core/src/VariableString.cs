/*
 * Keeps a text variable as a fixed char array whose length is also its device size, and compares
 * it with the text last saved to a cal file and last stored on the device. SetString changes the
 * text with undo or redo and then calls UpdateDevice, which cuts the text into packets no longer
 * than the device's comms limit and stages them. ReadFromBuffer fills the array block by block
 * from any byte address and, once the last byte arrives, makes the text the stored baseline. The
 * numeric value methods do nothing.
 */
using Valvario.Common;
using System;
using System.Text;
using System.Xml;

namespace CyreZa.Core
{
    /// <summary>
    /// A fixed-length text held on the device as one byte per character, zero padded. Byte n of
    /// the text has the ID ID + n, so long texts move in several blocks.
    /// </summary>
    public class VariableString : Variable, IVariableString
    {
        private const int DEFAULT_MAX_LENGTH = 16;

        /// <summary>
        /// Zero padded; its length is both MaxLength and DataSize, so resizing it changes how many
        /// bytes move to and from the device.
        /// </summary>
        private char[] _characters;
        /// <summary>
        /// Baselines for SaveRequired and StoreRequired; they start empty, so any non-empty text
        /// counts as changed until it is saved or stored.
        /// </summary>
        private string _stringSaved = "";
        private string _stringStored = "";

        public char[] Characters => _characters;

        public int MaxLength
        {
            get => _characters.Length;
            // Array.Resize keeps the leading characters and drops the rest; a value below 1 gives
            // length 1.
            set => Array.Resize(ref _characters, Math.Max(1, value));
        }

        public override int DataSize => MaxLength;

        /// <summary>
        /// A text has no numeric value.
        /// </summary>
        public override double RawValue => 0;

        public override bool SaveRequired => GetString() != _stringSaved;

        public override bool StoreRequired => GetString() != _stringStored;

        public VariableString(IValvarioFirmware parent, int id, string label, VariableTypes dataType)
            : base(parent, id, label, dataType)
        {
            _characters = new char[DEFAULT_MAX_LENGTH];
        }

        public VariableString(IValvarioFirmware parent, XmlNode xmlNode, VariableTypes dataType)
            : base(parent, xmlNode, dataType)
        {
            _characters = new char[Math.Max(1, XMLParser.AttributeToInt(xmlNode, "MaxLength", DEFAULT_MAX_LENGTH))];
        }

        /// <summary>
        /// The text up to the first zero character.
        /// </summary>
        public string GetString()
        {
            int length = Array.IndexOf(_characters, '\0');
            // With no zero character the whole array is the text, e.g. 16 filled characters give
            // all 16.
            return new string(_characters, 0, length < 0 ? _characters.Length : length);
        }

        /// <summary>
        /// Text longer than MaxLength is cut. A real change is recorded for undo (or redo while
        /// undoing) and, unless updateDevice is false, sent to the device.
        /// </summary>
        public void SetString(string newString, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None)
        {
            newString ??= "";

            if (newString.Length > MaxLength)
            {
                newString = newString[..MaxLength];
            }

            string oldString = GetString();

            if (newString == oldString)
            {
                return;
            }

            // When undoing, the replaced text goes to redo; otherwise it goes to undo, with the
            // second argument true only for a fresh edit and not for a redo.
            var undoManager = (ParentFirmware as IVariablesHolder)?.UndoManager;

            if (undoRedo == UndoRedoType.Undo)
            {
                undoManager?.AddRedo(new UndoEntryString(this, oldString));
            }
            else
            {
                undoManager?.AddUndo(new UndoEntryString(this, oldString), undoRedo == UndoRedoType.None);
            }

            // Clearing first zero-pads the tail, so a shorter text leaves no characters of a
            // longer earlier text behind.
            Array.Clear(_characters);
            newString.CopyTo(0, _characters, 0, newString.Length);

            OnStringChanged();

            // With updateDevice false the array and its change events still update, but nothing is
            // staged for the device.
            if (updateDevice)
            {
                UpdateDevice();
                RaiseGlobalVariableChangedEvent();
            }
        }

        protected override string GetDisplayValueString() => GetString();

        public override string GetDisplayValueString(double rawValue) => GetString();

        public override bool FindID(int id) => id >= ID && id < ID + DataSize;

        public override DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1)
        {
            // id is a byte address; -1 reads from the first character.
            int offset = id < 0 ? 0 : id - ID;

            if (buffer.IsEmpty || offset < 0 || offset >= MaxLength)
            {
                return DataTransferResult.Error;
            }

            // e.g. MaxLength 40 and a 16-byte block at offset 32 copy only 8 bytes.
            int count = Math.Min(buffer.Length, MaxLength - offset);

            for (int i = 0; i < count; i++)
            {
                // Each byte becomes one character; no text encoding is applied.
                _characters[offset + i] = (char)buffer[i];
            }

            // The text is complete once its last byte has arrived; until then the next block
            // starts where this one ended.
            if (offset + count < MaxLength)
            {
                _nextIDForTransfer = offset + count;
                return DataTransferResult.NextDataRequired;
            }

            // The completed read becomes the stored baseline through OnVariableStored, so
            // StoreRequired turns false.
            _nextIDForTransfer = -1;
            DownloadRequired = false;
            HasData = true;
            OnVariableStored();
            OnStringChanged();

            return DataTransferResult.Ok;
        }

        public override int WriteToBuffer(Span<byte> buffer, int id = -1)
        {
            int offset = id < 0 ? 0 : id - ID;

            // Returns 0 bytes written when the address lies outside the text.
            if (offset < 0 || offset >= MaxLength)
            {
                return 0;
            }

            int count = Math.Min(buffer.Length, MaxLength - offset);

            for (int i = 0; i < count; i++)
            {
                // The cast keeps only the low byte of each character.
                buffer[i] = (byte)_characters[offset + i];
            }

            return count;
        }

        public override void UpdateDevice()
        {
            // Nothing is staged while DownloadRequired is set; a complete ReadFromBuffer clears
            // it.
            if (SuspendUpdates || DownloadRequired)
            {
                return;
            }

            if (ParentFirmware?.ParentDevice is not IValvarioDevice device)
            {
                return;
            }

            // Math.Max covers a comms length of zero or less. E.g. DataSize 40 and comms length 16
            // give packets at ID, ID+16 and ID+32 of 16, 16 and 8 bytes.
            int packetLength = Math.Min(DataSize, Math.Max(1, device.MaxCommsDataLength));

            for (int offset = 0; offset < DataSize; offset += packetLength)
            {
                var packet = new VariableDataPacket(ID + offset)
                {
                    DataType = (int)DataType,
                    Data = new byte[Math.Min(packetLength, DataSize - offset)]
                };

                WriteToBuffer(packet.Data, ID + offset);
                device.StageVariableForUpdate(packet);
            }

            UploadPending = true;
        }

        /// <summary>
        /// Text has no numeric value, so numeric changes are ignored.
        /// </summary>
        public override void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = 0xffffffff, int offset = 0)
        {
        }

        public override void UpdateValue(double newValue)
        {
        }

        public override void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None)
        {
        }

        public override void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
        {
            // Clearing zero-pads the array, and a longer Value is cut to MaxLength; no undo step
            // is added and nothing is sent to the device.
            Array.Clear(_characters);
            string value = XMLParser.AttributeToString(varNode, "Value", "");
            value.CopyTo(0, _characters, 0, Math.Min(value.Length, MaxLength));
            OnStringChanged();

            base.LoadFromCalFile(varNode, isModuleImport);
        }

        public override void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("MaxLength", MaxLength.ToString());
        }

        public override void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Value", GetString());
        }

        public override void OnVariableSaved()
        {
            // The baseline takes the current text before the base handler runs.
            _stringSaved = GetString();
            base.OnVariableSaved();
        }

        public override void OnVariableStored()
        {
            _stringStored = GetString();
            base.OnVariableStored();
        }

        private void OnStringChanged()
        {
            RaisePropertyChanged(nameof(DisplayValueString));
            RaisePropertyChanged(nameof(SaveRequired));
            RaisePropertyChanged(nameof(StoreRequired));
            RaisePropertyChanged(nameof(ValueColour));
            RaiseValueChangedEvent();
        }
    }
}
