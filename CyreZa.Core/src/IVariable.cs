#region Usings
using Valvario.Common;
using System;
using System.Xml;
#endregion

namespace CyreZa.Core
{
    /// <summary>
    /// The IVariable Interface represents the basic script variable. Variable are used heavily by scripts as they are contained within the firmware VariablesHolder.
    /// UpDateToolApp uses the reference variable with most UI functionalities.
    /// </summary>
    public interface IVariable : IXmlReadWritable, IListable, IValueHolder, IDisposable
    {
        #region Events
        public event EventHandler<VariableEventArgs>? NewDataReceived;
        public event EventHandler<VariableEventArgs>? UnitsChanged;
        public event EventHandler<VariableEventArgs> DataSavedToFile;
        public event EventHandler<VariableEventArgs> DataStoredToDevice;
        #endregion

        #region Properties

        /// <summary>
        /// FlashPage and FlashPagePosition give where the value sits in device flash.
        /// </summary>
        public int FlashPage { get; }
        public int FlashPagePosition { get; }

        public long UniqueID {  get; }

        public bool FindID(int id);

        public string Abbreviation { get; }
        public VariableTypes DataType { get; }


        public IRuntime? UnitParentRuntime { get; set; }

        public IUnit DisplayUnits { get; set; }
        public UnitsTypes UnitsType { get; set; }
        public string UnitsSymbol { get; }

        public int EnumListID { get; set; }
        public IEnumList? Enumerations { get; }
        public string HelpKey { get; set; }
        public string HelpImage { get; set; }

        public string HelpUrl { get; set; }

        public string VisibilityString { get; set; }
        public bool IsVisible { get; }
        public bool HasData { get; set; }

        /// <summary>
        /// DisplayValue is RawValue after the multiplier, offset, units and Decimals are applied.
        /// </summary>
        public double DisplayValue { get; }
        public string DisplayValueString { get; }

        public double RawMin { get; set; }
        public double RawMax { get; set; }
        public double Min { get; }
        public double Max { get; }

        /// <summary>
        /// The multiplier and offset convert between raw and display values, also for
        /// CalculateRawValueFromDisplayValue.
        /// </summary>
        public double BaseDataMultiplier { get; set; }
        public int BaseDataOffset { get; set; }
        public int Decimals { get; set; }
        public int UnitParentVariableID { get; set; }


        public string IconString { get; set; }
        public string IconColour { get; set; }
        public bool IsReadOnly { get; }
        public bool SkippedDuringImport { get; }
        public double DefaultValue { get; set; }

        #region Uploads/Stores to Device
        /// <summary>
        /// DownloadRequired, UploadPending and StoreRequired track sync with the device separately;
        /// SaveRequired tracks the file.
        /// </summary>
        public bool DownloadRequired { get; set; }

        /// <summary>
        /// Indicates that an upload to the device has been acknowledged, but not confirmed yet.
        /// Reset to false when:
        /// 1. The variable gets out of sync with the local storage (eg. it receives new data)
        /// 2. A store() instruction is given
        /// 3. The variable ID is received in the device's list of stored variables
        /// We use this to determine whether to ask the user if they're sure they want to leave while an 
        /// upload is still pending.
        /// </summary>
        public bool UploadPending { get; set; }

        /// <summary>
        /// Indicates that a store to flash is still pending or failed previously
        /// </summary>
        public bool StoreRequired { get; }

        public bool SaveRequired { get; }

        #endregion
        #region Memory Map info
        public int DataSize { get; }
        public int NextIDForTransfer { get; }
        public SpecialVariableTypes SpecialVariableType { get; }
        #endregion
        #endregion
        #region Methods      

        public void UpdateIdentity(int id , string label, string abrev);
        /// <summary>
        /// The default mask of all ones with offset 0 changes the whole value; a narrower mask
        /// changes only the chosen bits.
        /// </summary>
        public void ChangeValue(VariableChangeModes changeMode, double changeValue, UInt32 mask = 0xFFFFFFFF, int offset = 0);
        public double CalculateRawValueFromDisplayValue(double displayValue);// this function is used externally to take a display value and convert it to the raw format used in calculations

        
        /// <summary>
        /// With id -1 the variable's own ID is used when reading and writing the buffer.
        /// </summary>
        public DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1);
        public int WriteToBuffer(Span<byte> buffer, int id = -1);

        public void UpdateValue(double newValue);
        /// <summary>
        /// UpdateValue takes a display value; UpdateRawValue skips conversion and by default also
        /// pushes the value to the device.
        /// </summary>
        public void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None);
        public void UpdateDevice();
        public void WriteCalSettings(ref XmlWriter xmlWriter);
        public void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false);
        #region Display (Units/Rounding) Operators
        // sometimes it's easier/faster to not create an instance of a variable to convert something. This allows us to pass a double through and it
        // will return a string with the current units and rounding settings intact. We still need to set the units and decimals before using this method
        // otherwise it will return the value with the default unit type and rounding (often metric with 0 rounded decimal places)
        public double GetDisplayValue(double rawValue);
        /// <summary>
        /// Units and Decimals must be set before calling, or the default unit and rounding are
        /// used.
        /// </summary>
        public string GetDisplayValueString(double rawValue);

        public void OnVariableSaved();

        public void OnVariableStored();

        #endregion

        public void RefreshDependencies();

        public bool IsInputSource();

        public bool IsOutputAssignment();
        #endregion
    }
}
