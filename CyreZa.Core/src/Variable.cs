/*
 * Models one firmware variable and converts its value between the raw device form, a scaled base
 * value and a unit-converted display value. Derived classes supply the raw value, buffer encoding
 * and change logic. This base class builds identity, limits, scaling, units and enumerations
 * either from constructor arguments or from an XML node, and writes them back out as XML. It can
 * link to another variable whose raw value picks a runtime that overrides units, scaling and
 * decimals, and to a variable that supplies decimals. It tracks download, upload, store and save
 * state, shows that state as a colour, and raises instance events plus one static event shared by
 * all variables.
 */
using System.Globalization;
using System;
using System.Runtime.CompilerServices;
using System.Xml;
using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Mvvm;

namespace CyreZa.Core
{
    /// <summary>
    /// Subscribes to events on linked variables and on a units type category, so Dispose has to be
    /// called when an instance is discarded to detach those handlers.
    /// </summary>
    public abstract class Variable : BindableBase, IVariable, IXmlReadWritable, IListable, IValueHolder, IDisposable
    {
        #region Fields

        /// <summary>
        /// Read once from DeviceBase.NextUniqueId when the instance is created and never
        /// reassigned, unlike ID, which UpdateIdentity can change.
        /// </summary>
        private readonly long _uniqueID = DeviceBase.NextUniqueId;

        /// <summary>
        /// A value of -1 means unset; the ID, FlashPage and FlashPagePosition getters derive a
        /// value from the others when their field is negative.
        /// </summary>
        protected int _id = -1;
        protected int _flashPage = -1;
        protected int _flashPagePosition = -1;

        private bool _disposed;
        private string _customUnits = "";
        private string _label;
        private readonly string _labelTranslated;
        private string _iconString;
        private string _iconColour;
        private bool _isReadOnly;
        private bool _noUpload;
        private UnitsTypes _unitsTypeId;
        private IUnitsType _unitsType;
        private IUnit _displayUnits;
        private int _enumListID;
        private IEnumList _enumerations;
        /// <summary>
        /// A value of -1 means no linked variable; WriteSelfToXML only writes these IDs when they
        /// are 0 or more.
        /// </summary>
        private int _unitParentVariableId = -1;
        private int _decimalsVariableId = -1;

        private readonly string _langKey;
        private string _helpKey;
        private string _helpImage;
        private string _helpUrl;

        protected int _decimals;
        /// <summary>
        /// DownloadRequired sets this to 0 when a download starts and to -1 when none is pending.
        /// </summary>
        protected int _nextIDForTransfer = -1;

        /// <summary>
        /// These are the variable's own scaling values. BaseDataMultiplier and BaseDataOffset
        /// return a linked runtime's values instead, while WriteSelfToXML writes these fields, so
        /// runtime-supplied scaling is never persisted.
        /// </summary>
        protected double _baseDataMultiplier;
        protected int _baseDataOffset;

        protected IRuntime _unitParentRuntime;
        protected IVariable _unitParentIDVariable;
        protected IVariable _decimalsVariable;

        protected ITable4D _translationTable;

        protected bool _downloadRequired;
        protected bool _uploadPending;

        /// <summary>
        /// Value in base units, after raw scaling but before any display-unit conversion.
        /// </summary>
        protected double _baseValue;

        protected SpecialVariableTypes _specialVariableType;

        #endregion

        /// <summary>
        /// Used for variables created in code. The abbreviation is generated from the id, e.g. id
        /// 12 gives "Var12", and doubles as the runtime-string lookup key for the translated label.
        /// The raw limits start at the full range of the data type.
        /// </summary>
        public Variable(IValvarioFirmware parent, int id, string label, VariableTypes dataType)
        {
            ParentFirmware = parent;
            ID = id;

            _label = label;
            Abbreviation = $"Var{ID}";

            _labelTranslated = Language.FindRuntimeString(Abbreviation, label);

            DataType = dataType;
            BaseDataMultiplier = 1;
            BaseDataOffset = 0;
            Decimals = 0;

            DefaultValue = 0;

            HelpKey = "";
            HelpUrl = "";
            VisibilityString = "";

            RawMin = GetDataTypeMinValue();
            RawMax = GetDataTypeMaxValue();

            // _downloadRequired starts false, so this false-to-true transition also sets
            // _nextIDForTransfer to 0.
            DownloadRequired = true;
        }

