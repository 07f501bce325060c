/*
 * Wraps one compiled script binary plus the settings it runs with (offset, stack size, threading,
 * interval, priority, debug). The bytes come either from a file through ScriptReader or from a
 * span paired with a VariableScriptConfig, and both paths check them with ValidateChecksum. The
 * header, build date and file name are not stored; each read decodes them again from the held
 * bytes.
 */
using Valvario.Common;
using Prism.Mvvm;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CyreZa.Core
{
    public class ScriptInstance : BindableBase
    {
        private int _id;
        private string _filePath;
        private int _dataOffset;
        /// <summary>
        /// These defaults stay in effect until UpdateFromVariable copies values from a
        /// VariableScriptConfig.
        /// </summary>
        private int _stackSize = 1024;
        private bool _isThreaded;
        private int _interval = 100;
        private bool _debugEnabled;
        private ScriptPriorities _priority;
        /// <summary>
        /// Stays null until one of the Load overloads runs; Size then reports 0 and Data is an
        /// empty span.
        /// </summary>
        private byte[] _data;

        /// <summary>
        /// Unlike the other settings, Id raises no change notification.
        /// </summary>
        public int Id { get => _id; set => _id = value; }
        /// <summary>
        /// FileName falls back to the path when the binary carries no embedded name, so a path
        /// change also announces a FileName change.
        /// </summary>
        public string FilePath { get => _filePath; set { SetProperty(ref _filePath, value); RaisePropertyChanged(nameof(FileName)); } }
        public string FileName => ReadFileNameFromData();
        /// <summary>
        /// Each read converts the header again from _data.
        /// </summary>
        public DateTime BuildDate => ValvarioUtils.BuildRevisionToDate(Header.BuildDay, Header.BuildTime);
        public string BuildDateString => BuildDate.ToString();
        public int DataOffset { get => _dataOffset; set => SetProperty(ref _dataOffset, value); }
        public int Size => _data?.Length ?? 0;
        public int StackSize { get => _stackSize; set => SetProperty(ref _stackSize, value); }
        public bool IsThreaded { get => _isThreaded; set => SetProperty(ref _isThreaded, value); }
        public int Interval { get => _interval; set => SetProperty(ref _interval, value); }
        public ScriptPriorities Priority { get => _priority; set { SetProperty(ref _priority, value); RaisePropertyChanged(nameof(IsHighPriority)); } }
        /// <summary>
        /// Reads true only for High; setting false always selects Normal, so any other priority is
        /// lost when this is written.
        /// </summary>
        public bool IsHighPriority { get => Priority == ScriptPriorities.High; set { Priority = value ? ScriptPriorities.High : ScriptPriorities.Normal; RaisePropertyChanged(nameof(IsHighPriority)); } }
        public bool DebugEnabled { get => _debugEnabled; set => SetProperty(ref _debugEnabled, value); }

        /// <summary>
        /// A span over the stored array, so writes through it change the script bytes in place.
        /// </summary>
        public Span<byte> Data => _data;
        public MecScriptHeader Header => ByteConverter.BytesToStruct<MecScriptHeader>(_data);
        public static int HeaderSize => Marshal.SizeOf<MecScriptHeader>();

        public ScriptInstance(string filePath, int dataOffset, int size)
        {
            FilePath = filePath;
            DataOffset = dataOffset;
        }
        public ScriptInstance()
        {
        }

        /// <summary>
        /// With no path, the user picks a file; cancelling returns null. A read failure or a failed
        /// checksum shows a notification and also returns null.
        /// </summary>
        public static ScriptInstance LoadFromFile(string filePath = null)
        {
            if (filePath == null)
            {
                if (!Factory.Files.CompiledScriptBinaryFile.OpenFileDialog())
                    return null;

                filePath = Factory.Files.CompiledScriptBinaryFile.FullPath;
            }

            using ScriptReader scriptReader = new(filePath);
            // The using declaration disposes the reader when this method returns, on every return
            // path.
            if (!scriptReader.Ok)
            {
                Factory.Dialogs.Notify("Load Script", $"Failed to read script file {Path.GetFileName(filePath)}");
                return null;
            }

            // The offset and size given here come from the file itself, so both are 0.
            ScriptInstance script = new(filePath, 0, 0);
            script.Load(scriptReader);
            if (!script.IsValid())
            {
                Factory.Dialogs.Notify("Load Script", $"Script data invalid or currupt: {Path.GetFileName(filePath)}");
                return null;
            }

            return script;
        }
        /// <summary>
        /// The checksum is checked on the caller's span before anything is copied, and settings are
        /// applied before the bytes so a failed Load simply discards the object.
        /// </summary>
        public static ScriptInstance LoadFromVariable(VariableScriptConfig scriptConfig, Span<byte> data)
        {
            if (scriptConfig == null)
                return null;

            if (!ValidateChecksum(data))
                return null;

            ScriptInstance script = new();
            script.UpdateFromVariable(scriptConfig);
            if (script.Load(data) <=0)
                return null;

            return script;
        }

        /// <summary>
        /// Reads bytes until the reader's position reaches FileSize, filling the array sized from
        /// FileSize.
        /// </summary>
        public void Load(ScriptReader scriptReader)
        {
            _data = new byte[scriptReader.FileSize];
            int dataIndex = 0;
            while (scriptReader.Position < scriptReader.FileSize)
            {
                Data[dataIndex++] = scriptReader.NextByte();
            }

            // An empty property name tells bindings that every property may have changed, since
            // Header, FileName and Size all depend on _data.
            RaisePropertyChanged(string.Empty);
        }
        /// <summary>
        /// Keeps only the header's TotalSize bytes: a 600-byte span with TotalSize 512 yields 512
        /// stored bytes and returns 512. A TotalSize larger than the span returns 0 and keeps the
        /// previous data.
        /// </summary>
        public int Load(Span<byte> data)
        {
            MecScriptHeader header = ByteConverter.BytesToStruct<MecScriptHeader>(data);
            uint scriptSize = header.TotalSize;
            if (scriptSize > data.Length)
                return 0;

            _data = new byte[scriptSize];
            for (int i = 0; i < _data.Length; i++)
            {
                _data[i] = data[i];
            }

            return _data.Length;
        }
        /// <summary>
        /// DataOffset is cast from the config's type to int; IsHighPriority goes through the
        /// Priority mapping.
        /// </summary>
        public void UpdateFromVariable(VariableScriptConfig scriptConfig)
        {
            if (scriptConfig is null)
                return;

            DataOffset = (int)scriptConfig.DataOffset;
            IsThreaded = scriptConfig.IsThreaded;
            Interval = scriptConfig.Interval;
            StackSize = scriptConfig.StackSize;
            IsHighPriority = scriptConfig.IsHighPriority;
            DebugEnabled = scriptConfig.DebugEnabled;
        }
        private bool IsValid() => ValidateChecksum(Data);
        /// <summary>
        /// Rejects data too short for a header, a header whose size field disagrees with the
        /// marshalled struct size, a TotalSize past the data, a CodePos past TotalSize, or a code
        /// section whose length is not a multiple of 4.
        /// </summary>
        public static bool ValidateChecksum(Span<byte> data)
        {
            if (data == null || data.Length < HeaderSize)
                return false;

            MecScriptHeader header = ByteConverter.BytesToStruct<MecScriptHeader>(data[..HeaderSize]);
            if (header.HeaderSize != Marshal.SizeOf(typeof(MecScriptHeader)) || header.TotalSize > data.Length)
                return false;

            if (header.CodePos > header.TotalSize)
                return false;

            // The checksum covers only the code section, from CodePos up to TotalSize; header
            // bytes before CodePos are not included.
            Span<byte> codeSlice = data.Slice((int)header.CodePos, (int)(header.TotalSize - header.CodePos));
            if (codeSlice.Length % 4 != 0)
                return false;

            // The checksum is seeded with the code length and then XORed with each 4-byte word: 8
            // bytes holding words 0x11 and 0x22 give 0x08 ^ 0x11 ^ 0x22 = 0x3B.
            uint checksum = (uint)codeSlice.Length;
            int chunks = codeSlice.Length / 4;
            for (int i = 0; i < chunks; i++)
            {
                checksum ^= ByteConverter.ToUInt32(codeSlice, i * 4);
            }

            int remainderPos = chunks * 4;
            for (int i = remainderPos; i < codeSlice.Length; i++)
            {
                checksum ^= data[i];
            }

            return checksum == header.CheckSum;
        }
        /// <summary>
        /// Returns placeholder text instead of throwing when the data is too short or the name
        /// offset is out of range.
        /// </summary>
        private string ReadFileNameFromData()
        {
            if (Data.Length < HeaderSize)
                return "Invalid File";

            if ((Header.Flags & CompilerFlags.EmbeddedFileName) == 0)
            {
                if (FilePath.HasData())
                    return Path.GetFileNameWithoutExtension(FilePath);
                else
                    return "Unknown File";
            }

            // A StringsPos above int.MaxValue becomes negative after the cast and is caught by the
            // check below; an offset equal to the length gives an empty name.
            int nameStartPos = (int)Header.StringsPos;
            if (nameStartPos < 0 || nameStartPos > Data.Length)
                return "Invalid File";

            string fileName = "";
            Span<byte> nameData = Data.Slice(nameStartPos);
            for (int i = 0; i < nameData.Length; i++)
            {
                if (nameData[i] == 0)
                    break;

                // Each byte becomes one char until a zero byte or the end of the data, so only
                // single-byte characters come out as written.
                fileName += (char)nameData[i];
            }

            return fileName;
        }
    }
}