        /// <summary>
        /// Used for variables read from XML. DataType and ParentFirmware are set first because the
        /// limit defaults depend on DataType, and the EnumListID and linked-variable setters look
        /// things up through ParentFirmware.
        /// </summary>
        public Variable(IValvarioFirmware parent, XmlNode xmlNode, VariableTypes datatype)
        {
            DataType = datatype;

            ParentFirmware = parent;

            FlashPage = XMLParser.AttributeToInt(xmlNode, "FlashPage", -1);
            FlashPagePosition = XMLParser.AttributeToInt(xmlNode, "FlashPos", -1);
            ID = XMLParser.AttributeToInt(xmlNode, "ID", -1);

            // Construction needs either a complete flash page and position pair or an explicit ID;
            // the ID and FlashPage getters fall back on each other, so at least one source must
            // exist.
            if ((_flashPage < 0 || _flashPagePosition < 0) && _id < 0)
            {
                throw new Exception("Variable has no ID or Flash Page date");
            }

            Abbreviation = XMLParser.AttributeToString(xmlNode, "Abbreviation", "");

            if (!Abbreviation.HasData())
            {
                throw new Exception("Variable Abbreviation cannot be empty or null");
            }

            // Both the language key and the label default to the abbreviation when their
            // attributes are absent.
            _langKey = XMLParser.AttributeToString(xmlNode, "Key", Abbreviation);

            _label = XMLParser.AttributeToString(xmlNode, "Label", Abbreviation);
            _labelTranslated = Language.FindVariableString(_langKey, _label);

            HelpKey = XMLParser.AttributeToString(xmlNode, "HelpKey", "");
            HelpUrl = XMLParser.AttributeToString(xmlNode, "HelpUrl", "");

            // The XML Min defaults to the data type minimum and is then raised to the type minimum
            // if lower, e.g. UInt8 with Min="-5" gives RawMin 0.
            double min = XMLParser.AttributeToDouble(xmlNode, "Min", GetDataTypeMinValue((DataTypes)DataType));
            RawMin = Math.Max(min, GetDataTypeMinValue());

            double max = XMLParser.AttributeToDouble(xmlNode, "Max", GetDataTypeMaxValue((DataTypes)DataType));
            // Same clamp for the maximum, e.g. UInt8 with Max="300" gives RawMax 255.
            RawMax = Math.Min(max, GetDataTypeMaxValue());

            VisibilityString = XMLParser.AttributeToString(xmlNode, "Visibility", "");

            IconColour = "#FF606060";

            BaseDataMultiplier = XMLParser.AttributeToDouble(xmlNode, "Mult", 1);
            BaseDataOffset = XMLParser.AttributeToInt(xmlNode, "Offset", 0);
            // The Decimals setter passes the value through LimitToRange(0, 15).
            Decimals = XMLParser.AttributeToInt(xmlNode, "Decimals", 0);

            DefaultValue = XMLParser.AttributeToLong(xmlNode, "Default", 0);

            // These setters resolve the linked variables through ParentFirmware immediately, so
            // the links depend on what the firmware can find at construction time.
            UnitParentVariableID = XMLParser.AttributeToInt(xmlNode, "UnitParentVar", -1);
            DecimalsParentVariableID = XMLParser.AttributeToInt(xmlNode, "DecimalsVar", -1);

            _customUnits = XMLParser.AttributeToString(xmlNode, "CustomUnits", "");

            string unitsString = XMLParser.AttributeToString(xmlNode, "UnitsType", "");

            // Enum.TryParse accepts enum names or numeric strings; an empty or unknown value skips
            // SetUnits and leaves UnitsType at its default.
            if (Enum.TryParse(unitsString, out UnitsTypes unitsType))
            {
                SetUnits(unitsType);
            }

            IsReadOnly = XMLParser.AttributeToBool(xmlNode, "ReadOnly", false);

            // Read-only variables get a fixed icon glyph; all others get an empty icon string.
            if (IsReadOnly)
            {
                IconString = "\uF023";
            }
            else
            {
                IconString = "";
            }

            NoUpload = XMLParser.AttributeToBool(xmlNode, "NoUpload", false);

            EnumListID = XMLParser.AttributeToInt(xmlNode, "EnumListID", -1);

            // A missing SpecialType attribute defaults to Normal, and an unparseable one leaves
            // the field at its default.
            string specialTypeString = XMLParser.AttributeToString(xmlNode, "SpecialType", SpecialVariableTypes.Normal.ToString());

            if (Enum.TryParse(specialTypeString, out SpecialVariableTypes types))
            {
                _specialVariableType = types;
            }

            DownloadRequired = true;
        }


        /// <summary>
        /// Two variables are equal when either their abbreviations or their IDs match, so the same
        /// ID with a different abbreviation still compares equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not Variable varObj)
            { 
                return false;
            }

            if (varObj.Abbreviation == Abbreviation)
            {
                return true;
            }

            if (varObj.ID == ID)
            {
                return true;
            }

            return false;
        }


        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Static, so one subscription receives changes from every variable; the sender and event
        /// args identify which one changed.
        /// </summary>
        public static event EventHandler<VariableEventArgs> VariableChanged;

        public event EventHandler<VariableEventArgs> NewDataReceived;

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        public event EventHandler<VariableEventArgs> UnitsChanged;

        public event EventHandler<VariableEventArgs> DataSavedToFile;

        public event EventHandler<VariableEventArgs> DataStoredToDevice;

        #region Properties

        /// <summary>
        /// True if we have unsaved variable data that should be written on the next periodic save.
        /// </summary>
        public static bool SaveToFileRequired { get; set; }

        public long UniqueID => _uniqueID;

        #region Value Holder Implementation

        public ValueHolderTypes ValueType => ValueHolderTypes.Variable;

        public abstract int DataSize { get; }

        public abstract bool StoreRequired { get; }

        public abstract bool SaveRequired { get; }

        public abstract double RawValue { get; }

        public IValvarioFirmware ParentFirmware { get; protected set; }

        /// <summary>
        /// Returns 0 without a parent firmware, which the FlashPage and FlashPagePosition getters
        /// treat as no paging.
        /// </summary>
        public int FlashPageSize => ParentFirmware != null ? ParentFirmware.FlashPageSize : 0;

        /// <summary>
        /// Without an explicit id, the ID is built from the flash location, e.g. page 3, position
        /// 10 and page size 64 give 3 * 64 + 10 = 202.
        /// </summary>
        public int ID
        {
            get
            {
                if (_id < 0)
                {
                    return FlashPage * FlashPageSize + FlashPagePosition;
                }

                return _id;
            }

            protected set => _id = value;
        }

        /// <summary>
        /// Without a stored page, the page is derived from ID, e.g. ID 202 with page size 64 gives
        /// 202 / 64 = 3; with page size 0 it is 0.
        /// </summary>
        public int FlashPage
        {
            get
            {
                if (_flashPage < 0)
                {
                    int page = 0;

                    if (FlashPageSize > 0)
                    {
                        page = ID / FlashPageSize;
                    }

                    return page;
                }

                return _flashPage;
            }

            protected set => _flashPage = value;
        }

        /// <summary>
        /// Without a stored position, the position is ID modulo page size, e.g. 202 % 64 = 10; with
        /// page size 0 the raw _id is returned.
        /// </summary>
        public int FlashPagePosition
        {
            get
            {
                if (_flashPagePosition < 0)
                {
                    int pos = _id;

                    if (FlashPageSize > 0)
                    {
                        pos = ID % FlashPageSize;
                    }

                    return pos;
                }

                return _flashPagePosition;
            }

            protected set => _flashPagePosition = value;
        }
        #endregion

        /// <summary>
        /// _labelTranslated is readonly and set only in the constructors, so a label changed
        /// through UpdateIdentity only shows when no translation was found.
        /// </summary>
        public string Label
        {
            get => _labelTranslated != null ? _labelTranslated : _label;
            private set => _label = value;
        }

        public string Abbreviation { get; private set; }

        public VariableTypes DataType { get; private set; }

        public SpecialVariableTypes SpecialVariableType => _specialVariableType;

        /// <summary>
        /// A runtime supplies units, multiplier, offset and decimals, so every display property is
        /// re-notified and UnitsChanged fires on each set, even if the value is unchanged.
        /// </summary>
        public IRuntime UnitParentRuntime
        {
            get => _unitParentRuntime;
            set
            {
                SetProperty(ref _unitParentRuntime, value);
                RaisePropertyChanged(nameof(Label));
                RaisePropertyChanged(nameof(DisplayUnits));
                RaisePropertyChanged(nameof(DisplayValue));
                RaisePropertyChanged(nameof(DisplayValueString));
                UnitsChanged?.Invoke(this, new VariableEventArgs(this));
            }
        }

        /// <summary>
        /// This variable's raw value selects the runtime. The old handler is removed before the new
        /// one is added, and the runtime is resolved at once so the link takes effect without
        /// waiting for a value change.
        /// </summary>
        public IVariable UnitParentIDVariable
        {
            get => _unitParentIDVariable;
            set
            {
                if (_unitParentIDVariable != null)
                {
                    _unitParentIDVariable.ValueChanged -= UnitParentIDVariable_ValueChanged;
                }

                _unitParentIDVariable = value;

                if (_unitParentIDVariable != null)
                {
                    SetUnitParentRuntime((int)_unitParentIDVariable.RawValue);
                    _unitParentIDVariable.ValueChanged += UnitParentIDVariable_ValueChanged;
                }
            }
        }

        /// <summary>
        /// A linked runtime's units take precedence; the setter only changes the fallback used when
        /// there is no runtime.
        /// </summary>
        public IUnit DisplayUnits
        {
            get
            {
                if (UnitParentRuntime != null)
                {
                    return UnitParentRuntime.Units;
                }

                return _displayUnits;
            }

            set => SetProperty(ref _displayUnits, value);
        }

        /// <summary>
        /// Each set recomputes DisplayUnits and moves the UnitsStandardSelectionChanged
        /// subscription to the matching units type category. This lets a change of unit standard
        /// refresh this variable's units.
        /// </summary>
        public UnitsTypes UnitsType
        {
            get => _unitsTypeId;
            set
            {
                SetProperty(ref _unitsTypeId, value);

                if (_unitsTypeId == UnitsTypes.None)
                {
                    DisplayUnits = null;
                }
                else
                {
                    DisplayUnits = UnitsCollection.GetUnits().GetUnit(_unitsTypeId);
                }

                if (_unitsType != null)
                {
                    _unitsType.UnitsStandardSelectionChanged -= UnitsStandardSelectionChanged;
                }

                _unitsType = UnitsCollection.GetUnits().UnitsTypeCatagories.Find(u => u.UnitsTypeCatagory == _unitsTypeId);

                if (_unitsType != null)
                {
                    _unitsType.UnitsStandardSelectionChanged += UnitsStandardSelectionChanged;
                }
            }
        }


        /// <summary>
        /// Falls back to the custom units text, which stays "" unless the XML supplied CustomUnits.
        /// </summary>
        public string UnitsSymbol => DisplayUnits?.Symbol ?? _customUnits;

        public IVariable DecimalsVariable
        {
            get => _decimalsVariable;
            set => _decimalsVariable = value;
        }

        /// <summary>
        /// The transfer counter resets to 0 only on a false-to-true change, so setting true again
        /// keeps download progress. Setting false always clears it to -1. ValueColour is notified
        /// because it depends on this flag.
        /// </summary>
        public bool DownloadRequired
        {
            get => _downloadRequired;
            set
            {
                if (!_downloadRequired && value)
                {
                    _nextIDForTransfer = 0;
                }
                else if (!value)
                {
                    _nextIDForTransfer = -1;
                }

                SetProperty(ref _downloadRequired, value);

                RaisePropertyChanged(nameof(ValueColour));
            }
        }

        /// <summary>
        /// Every set raises ValueChanged and sets the static SaveToFileRequired flag, even when the
        /// value does not change.
        /// </summary>
        public virtual bool UploadPending
        {
            get => _uploadPending;
            set
            {
                SetProperty(ref _uploadPending, value);
                RaisePropertyChanged(nameof(ValueColour));
                RaiseValueChangedEvent();
            }
        }

        public virtual int NextIDForTransfer => _nextIDForTransfer;

        /// <summary>
        /// Handles a change of unit standard on the subscribed units type category by re-reading
        /// the unit for the current units type.
        /// </summary>
        private void UnitsStandardSelectionChanged(object sender, UnitsTypeEventArgs e)
        {
            DisplayUnits = UnitsCollection.GetUnits().GetUnit(_unitsTypeId);
            RaiseUnitsChangedEvent();
        }


        /// <summary>
        /// The cached list is cleared before the lookup, so a failed lookup leaves none. No lookup
        /// is made for an ID of 1, which leaves _enumerations null.
        /// </summary>
        public int EnumListID
        {
            get => _enumListID;
            set
            {
                _enumerations = null;
                SetProperty(ref _enumListID, value);
                if (_enumListID != 1)
                {
                    _enumerations = ParentFirmware?.EnumLists?.FindEnumListById(_enumListID);
                }
            }
        }

        /// <summary>
        /// Two firmware-defined list IDs return a runtime list built on each read instead of the
        /// cached list. For the all-runtimes ID, whether only writeable runtimes are listed is
        /// decided per abbreviation. An EnumListID of 0 never matches either special ID.
        /// </summary>
        public IEnumList Enumerations
        {
            get
            {
                if (EnumListID != 0 && EnumListID == (ParentFirmware?.AllRuntimesListId ?? 0))
                {
                    bool h = ParentFirmware?.CheckForWriteableOnlyRuntimeOptions(Abbreviation) ?? false;
                    return ParentFirmware?.Runtimes?.GetRuntimeList(h);
                }

                if (EnumListID != 0 && EnumListID == (ParentFirmware?.WriteableRuntimesListId ?? 0))
                {
                    return ParentFirmware?.Runtimes?.GetRuntimeList(true);
                }

                return _enumerations;
            }
        }

        public string VisibilityString { get; set; }

        /// <summary>
        /// Display notifications are raised only when SetProperty reports an actual change.
        /// </summary>
        public virtual double BaseValue
        {
            get => _baseValue;
            set
            {
                if (SetProperty(ref _baseValue, value))
                {
                    RaisePropertyChanged(nameof(DisplayValue));
                    RaisePropertyChanged(nameof(DisplayValueString));
                }
            }
        }

        /// <summary>
        /// Converts the base value through the display units without rounding, unlike
        /// GetDisplayValue.
        /// </summary>
        public virtual double DisplayValue
        {
            get
            {
                if (DisplayUnits != null)
                {
                    double val = DisplayUnits.GetValue(BaseValue);
                    return val;
                }

                return BaseValue;
            }

        }

        public virtual string DisplayValueString => GetDisplayValueString();

        public virtual double RawMin { get; set; }

        public virtual double RawMax { get; set; }

        /// <summary>
        /// Limits in display terms, e.g. multiplier 0.5 and offset -40 turn RawMin 0 into -40 and
        /// RawMax 255 into 87.5, before any unit conversion and rounding.
        /// </summary>
        public virtual double Min => GetDisplayValue(RawMin);

        public virtual double Max => GetDisplayValue(RawMax);

        /// <summary>
        /// The linked variable is resolved before the ID is stored, and the lookup repeats on every
        /// set.
        /// </summary>
        public int UnitParentVariableID
        {
            get => _unitParentVariableId;
            set
            {
                SetUnitParentIDVariable(value);
                SetProperty(ref _unitParentVariableId, value);
            }
        }

        public int DecimalsParentVariableID
        {
            get => _decimalsVariableId;
            set
            {
                SetDecimalsVariable(value);
                SetProperty(ref _decimalsVariableId, value);
            }
        }

        public string IconString
        {
            get => _iconString;
            set => SetProperty(ref _iconString, value);
        }

        public string IconColour
        {
            get => _iconColour;
            set => SetProperty(ref _iconColour, value);
        }

        /// <summary>
        /// Pending states are checked in priority order: store, save, upload, then download. The
        /// first that is set wins, e.g. a value that is both upload pending and download required
        /// shows the upload colour.
        /// </summary>
        public string ValueColour
        {
            get
            {
                if (StoreRequired)
                    return "#FF75E8FF";

                if(SaveRequired)
                    return "#FFFFFF00";

                if(UploadPending)
                    return "#FFFF7400";

                if (DownloadRequired)
                    return "#FF7B00FC";

                return "#FFFFFFFF";
            }
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set => SetProperty(ref _isReadOnly, value);
        }

        public bool NoUpload
        {
            get => _noUpload;
            set => SetProperty(ref _noUpload, value);
        }

        /// <summary>
        /// Read-only and no-upload variables are skipped. The switch has only a default arm, so
        /// every special type otherwise returns false.
        /// </summary>
        public bool SkippedDuringImport
        {
            get
            {
                if (IsReadOnly || NoUpload)
                    return true;

                switch (SpecialVariableType)
                {
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Falls back to the language key, then the abbreviation. WriteSelfToXML writes this
        /// getter, so the fallback value gets persisted as HelpKey.
        /// </summary>
        public string HelpKey
        {
            get => _helpKey.HasData() ? _helpKey : 
                _langKey.HasData() ? _langKey : Abbreviation;
            set => SetProperty(ref _helpKey, value);
        }

        /// <summary>
        /// With no image set, the image name follows the HelpKey fallback chain.
        /// </summary>
        public string HelpImage
        {
            get => _helpImage.HasData() ? _helpImage : HelpKey;
            set => SetProperty(ref _helpImage, value);
        }

        public string HelpUrl
        {
            get => _helpUrl;
            set => SetProperty(ref _helpUrl, value);
        }

        public bool IsVisible => true;

        public bool HasData { get; set; }

        public double DefaultValue { get; set; }

        public virtual bool SuspendUpdates { get; set; }

        public double BaseDataMultiplier
        {
            get => UnitParentRuntime?.DeviceMultiplier ?? _baseDataMultiplier;
            set => SetProperty(ref _baseDataMultiplier, value);
        }

        /// <summary>
        /// The runtime's offset is cast to int, which drops any fraction, e.g. 2.7 becomes 2.
        /// </summary>
        public int BaseDataOffset
        {
            get => UnitParentRuntime != null ?
                (int)UnitParentRuntime.DeviceOffset : _baseDataOffset;
            set => SetProperty(ref _baseDataOffset, value);
        }

        /// <summary>
        /// Decimals come from the runtime first, then the display units, then BaseDecimals; the
        /// setter only changes the value BaseDecimals falls back to.
        /// </summary>
        public int Decimals
        {
            get => UnitParentRuntime?.Decimals ?? 
                DisplayUnits?.Decimals ?? BaseDecimals;
            set => _decimals = value.LimitToRange(0, 15);
        }

        /// <summary>
        /// A linked decimals variable contributes only its low four bits, e.g. raw 0x23 gives 3,
        /// keeping the result in 0 to 15.
        /// </summary>
        public int BaseDecimals
        {
            get =>
                DecimalsVariable != null ? (int)DecimalsVariable.RawValue & 0x0F : _decimals;
        }

        #endregion

        #region Methods

        public abstract DataTransferResult ReadFromBuffer(Span<byte> buffer, int id = -1);

        public abstract int WriteToBuffer(Span<byte> buffer, int id = -1);

        public abstract void UpdateValue(double newValue);

        public abstract void UpdateRawValue(double newRawValue, bool updateDevice = true, UndoRedoType undoRedo = UndoRedoType.None);

        public abstract void UpdateDevice();

        /// <summary>
        /// Compares against the ID getter, so an ID derived from the flash location also matches.
        /// </summary>
        public virtual bool FindID(int id)
        {
            if (id == ID)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A negative id or a null label leaves that part unchanged.
        /// </summary>
        public void UpdateIdentity(int id, string label)
        {
            if (id >= 0)
                ID = id;
            if (label != null)
                Label = label;
        }

        public void UpdateIdentity(int id, string label, string abrev)
        {
            if (id >= 0)
                ID = id;
            if (label != null)
                Label = label;
            if (abrev != null)
                Abbreviation = abrev;
        }

        /// <summary>
        /// Assigning through the UnitParentIDVariable property rewires its ValueChanged handler and
        /// resolves the runtime.
        /// </summary>
        private void SetUnitParentIDVariable(int id)
        {
            UnitParentIDVariable = ParentFirmware?.FindVariableByID(id);
        }

        /// <summary>
        /// The old variable is unsubscribed before it is replaced, so relinking does not leave it
        /// notifying this instance.
        /// </summary>
        private void SetDecimalsVariable(int id)
        {
            if (DecimalsVariable != null)
            {
                DecimalsVariable.ValueChanged -= OnDecimalsParentValueChanged;
            }

            DecimalsVariable = ParentFirmware?.FindVariableByID(id);
            
            if (DecimalsVariable != null)
            {
                DecimalsVariable.ValueChanged += OnDecimalsParentValueChanged;
            }
        }

        /// <summary>
        /// The runtime is looked up by the raw value of the unit parent variable, truncated to int.
        /// </summary>
        private void SetUnitParentRuntime(int id)
        {
            UnitParentRuntime = ParentFirmware?.Runtimes?.GetRuntime(id);
        }

        /// <summary>
        /// Equals mode ignores the current value, so this is a plain display-to-raw conversion,
        /// e.g. display 20 with no units, offset -40 and multiplier 0.5 gives (20 + 40) / 0.5 =
        /// 120.
        /// </summary>
        public double CalculateRawValueFromDisplayValue(double displayValue) => CalculateChange(VariableChangeModes.Equals, displayValue, 0, BaseDataMultiplier, BaseDataOffset);

        /// <summary>
        /// The mode is applied in display terms, and the result is then converted back to base
        /// units and raw. For example, current 10 with Add 5 gives 15, which with multiplier 0.1
        /// and offset 0 becomes 150. A Divide by 0 falls to the default arm and yields the change
        /// value, 0.
        /// </summary>
        public double CalculateChange(VariableChangeModes changeMode, double changeValue, double currentValue, double baseMult, int baseOffset)
        {
            double newValue = changeMode switch
            {
                VariableChangeModes.Equals => changeValue,
                VariableChangeModes.Divide when changeValue != 0 => currentValue / changeValue,
                VariableChangeModes.Multiply => currentValue * changeValue,
                VariableChangeModes.Add => currentValue + changeValue,
                VariableChangeModes.Subtract => currentValue - changeValue,
                VariableChangeModes.Exponent => Math.Pow(currentValue, changeValue),
                _ => changeValue
            };

            double val;

            if (DisplayUnits != null)
            {
                val = DisplayUnits.GetBaseValue(newValue);
            }
            else
            {
                val = newValue;
            }

            val -= baseOffset;
            val /= baseMult;

            // The raw result is rounded to the display decimal count, e.g. 150.04 with Decimals 1
            // becomes 150.0.
            val = Math.Round(val, Decimals);

            return val;

        }

        // This is intended to be a safety to back up changes that don't 
        // explicitly set these variables. It is not intended to replace 
        // the explicit setting.
        // Note that we are only testing the derived variables that inherit Variable,
        // not all IValueHolders.
        public virtual void OnVariableSaved()
        {
            // SaveRequired is abstract, so bindings are told to re-read it and the colour before
            // DataSavedToFile fires.
            RaisePropertyChanged(nameof(SaveRequired));
            RaisePropertyChanged(nameof(ValueColour));

            RaiseSavedToFileEvent();
        }

        /// <summary>
        /// Called from CheckForStoredStatus once the device reports a stored value; it refreshes
        /// StoreRequired and the colour, then raises DataStoredToDevice.
        /// </summary>
        public virtual void OnVariableStored()
        {
            RaisePropertyChanged(nameof(StoreRequired));
            RaisePropertyChanged(nameof(ValueColour));

            RaiseStoredToDeviceEvent();
        }

        /// <summary>
        /// An empty property name signals that all properties changed, so bindings re-read
        /// everything.
        /// </summary>
        public virtual void ForceRefresh() => RaisePropertyChanged(string.Empty);

        #region Digest Changes

        public abstract void ChangeValue(VariableChangeModes changeMode, double changeValue, uint mask = 4294967295, int offset = 0);

        #endregion

        /// <summary>
        /// Raw to base, e.g. raw 120 with multiplier 0.5 and offset -40 gives 20; this is the
        /// reverse of CalculateRawValueFromDisplayValue without units or rounding.
        /// </summary>
        protected virtual double GetBaseValueFromRaw(double rawValue) => rawValue * BaseDataMultiplier + BaseDataOffset;

        /// <summary>
        /// An enumeration takes precedence and is indexed by the raw value truncated to int. With
        /// units, the decimal count comes from the variable when the unit type is None and
        /// otherwise from the unit. Unlike the overload taking a raw value, this one never appends
        /// custom units.
        /// </summary>
        protected virtual string GetDisplayValueString()
        {
            string displayString;

            if (Enumerations != null)
            {
                // An enum/list is being used.
                displayString = Enumerations.GetEnumString((int)RawValue);
            }
            else if (DisplayUnits != null)
            {
                int dp = DisplayUnits.UnitType == UnitsTypes.None ? Decimals : DisplayUnits.Decimals;
                displayString = DisplayValue.ToFormattedRoundedString(dp) + " " + DisplayUnits.Symbol;
            }
            else
            {
                displayString = DisplayValue.ToFormattedRoundedString(Decimals);
            }

            return displayString;
        }

        /// <summary>
        /// Returns false when there is no parent firmware or when the parent device is not an
        /// IValvarioDevice.
        /// </summary>
        protected bool CalImportInProgress()
        {
            var device = ParentFirmware?.ParentDevice as IValvarioDevice;
            return device != null && device.CalImportInProgress;
        }

        /// <summary>
        /// Raises NewDataReceived directly rather than through RaiseNewDataReceivedEvent, so the
        /// static save flag is not set here. Module imports also skip the saved notification.
        /// </summary>
        public virtual void LoadFromCalFile(XmlNode varNode, bool isModuleImport = false)
        {
            HasData = true;
            NewDataReceived?.Invoke(this, new VariableEventArgs(this));

            if (!isModuleImport)
            {
                OnVariableSaved();
            }
        }

        public void SetUnits(UnitsTypes units)
        {
            UnitsType = units;
        }

        /// <summary>
        /// Optional attributes are written only when they differ from the defaults the XML
        /// constructor assumes, so reading the file back restores the same values. Doubles use the
        /// invariant culture so they parse the same in any locale.
        /// </summary>
        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Variable");

            xmlWriter.WriteAttributeString("ID", ID.ToString());
            xmlWriter.WriteAttributeString("DataType", DataType.ToString());

            xmlWriter.WriteAttributeString("Label", _label);
            xmlWriter.WriteAttributeString("Abbreviation", Abbreviation);

            // No point in storing _labelTranslated as we won't know when a firmware has a language loaded.
            // _langKey is saved in the DeviceTemplate but it should be the same as the Abbreviation.

            if (_langKey.HasData())
            {
                xmlWriter.WriteAttributeString("Key", _langKey);
            }

            if (HelpKey.HasData())
            {
                xmlWriter.WriteAttributeString("HelpKey", HelpKey);
            }

            if (HelpUrl.HasData())
            {
                xmlWriter.WriteAttributeString("HelpUrl", HelpUrl);
            }

            if (VisibilityString.HasData())
            {
                xmlWriter.WriteAttributeString("Visibility", VisibilityString);
            }

            if (UnitsType != UnitsTypes.None)
            {
                xmlWriter.WriteAttributeString("UnitsType", UnitsType.ToString());
            }

            if (_customUnits.HasData())
            {
                xmlWriter.WriteAttributeString("CustomUnits", _customUnits);
            }

            // For writing to file, we only want to write non-default values, because most variables
            // will use the default of 0-255.
            if (RawMin != GetDataTypeMinValue())
            {
                xmlWriter.WriteAttributeString("Min", RawMin.ToString(CultureInfo.InvariantCulture));
            }
            if (RawMax != GetDataTypeMaxValue())
            {
                xmlWriter.WriteAttributeString("Max", RawMax.ToString(CultureInfo.InvariantCulture));
            }
            // The fields are written rather than the properties, so values supplied by a linked
            // runtime are not saved as the variable's own.
            if (_baseDataMultiplier != 1)
            {
                xmlWriter.WriteAttributeString("Mult", _baseDataMultiplier.ToString(CultureInfo.InvariantCulture));
            }
            if (_baseDataOffset != 0)
            {
                xmlWriter.WriteAttributeString("Offset", _baseDataOffset.ToString());
            }
            if (_decimals != 0)
            {
                xmlWriter.WriteAttributeString("Decimals", _decimals.ToString());
            }

            if (UnitParentVariableID >= 0)
            {
                xmlWriter.WriteAttributeString("UnitParentVar", UnitParentVariableID.ToString());
            }

            if (DecimalsParentVariableID >= 0)
            {
                xmlWriter.WriteAttributeString("DecimalsVar", DecimalsParentVariableID.ToString());
            }

            // An EnumListID of 0 is written, while -1 is omitted.
            if (EnumListID >= 0)
            {
                xmlWriter.WriteAttributeString("EnumListID", EnumListID.ToString());
            }

            if (IsReadOnly)
            {
                xmlWriter.WriteAttributeString("ReadOnly", IsReadOnly.ToString());
            }

            if (NoUpload)
            {
                xmlWriter.WriteAttributeString("NoUpload", NoUpload.ToString());
            }

            if (DefaultValue != 0)
            {
                xmlWriter.WriteAttributeString("Default", DefaultValue.ToString());
            }

            // Derived attributes are written before the element closes; XmlWriter needs attributes
            // before any child content, so overrides should only add attributes here.
            WriteTypeSpecificAttributes(ref xmlWriter);

            xmlWriter.WriteEndElement();
        }

        public virtual void WriteTypeSpecificAttributes(ref XmlWriter xmlWriter)
        {
        }

        /// <summary>
        /// Writes the variable's identity for a calibration file, and treats the write as a save by
        /// calling OnVariableSaved after the element closes.
        /// </summary>
        public void WriteCalSettings(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Variable");

            xmlWriter.WriteAttributeString("ID", ID.ToString());
            xmlWriter.WriteAttributeString("Name", Abbreviation.ToString());
            xmlWriter.WriteAttributeString("DataType", DataType.ToString());

            WriteTypeSpecificCalSettings(ref xmlWriter);

            xmlWriter.WriteEndElement();

            OnVariableSaved();
        }

        public virtual void WriteTypeSpecificCalSettings(ref XmlWriter xmlWriter)
        {
        }

        #region Min and Max values of variable types

        /// <summary>
        /// DataType is cast to DataTypes for the lookup; derived classes can override this, and the
        /// XML constructor clamps against the override.
        /// </summary>
        protected virtual double GetDataTypeMinValue() => GetDataTypeMinValue((DataTypes)DataType);

        /// <summary>
        /// Types not listed here get a minimum of 0. The Float32 limits are the single-precision
        /// maximum widened to double.
        /// </summary>
        public static double GetDataTypeMinValue(DataTypes type)
        {
            double minVal = 0;

            if (type == DataTypes.UInt8)
            {
                minVal = 0;
            }
            else if (type == DataTypes.UInt16)
            {
                minVal = 0;
            }
            else if (type == DataTypes.Int16)
            {
                minVal = -32768;
            }
            else if (type == DataTypes.UInt32)
            {
                minVal = 0;
            }
            else if (type == DataTypes.Int32)
            {
                minVal = -2147483648;
            }
            else if (type == DataTypes.Float32)
            {
                minVal = -3.4028234663852886E+038;
            }

            return minVal;
        }

        protected virtual double GetDataTypeMaxValue() => GetDataTypeMaxValue((DataTypes)DataType);
        /// <summary>
        /// Types not listed get a maximum of 255, so 64-bit types default to a 0 to 255 range.
        /// </summary>
        public static double GetDataTypeMaxValue(DataTypes type)
        {
            double maxVal = 255;

            if (type == DataTypes.UInt8)
            {
                maxVal = 255;
            }
            else if (type == DataTypes.UInt16)
            {
                maxVal = 65535;
            }
            else if (type == DataTypes.Int16)
            {
                maxVal = 32767;
            }
            else if (type == DataTypes.UInt32)
            {
                maxVal = 0xFFFFFFFF;
            }
            else if (type == DataTypes.Int32)
            {
                maxVal = 2147483647;
            }
            else if (type == DataTypes.Float32)
            {
                maxVal = 3.4028234663852886E+038;
            }

            return maxVal;
        }

        /// <summary>
        /// Byte width of each data type, e.g. Int16 gives 2.
        /// </summary>
        public static int SizeOfDataType(DataTypes t)
        {
            switch (t)
            {
                case DataTypes.UInt8:
                    return 1;

                case DataTypes.UInt16:
                case DataTypes.Int16:
                    return 2;

                case DataTypes.Int32:
                case DataTypes.UInt32:
                case DataTypes.Float32:
                    return 4;

                case DataTypes.UInt64:
                case DataTypes.Int64:
                case DataTypes.Double64:
                    // The 64-bit types report 8 bytes. Any unlisted type falls back to 1 byte.
                    return 8;
            }

            return 1;
        }

        #endregion

        /// <summary>
        /// This generates a range of a value of a variable for display on a rangable UI element
        /// </summary>
        /// <param name="rawValue"></param>
        /// <returns></returns>
        public virtual double GetDisplayValue(double rawValue)
        {
            // Raw to display, e.g. raw 120 with multiplier 0.5 and offset -40 gives 20 before unit
            // conversion. Math.Round with no mode rounds midpoints to even, so 2.5 with Decimals 0
            // gives 2.
            double dispVal = rawValue * BaseDataMultiplier + BaseDataOffset;

            if (DisplayUnits != null)
            {
                dispVal = DisplayUnits.GetValue(dispVal);
            }

            return Math.Round(dispVal, Decimals);
        }

        public virtual string GetDisplayValueString(double rawValue)
        {
            string displayString;

            if (Enumerations != null)
            {
                // An enum/list is being used.
                displayString = Enumerations.GetEnumString((int)rawValue);
            }
            else if (DisplayUnits != null)
            {
                // Uses the unit's own decimal count for formatting, after GetDisplayValue has
                // already rounded to Decimals.
                displayString = GetDisplayValue(rawValue).ToFormattedRoundedString(DisplayUnits.Decimals) + " " + DisplayUnits.Symbol;
            }
            else if (_customUnits != null)
            {
                displayString = GetDisplayValue(rawValue).ToFormattedRoundedString(Decimals) + " " + _customUnits;
            }
            else
            {
                displayString = GetDisplayValue(rawValue).ToFormattedRoundedString(Decimals);
            }

            return displayString;
        }

        protected virtual bool CheckForStoredStatus(int val)
        {
            // Any value other than 1 counts as stored and fires the stored notification; a 1
            // returns false with no event.
            if (val != 1) // A "1" is the "constraint not saved to eeprom" value
            {
                OnVariableStored();
                return true;
            }

            return false;
        }

        public virtual void RefreshDependencies()
        {
        }

        /// <summary>
        /// HelpKey falls back to the language key or abbreviation, so a variable with no explicit
        /// HelpKey passes only if one of those ends in InputSource. EndsWith with a string argument
        /// is culture-sensitive and case-sensitive.
        /// </summary>
        public bool IsInputSource()
        {
            // Look at the naming of something like detonation1Src or Detonation1Source and HelpKey "InputSource" to know it is an Input
            if (DataType == VariableTypes.InputConfig)
            {
                if (Abbreviation.EndsWith("Src") || Abbreviation.EndsWith("Source"))
                {
                    return HelpKey.EndsWith("InputSource");
                }
            }
            
            return false;
        }

        public bool IsOutputAssignment()
        {
            // Requires an exact, case-sensitive HelpKey match on a UInt8 variable.
            return DataType == VariableTypes.UInt8 && HelpKey == "OutputMode";
        }

        /// <summary>
        /// A repeated call returns immediately. Removing every handler this instance added keeps
        /// the linked variables and units type from holding it through their event lists.
        /// Subscribers to this instance's own events are not removed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _unitParentRuntime = null;

            if (_unitParentIDVariable != null)
            {
                _unitParentIDVariable.ValueChanged -= UnitParentIDVariable_ValueChanged;
            }
            // The setter also tries to unsubscribe, and because the value is null it does not
            // resolve a runtime.
            UnitParentIDVariable = null;

            if (_unitsType != null)
            {
                _unitsType.UnitsStandardSelectionChanged -= UnitsStandardSelectionChanged;
            }

            if (_decimalsVariable != null)
            {
                _decimalsVariable.ValueChanged -= OnDecimalsParentValueChanged;
            }
            DecimalsVariable = null;
        }


        #endregion

        #region Events

        /// <summary>
        /// Sets the shared static flag so the next periodic save writes data from all variables.
        /// </summary>
        protected virtual void RaiseNewDataReceivedEvent()
        {
            SaveToFileRequired = true;
            NewDataReceived?.Invoke(this, new VariableEventArgs(this));
        }

        protected virtual void RaiseGlobalVariableChangedEvent() => VariableChanged?.Invoke(this, new VariableEventArgs(this));

        /// <summary>
        /// Also sets the shared save flag, so every value change, including UploadPending sets,
        /// marks data for saving.
        /// </summary>
        protected virtual void RaiseValueChangedEvent()
        {
            SaveToFileRequired = true;
            ValueChanged?.Invoke(this, new ValueChangedEventArgs(this));
        }
        protected virtual void RaiseUnitsChangedEvent() => UnitsChanged?.Invoke(this, new VariableEventArgs(this));

        protected void RaiseSavedToFileEvent()
        {
            DataSavedToFile?.Invoke(this, new VariableEventArgs(this));
        }

        protected void RaiseStoredToDeviceEvent()
        {
            DataStoredToDevice?.Invoke(this, new VariableEventArgs(this));
        }

        /// <summary>
        /// Re-resolves the runtime whenever the selecting variable changes; the UnitParentRuntime
        /// setter then refreshes all display properties.
        /// </summary>
        private void UnitParentIDVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (UnitParentIDVariable != null)
            {
                SetUnitParentRuntime((int)UnitParentIDVariable.RawValue);
            }
        }

        /// <summary>
        /// A new decimal count only changes presentation, so only display properties and
        /// UnitsChanged are raised.
        /// </summary>
        private void OnDecimalsParentValueChanged(object sender, ValueChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(DisplayValue));
            RaisePropertyChanged(nameof(DisplayValueString));
            RaiseUnitsChangedEvent();
        }

        protected virtual void OnUploadComplete()
        {
            // Clearing the flag also raises ValueChanged through the UploadPending setter.
            UploadPending = false;
            RaisePropertyChanged(nameof(DisplayValueString));
        }

        #endregion

    }
}
