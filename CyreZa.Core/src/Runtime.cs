using System.Globalization;
using System;
using System.IO.Packaging;
using System.Xml;
using Valvario.Common;
using Valvario.Common.MVVM;
using CyreZa.Core.Languages;

namespace CyreZa.Core
{
    /// <summary>
    /// This class represents all parameters relates to runtime values in the Firmware file Runtime section.
    /// </summary>
    public class Runtime : BindableBase, IRuntime, IXmlReadWritable, IListable, IValueHolder, IDisposable
    {
        #region Constants/Statics

        /// <summary>
        /// Shared by every Runtime instance: one static buffer sized for the largest set of runtime
        /// values, not a per-instance copy. Only SetRawDataSize grows it, so it never shrinks.
        /// </summary>
        private static byte[] _rawData = new byte[1024];
        private static int _rawDataLength = 1024;
        protected static readonly DataLogging _logging = Factory.DataLogger;

        #endregion

        #region Fields

        protected bool disposed = false;
        // ------------- From Firmware file section ------------------
        private readonly RuntimeTypes _runtimeType;
        private Valvario.Common.RuntimeTypes _dataType;
        private int _dataSize = 4;
        private int _id;
        protected int _messageID = -1;
        protected int _multiplexPos = -1;
        protected int _multiplexor = -1;
        protected ushort _muliplexMask = 0xFFFF;
        protected string _label;
        private readonly string _labelTranslated;
        protected string _userLabel = "";
        protected string _abbreviation;
        protected double _rawValue;
        protected int _decimals;
        private string _colour;
        private string _valueColour = "#FFFFFFFF";
        private string _loggedValueColour = "#FFFFFFFF";
        private int _enumListID;
        private IEnumList _enumList;
        private UnitsTypes _unitsType;

        private string _customUnits = "";
        private IUnitsType _unitsTypeCategory;

        protected float _warningMin = float.MinValue;
        protected float _warningMax = float.MaxValue;
        protected float _displayMin = float.MinValue;
        protected float _displayMax = float.MaxValue;
        // -----------------------------------------------------------

        protected bool _streaming;

        protected int _userLabelVariableId = -1;

        protected IVariable _userLabelVariable;

        protected int _decimalsParentVariableId = -1;

        protected IVariable _decimalsParentVariable;
        protected bool _isCanRxAllowed;

        protected RuntimeUserOverrides _userOverrides;
        private string _displayValueStringCache;

        public event EventHandler<ValueChangedEventArgs>? ValueChanged;
        public event EventHandler<RuntimeEventArgs>? PropertiesChanged;


        #endregion

        #region Constructor


        /// <summary>
        /// Constructor when creating Runtimes in code from other sources.
        /// </summary>
        public Runtime(IFirmware parent, int id, string label, string abbreviation, Valvario.Common.RuntimeTypes type, int enumListID = -1, double offset = 0, double mult = 1,
            int decimals = 0, string colour = "#FFFFFFFF", int floatPrec = 0)
        {
            _runtimeType = RuntimeTypes.Base;
            ParentFirmware = parent;
            ID = id;
            MessageID = -1;
            Abbreviation = abbreviation;
            _label = label;
            _labelTranslated = Language.FindRuntimeString(abbreviation, label);
            Colour = colour;
            _dataType = type;
            Offset = offset;
            DeviceOffset = offset;
            Multiplier = mult;
            DeviceMultiplier = mult;
            Decimals = decimals;
            FloatPrecision = floatPrec;
            // Only a positive precision marks the value as float.
            if (FloatPrecision > 0)
            {
                IsFloat = true;
            }
            else
            {
                IsFloat = false;
            }
            LoggedSeries = Factory.CreateLoggingSeries(Abbreviation, ID, Label, false);
            EnumListID = enumListID;
            // These defaults match the Int16 range, and WriteSelfToXML omits Min and Max when they
            // are at these values.
            RawMin = -32768;
            RawMax = 32767;
            UnitsType = UnitsTypes.None;

            // The series is cleared at the start of each logging session. Dispose must
            // unsubscribe, because _logging is static and would otherwise keep this instance
            // alive.
            _logging.LoggingStarted += Logging_LoggingStarted;
            FindUserOverrides();
        }

        /// <summary>
        /// Constructor when parsing firmware file.
        /// </summary>
        public Runtime(IFirmware parent, XmlNode rtNode)
        {
            ParentFirmware = parent;
            _runtimeType = RuntimeTypes.Base;

            try
            {
                // Only the attributes read inside this try turn a failure into the load exception.
                // Failures in the later reads propagate as they are.
                ID = XMLParser.AttributeToInt(rtNode, "ID", -1, true);

                DataType = XMLParser.AttributeToEnum<Valvario.Common.RuntimeTypes>(rtNode, "DataType", Valvario.Common.RuntimeTypes.Base, false);
                if (DataType == Valvario.Common.RuntimeTypes.Base)
                {
                    Factory.Logger.Log("Runtime data type not recognised", LogLevel.Warning);
                }

                _label = XMLParser.AttributeToString(rtNode, "Label", $"Runtime {ID}", false);
                _abbreviation = XMLParser.AttributeToString(rtNode, "Abbreviation", "", true);
            }
            catch
            {
                Factory.Logger.Log("Parsing of Runtime from firmware definition failed!", LogLevel.Error);
                // The message uses _id, which is the value read so far and may be 0 if the ID read
                // itself failed.
                throw new Exception("Failed to load Runtime definition: " + _id.ToString());
            }
            _labelTranslated = Language.FindRuntimeString(_abbreviation, _label);
            _runtimeType = XMLParser.AttributeToEnum<RuntimeTypes>(rtNode, "Type", RuntimeTypes.Base, false);
            // Without Min and Max attributes the limits default to the Int64 range, not the Int16
            // range used by the code constructor.
            RawMin = XMLParser.AttributeToDouble(rtNode, "Min", Int64.MinValue, false);
            RawMax = XMLParser.AttributeToDouble(rtNode, "Max", Int64.MaxValue, false);
            Multiplier = XMLParser.AttributeToDouble(rtNode, "Mult", 1, false);
            Offset = XMLParser.AttributeToDouble(rtNode, "Offset", 0, false);
            Decimals = XMLParser.AttributeToInt(rtNode, "Decimals", 0, false);
            Exponent = XMLParser.AttributeToInt(rtNode, "Exponent", 0, false);
            DeviceMultiplier = XMLParser.AttributeToDouble(rtNode, "DevMult", 1, false);
            DeviceOffset = XMLParser.AttributeToDouble(rtNode, "DevOffset", 0, false);

            Colour = XMLParser.AttributeToString(rtNode, "Colour", "#FFFFFFFF", false);
            EnumListID = XMLParser.AttributeToInt(rtNode, "EnumListID", -1, false);

            MessageID = XMLParser.AttributeToInt(rtNode, "MessageID", -1, false);
            MultiplexorPosition = XMLParser.AttributeToInt(rtNode, "MultiplexPos", -1, false);
            Multiplexor = XMLParser.AttributeToInt(rtNode, "MultiplexID", -1, false);
            // The mask is clamped to 0..0xFFFF before the ushort cast, so an out-of-range
            // attribute cannot wrap around.
            MultiplexorMask = (ushort)XMLParser.AttributeToInt(rtNode, "MultiplexMask", 0xFFFF, false).LimitToRange(0, 0xFFFF);

            // A multiplexor without a position defaults to position 0.
            if (Multiplexor >= 0 && MultiplexorPosition < 0)
            {
                MultiplexorPosition = 0;
            }

            _isCanRxAllowed = XMLParser.AttributeToBool(rtNode, "RxCAN", false, false);

            UnitsType = XMLParser.AttributeToEnum<UnitsTypes>(rtNode, "UnitsType", UnitsTypes.None, false);
			_customUnits = XMLParser.AttributeToString(rtNode, "CustomUnits", "", false);
			// Created after Abbreviation and Label are read, because the series is keyed by them.
			LoggedSeries = Factory.CreateLoggingSeries(Abbreviation, ID, Label, true);

            // Linked variables are resolved last, so ParentFirmware is already set when the IDs
            // are looked up.
            UserLabelVariableID = XMLParser.AttributeToInt(rtNode, "LabelVar", -1, false);
            DecimalsParentVariableId = XMLParser.AttributeToInt(rtNode, "DecimalsVar", -1, false);

            _logging.LoggingStarted += Logging_LoggingStarted;
            // User overrides are looked up by Abbreviation, so this must run after the
            // abbreviation is known.
            FindUserOverrides();
        }

        #endregion

        #region Properties

        public ValueHolderTypes ValueType => ValueHolderTypes.Variable;

        /// <summary>
        /// Type of Runtime, all normal Runtimes are Base.
        /// </summary>
        public RuntimeTypes RuntimeType => _runtimeType;

        /// <summary>
        /// The data type of the Runtime.
        /// </summary>
        public Valvario.Common.RuntimeTypes DataType
        {
            get => _dataType;
            set
            {
                _dataType = value;
                switch (_dataType)
                {
                    case Valvario.Common.RuntimeTypes.Int32:
                    case Valvario.Common.RuntimeTypes.UInt32:
                    case Valvario.Common.RuntimeTypes.Float32:
                        _dataSize = 4;
                        break;
                    case Valvario.Common.RuntimeTypes.Int16:
                    case Valvario.Common.RuntimeTypes.UInt16:
                        _dataSize = 2;
                        break;
                    case Valvario.Common.RuntimeTypes.Int8:
                    case Valvario.Common.RuntimeTypes.UInt8:
                        _dataSize = 1;
                        break;
                    default:
                        _dataSize = 4;
                        break;
                }
            }
        }

        /// <summary>
        /// The size of the Runtime value in bytes (1, 2, or 4).
        /// </summary>
        public int DataSize => _dataSize;


        /// <summary>
        /// Read-only. The Firmware that this Runtime belongs to.
        /// </summary>
        public IFirmware ParentFirmware { get; private set; }

        /// <summary>
        /// Runtime ID. This may not be unique in the firmware.
        /// </summary>
        public virtual int ID
        {
            get => _id;
            private set => _id = value;
        }

        /// <summary>
        /// ID of the CAN message this Runtime comes from. If -1 or not found, the Runtime is still polled one at a time.
        /// </summary>
        public virtual int MessageID
        {
            get => _messageID;
            set => _messageID = value;
        }

        /// <summary>
        /// Position of the multiplexed value within the message.
        /// Only used when <see cref="Multiplexor"/> is &gt;= 0
        /// </summary>
        public virtual int MultiplexorPosition
        {
            get => _multiplexPos;
            set => _multiplexPos = value;
        }

        /// <summary>
        /// ID of the runtime used to switch between multiplexed values
        /// If &lt; 0, the message not multiplexed
        /// </summary>
        public virtual int Multiplexor
        {
            get => _multiplexor;
            set => _multiplexor = value;
        }

        /// <summary>
        /// Mask used to select which bits of "Multiplexor" are used to select the multiplexed item
        /// </summary>
        public virtual UInt16 MultiplexorMask
        {
            get => _muliplexMask;
            set => _muliplexMask = value;

        }

        /// <summary>
        /// The Runtime label.
        /// </summary>
        public virtual string Label
        {
            get
            {
                string r;
                // A user override label replaces both the translated and the firmware label. The
                // variable-supplied user label is then appended in quotes, for example Temp "Zone
                // 1".
                if (_userOverrides is not null && _userOverrides.Label.HasData(false))
                {
                    r = _userOverrides.Label;
                }
                else if (_labelTranslated != null)
                {
                    r = _labelTranslated;
                }
                else
                {
                    r = _label;
                }

                if (_userLabel.HasData(true))
                {
                    r += " \"" + _userLabel + "\"";
                }
                return r;
            }
            set => _label = value;
        }

        /// <summary>
        /// Returns the Runtime's label with the units included.
        /// </summary>
        /// <returns></returns>
        public virtual string LabelWithUnits
        {
            get
            {
                string uStr = "";
                var u = UnitsString;
                if (u.Length > 0)
                {
                    uStr = " (" + u + ")";
                }
                return $"{Label}{uStr}";
            }
        }

        /// <summary>
        /// An abbreviation or equivalent short string for displaying runtime in header of results sections.
        /// </summary>
        public virtual string Abbreviation
        {
            get => _abbreviation;
            set => _abbreviation = value;
        }

        /// <summary>
        /// The user editable colour of the Runtime.
        /// </summary>
        public virtual string Colour
        {
            get
            {
                // A user override colour takes precedence over the stored colour. Setting Colour
                // changes only the stored colour.
                if (_userOverrides is not null && _userOverrides.Colour.HasData(false))
                {
                    return _userOverrides.Colour;
                }
                else
                {
                    return _colour;
                }
            }
            set
            {
                _colour = value;
                PropertiesChanged?.Invoke(this, new RuntimeEventArgs(this));
            }
        }

        public string ValueColour => _valueColour;
        public string LoggedValueColour => _loggedValueColour;

        public bool IsStreaming => _streaming;


        /// <summary>
        /// Gets or sets the data logging series used by this runtime.
        /// </summary>
        public ILoggingDataSeries? LoggedSeries { get; private set; }

        /// <summary>
        /// ID of another Variable to use as a displayed user-label.
        /// </summary>
        public int UserLabelVariableID
        {
            get => _userLabelVariableId;
            set
            {
                // Remove previous variable if needed
                if (_userLabelVariable != null)
                {
                    _userLabelVariable.ValueChanged -= UserLabelVariable_ValueChanged;
                }

                // Find new variable
                _userLabelVariable = null;
                _userLabelVariableId = value;
                // A negative ID clears the link but keeps _userLabel, so the previous label text
                // stays until a new variable is found.
                if (value >= 0)
                {
                    // If the parent is not an IValvarioFirmware, the ID is stored but no variable
                    // is attached.
                    if (ParentFirmware is IValvarioFirmware firmware)
                    {
                        _userLabelVariable = firmware?.FindVariableByID(value);
                        if (_userLabelVariable != null)
                        {
                            // The stored ID is replaced with the found variable's own ID.
                            _userLabelVariableId = _userLabelVariable.ID;
                            _userLabel = _userLabelVariable.DisplayValueString;
                            _userLabelVariable.ValueChanged += UserLabelVariable_ValueChanged;
                            PropertiesChanged?.Invoke(this, new RuntimeEventArgs(this));
                        }
                        else
                        {
                            Factory.Logger.Log($"Label Variable ID {value} not found.", LogLevel.Error);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// ID of another Variable to use as parent of decimals for display.
        /// </summary>
        public int DecimalsParentVariableId
        {
            get => _decimalsParentVariableId;
            set
            {
                // Remove previous variable if needed
                if (_decimalsParentVariable != null)
                {
                    _decimalsParentVariable.ValueChanged -= DecimalsParentVariable_ValueChanged;
                }

                // Find new variable
                _decimalsParentVariable = null;
                _decimalsParentVariableId = value;
                if (value >= 0)
                {
                    if (ParentFirmware is IValvarioFirmware firmware)
                    {
                        _decimalsParentVariable = firmware?.FindVariableByID(value);
                        if (_decimalsParentVariable != null)
                        {
                            _decimalsParentVariableId = _decimalsParentVariable.ID;
                            _decimalsParentVariable.ValueChanged += DecimalsParentVariable_ValueChanged;
                            // Decimals is taken from the parent's DisplayValue here, but the
                            // Decimals getter reads the parent's RawValue masked to 4 bits while
                            // the parent is set, so this stored value only matters after the
                            // parent is cleared.
                            Decimals = (int)_decimalsParentVariable.DisplayValue;
                            PropertiesChanged?.Invoke(this, new RuntimeEventArgs(this));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A Firmware Variable that provides this Runtime's decimals parameter.
        /// </summary>
        public IVariable? DecimalsParentVariable
        { get => _decimalsParentVariable; }


        public UnitsTypes UnitsType
        {
            get => _unitsType;
            set
            {
                // SetUnitsType runs first so _unitsType is already set when the category lookup
                // below filters on it.
                SetUnitsType(value);
                // The handler is moved from the old category to the new one, so only the current
                // units category triggers a refresh.
                if (_unitsTypeCategory != null)
                {
                    _unitsTypeCategory.UnitsStandardSelectionChanged -= UnitsStandardSelectionChanged;
                }
                _unitsTypeCategory = UnitsCollection.GetUnits().UnitsTypeCatagories.Find(u => u.UnitsTypeCatagory == _unitsType);
                if (_unitsTypeCategory != null)
                {
                    _unitsTypeCategory.UnitsStandardSelectionChanged += UnitsStandardSelectionChanged;
                }
            }
        }

        /// <summary>
        /// Units for this Runtime.
        /// </summary>
        public IUnit Units { get; private set; }

        private void SetUnitsType()
        {
            SetUnitsType(UnitsType);
        }

        private void SetUnitsType(Valvario.Common.UnitsTypes unitsType)
        {
            _unitsType = unitsType;
            // When the firmware has no matching unit, Units keeps its previous value and only
            // _unitsType changes.
            var u = ParentFirmware?.Units?.GetUnit(unitsType);
            if (u == null)
            {
                return;
            }
            SetUnits(u);
        }

        private void UnitsStandardSelectionChanged(object sender, UnitsTypeEventArgs e)
        {
            SetUnitsType();
        }

        public void SetUnits(IUnit newUnits)
        {
            // A unit of a different type is ignored, but Decimals is still reset from the current
            // Units. That reset throws if Units has never been set.
            if (newUnits.UnitType == UnitsType)
            {
                Units = newUnits;
            }

            Decimals = Units.Decimals;
            PropertiesChanged?.Invoke(this, new RuntimeEventArgs(this));
        }

        /// <summary>
        /// Gets the string representation of the units used by this runtime.
        /// </summary>
        public string? UnitsString
        {
            get
            {
                // A unit's symbol takes precedence. The custom units string is used only when no
                // unit object is set.
                if (Units != null)
                {
                    return Units.Symbol;
                }
                return _customUnits;
            }
        }
        /// <summary>
        /// Gets the number of decimal places to use when displaying this Runtime's value.
        /// </summary>
        public virtual int Decimals
        {
            get
            {
                if (DecimalsParentVariable != null)
                {
                    // With a decimals parent variable, only the low 4 bits of its raw value are
                    // used, so 0x13 gives 3 decimals. This keeps the result within 0..15, the
                    // largest digit count Math.Round accepts.
                    return (int)(((IValueHolder)DecimalsParentVariable).RawValue) & 0x0F;
                }
                return _decimals;
            }
            // Stored values are clamped to 0..15, the range Math.Round accepts for its digits
            // argument.
            set => _decimals = value.LimitToRange(0, 15);
        }

        /// <summary>
        /// The raw offset of the Runtime. Typically, if the data is in a float format, the value here is already offset.
        /// </summary>
        public virtual double Offset { get; set; }

        /// <summary>
        /// Device offset for writing to the actual device
        /// </summary>
        public virtual double DeviceOffset { get; set; }

        /// <summary>
        /// The raw multiplier the Runtime. Typically, if the data is in a float format, the value here is already multiplied.
        /// </summary>
        public virtual double Multiplier { get; set; }

        /// <summary>
        /// Device multipler for writing to the device.
        /// </summary>
        public virtual double DeviceMultiplier { get; set; }

        /// <summary>
        /// True if the Runtime is a float type.
        /// </summary>
        public virtual bool IsFloat { get; private set; }

        /// <summary>
        /// Minimum limit of the Runtime in raw units.
        /// </summary>
        public virtual double RawMin { get; set; }

        /// <summary>
        /// Maximum limit of the Runtime in raw units.
        /// </summary>
        public virtual double RawMax { get; set; }

        public double DisplayMin
        {
            get
            {
                // Min limits are combined as follows: the user override can only raise the
                // firmware display minimum, and the result never falls below the raw minimum
                // converted to display units. Example: base min -50, override -20 and raw min
                // converted to -40 gives max(-50,-20) = -20, then max(-20,-40) = -20.
                double dispMin = GetDisplayValueFromBase(_displayMin);
                double rawMin = GetDisplayValueFromRaw(RawMin);
                if (_userOverrides is not null)
                {
                    dispMin = Math.Max(dispMin, _userOverrides.DisplayMin);
                }
                // The float.MinValue and MaxValue defaults pass through the unit conversion, so
                // with no firmware limit the raw limit decides the result.
                dispMin = Math.Max(dispMin, rawMin);
                return Math.Round(dispMin, Decimals);
            }
        }

        public double DisplayMax
        {
            get
            {
                // The user override can only lower the display maximum, and the result never
                // exceeds the raw maximum converted to display units.
                double dispMax = GetDisplayValueFromBase(_displayMax);
                double rawMax = GetDisplayValueFromRaw(RawMax);
                if (_userOverrides is not null)
                {
                    dispMax = Math.Min(dispMax, _userOverrides.DisplayMax);
                }
                dispMax = Math.Min(dispMax, rawMax);
                return Math.Round(dispMax, Decimals);
            }
        }
        public double WarningMin
        {
            get
            {
                // Same combination as DisplayMin, applied to the warning minimum.
                double warnMin = GetDisplayValueFromBase(_warningMin);
                double rawMin = GetDisplayValueFromRaw(RawMin);
                if (_userOverrides is not null)
                {
                    warnMin = Math.Max(warnMin, _userOverrides.WarningMin);
                }
                warnMin = Math.Max(warnMin, rawMin);
                return Math.Round(warnMin, Decimals);
            }
        }

        public double WarningMax
        {
            get
            {
                // Same combination as DisplayMax, applied to the warning maximum.
                double warnMax = GetDisplayValueFromBase(_warningMax);
                double rawMax = GetDisplayValueFromRaw(RawMax);
                if (_userOverrides is not null)
                {
                    warnMax = Math.Min(warnMax, _userOverrides.WarningMax);
                }
                warnMax = Math.Min(warnMax, rawMax);
                return Math.Round(warnMax, Decimals);
            }
        }

        /// <summary>
        /// The number of decimal places to show when a value is a float type.
        /// </summary>
        public int FloatPrecision { get; protected set; }

        /// <summary>
        /// If the firmware is meant to display the value to the user in mantissa-exponent format.
        /// </summary>
        public int Exponent { get; protected set; }

        /// <summary>
        /// Clears all data from the series/
        /// </summary>
        public void ClearLoggedSeries()
        {
            LoggedSeries.ClearData();
        }

        public float GetLoggedValue(bool replaceNaN = false)
        {
            return GetLoggedValue(_logging.CursorTime, replaceNaN);
        }

        public float GetLoggedRawValue(bool replaceNaN = false)
        {
            float baseValue = GetLoggedValue(_logging.CursorTime, replaceNaN);
            // Converts a logged base value back to raw units. A zero Multiplier gives infinity or
            // NaN here as well.
            return (float)((baseValue - Offset) / Multiplier);
        }

        public float GetLoggedDisplayValue(bool replaceNaN = false)
        {
            float baseValue = GetLoggedValue(_logging.CursorTime, replaceNaN);
            return (float)GetDisplayValueFromBase(baseValue);
        }

        public float GetLoggedValue(float time, bool replaceNaN = false)
        {
            // The lookup is by Abbreviation, not ID. A missing log file or series returns NaN,
            // which GetLoggedValueString turns into the no-data text.
            var dataSeries = Factory.DataLogger.LoadedLogData?.TryGetDataSeries(Abbreviation);
            if (dataSeries == null)
            {
                return float.NaN;
            }
            return dataSeries.GetYValueAtTime(time, replaceNaN);
        }

        public string GetLatestLoggedValueString()
        {
            // This reads from LoadedLogFile.Data, while GetLoggedValue reads from LoadedLogData.
            var dataSeries = Factory.DataLogger.LoadedLogFile?.Data?.TryGetDataSeries(Abbreviation);

            if (dataSeries == null)
            {
                return StringsGeneral.NoData;
            }

            return GetDisplayValueStringFromBase(dataSeries.LatestYValue);
        }

        public string GetLoggedValueString(bool replaceNan = false)
        {
            return GetLoggedValueString(_logging.CursorTime, replaceNan);
        }

        public string GetLoggedValueString(float time, bool replaceNaN = false)
        {
            float loggedValue = GetLoggedValue(time, replaceNaN);
            if (float.IsNaN(loggedValue))
            {
                return StringsGeneral.RuntimeNoData;
            }

            return GetDisplayValueStringFromBase(loggedValue);
        }

        /// <summary>
        /// Provides a global span of the current raw values sized to the maximum of all values. The data length is kept to the actual size requested by <see cref="SetRawDataSize(int)"/> or the size of the previous <see cref="SetRawDataSize(int)"/>
        /// </summary>
        public static Span<byte> RawData => new Span<byte>(_rawData, 0, _rawDataLength);

        /// <summary>
        /// Sets the maximum size for <see cref="RawData"/>. <see cref="RawData"/> is initialized to a default size of 1024.
        /// </summary>
        /// <param name="sizeInBytes">The maximum size, in bytes, needed to contain all runtime values.</param>
        public static void SetRawDataSize(int sizeInBytes)
        {
            // The array is reallocated only when the request is larger than the current array. A
            // smaller request just shortens the visible span, so going from 2048 bytes to 512
            // keeps the 2048-byte array and exposes 512.
            if (_rawData.Length < sizeInBytes)
            {
                _rawData = new byte[sizeInBytes];
            }
            // The length is always taken from the request, even when the array is bigger, so
            // RawData never exposes bytes past the last requested size.
            _rawDataLength = sizeInBytes;
        }

        /// <summary>
        /// The ID of the Enumeration that this Runtime is using.
        /// </summary>
        public int EnumListID
        {
            get
            {
                // The getter prefers the attached list's own ID over the stored field.
                if (Enumerations != null)
                {
                    return Enumerations.ID;
                }
                return _enumListID;
            }
            set
            {
                // An ID not found in the firmware, or a missing firmware, stores -1 and clears the
                // enum list, so EnumListID never refers to a list that does not exist.
                if (ParentFirmware?.EnumLists.FindEnumListById(value) is IEnumList e)
                {
                    _enumListID = value;
                    Enumerations = e;
                }
                else
                {
                    _enumListID = -1;
                    Enumerations = null;
                }

            }
        }
        /// <summary>
        /// The Enumeration used by this Runtime, or null if it is not using an enumeration.
        /// </summary>
        public IEnumList? Enumerations
        {
            get => _enumList;
            private set => _enumList = value;
        }

        /// <summary>
        /// Rounds half up for positive values only: 2.5 gives 3, but -2.5 gives -2, because the
        /// cast truncates towards zero.
        /// </summary>
        public long RawIntValue => (long)(_rawValue + 0.5);

        /// <summary>
        /// Gets or sets the raw value of this Runtime.
        /// </summary>
        public virtual double RawValue
        {
            get => _rawValue;
            set
            {
                // This is an exact double comparison. ValueChanged is raised only when the value
                // actually differs, and the logging above runs either way.
                bool valueChanged = (value != _rawValue);
                _rawValue = value;
                // Values are logged here only in the FromReceivedRuntimes mode while recording.
                // The point is logged on every assignment, including an unchanged value, and the
                // series decides whether to keep it.
                if (_logging.LogMode == DataLoggingModes.LogOnNewData && _logging.Status == DataLoggingStatus.Recording)
                {
                    LogValue(_logging.Seconds, (float)BaseValue);
                }

                if (valueChanged)
                {
                    ValueChanged?.Invoke(this, new(this));
                }

            }
        }

        public virtual double BaseValue
        {
            // Example: raw 100, Multiplier 0.1 and Offset -40 give a base value of -30.
            get => (_rawValue * Multiplier) + Offset;
            protected set
            {
                // A zero Multiplier is treated as 1 to avoid a division by zero. Example: Offset
                // 10, Multiplier 0 and base 25 give a raw value of 15.
                RawValue = (value - Offset) / (Multiplier != 0 ? Multiplier : 1);
            }
        }

        public virtual double DisplayValue
        {
            get
            {
                var nativeUnits = BaseValue;
                // With no units or UnitsTypes.None, the base value is shown as is, rounded to
                // Decimals.
                if (Units == null || Units.UnitType == Valvario.Common.UnitsTypes.None)
                {
                    return Math.Round(nativeUnits, Decimals.LimitToRange(0, 15));
                }
                else
                {
                    var v = Units.GetValue(nativeUnits);
                    // Units.ID 0 together with a decimals variable means the firmware's decimal
                    // count is used instead of the unit's own decimal count.
                    if (Units.ID == 0 && DecimalsParentVariableId >= 0) //a standard variable unit that the firmware specifies the decimals for
                    {
                        return Math.Round(v, Decimals.LimitToRange(0, 15));
                    }
                    
                    return Math.Round(v, Units.Decimals.LimitToRange(0, 15));
                }
            }
        }
        /// <summary>
        /// Gets a string representation of the Runtime value including units and enums as specified.
        /// </summary>
        public string DisplayValueString
        {
            get
            {
                if (_enumList == null)
                {
                    // 32 chars is the formatting budget. If formatting fails, for example because
                    // the value is too long, "-" is shown instead.
                    Span<char> valueString = stackalloc char[32];
                    if (DisplayValue.TryFormatString(valueString, out var l, Decimals.LimitToRange(0, 15), 1))
                    {
                        var s = valueString[..l];

                        // The cached string is replaced only when the formatted text changes, so
                        // repeated reads of an unchanged value return the same string instance
                        // without allocating.
                        if (_displayValueStringCache == null || !s.SequenceEqual(_displayValueStringCache.AsSpan()))
                        {
                            _displayValueStringCache = new string(s);
                        }
                    }
                    else
                    {
                        _displayValueStringCache = "-";
                    }

                    return _displayValueStringCache;
                }
                // Bit-field enums are formatted through GetEnumString and do not update
                // ValueColour. Only single-item lookups set it from the item's colour.
                if (Enumerations.BitField)
                {
                    return Enumerations.GetEnumString((int)RawValue);
                }
                else
                {
                    // The raw value is truncated to int before the enum lookup, so 2.9 selects
                    // item 2.
                    var e = Enumerations.GetEnumItem((int)RawValue);
                    _valueColour = e.Colour;
                    return e.Label;
                }
            }
        }

        #endregion

        #region Public functions

        // ------------------------------ These work on general RawValues

        /// <summary>
        /// Gets a display value (e.g. °C) based on a raw device value. If the Runtime is enum based, this returns the value as-is.
        /// </summary>
        /// <param name="rawValue">Raw value (i.e. mV, Counts, etc).</param>
        /// <returns>A value in native units (e.g. °C).</returns>
        public double GetDisplayValueFromRaw(double rawValue)
        {
            // For enum runtimes, Multiplier and Offset are not applied. The raw value is only
            // rounded to a whole number, so it is treated as the enum index.
            if (_enumList != null)
            {
                return Math.Round(rawValue, 0);
            }
            double baseValue = GetBaseValueFromRaw(rawValue);
            return GetDisplayValueFromBase(baseValue);
        }

        /// <summary>
        /// Converts a Raw Value to a value in standard metric units (i.e. °C, V, Pa, etc).
        /// </summary>
        public double GetBaseValueFromRaw(double rawVal)
        {
            return rawVal * Multiplier + Offset;
        }

        /// <summary>
        /// Converts a value in Base metric units (i.e. °C, Pa, V, etc) to the value that the user should see. If the Runtime is enum based, this returns the value as-is.
        /// </summary>
        /// <param name="baseVal"></param>
        /// <returns></returns>
        public double GetDisplayValueFromBase(double baseVal)
        {
            if (_enumList != null)
            {
                return Math.Round(baseVal, 0);
            }

            if (Units != null && Units.UnitType != UnitsTypes.None)
            {
                var v = Units.GetValue(baseVal);
                // Uses the unit's decimal count, not the runtime's Decimals, when a real unit is
                // set.
                return Math.Round(v, Units.Decimals.LimitToRange(0, 15));
            }
            else
            {
                return Math.Round(baseVal, Decimals.LimitToRange(0, 15));
            }
        }

        /// <summary>
        /// Gets a string representation of a raw value in the Base units.
        /// </summary>
        /// <param name="rawVal"></param>
        /// <returns></returns>
        public string GetDisplayValueStringFromRaw(double rawValue)
        {
            if (_enumList != null)
            {
                return _enumList.GetEnumString((int)rawValue);
            }
            else
            {
                double baseValue = GetBaseValueFromRaw(rawValue);
                return GetDisplayValueStringFromBase(baseValue);
            }
        }

        /// <summary>
        /// Gets the display string (e.g. "85.5") of a value in base metric units, in the same form
        /// as <see cref="DisplayValueString"/>. Enum runtimes give the enum text.
        /// </summary>
        public string GetDisplayValueStringFromBase(double baseValue)
        {
            if (_enumList != null)
            {
                return _enumList.GetEnumString((int)Math.Round(baseValue));
            }

            return GetDisplayValueFromBase(baseValue).ToFormattedRoundedString(Decimals.LimitToRange(0, 15));
        }

        /// <summary>
        /// Gets a value in base metric units (i.e. °C, Pa, V, etc) from a value in native units.
        /// </summary>
        /// <param name="displayValue"></param>
        /// <returns></returns>
        public double GetBaseValue(double displayValue)
        {
            if (Units == null || Units.UnitType == UnitsTypes.None)
            {
                return Math.Round(displayValue, Decimals.LimitToRange(0, 15));
            }
            else
            {
                // The rounding uses the runtime's Decimals even when converting from a unit with a
                // different decimal count.
                return Math.Round(Units.GetBaseValue(displayValue), Decimals.LimitToRange(0, 15));
            }
        }

        /// <summary>
        /// Gets a raw counts value from a value in native units.
        /// </summary>
        /// <param name="displayValue"></param>
        /// <returns></returns>
        public double GetRawValue(double displayValue)
        {
            var bv = GetBaseValue(displayValue);
            bv -= Offset;
            // No zero guard here, unlike BaseValue. A Multiplier of 0 gives infinity or NaN.
            bv /= Multiplier;
            return bv;
        }

        /// <summary>
        /// Appends a new logging point to this runtime's <see cref="LoggedSeries"/> at the specified time. Y-value taken from <see cref="BaseValue"/>
        /// </summary>
        /// <param name="time"></param>
        public virtual void LogCurrentValue(float time, bool forceSaveUnchangedValue = false)
        {
            LoggedSeries?.Append(time, (float)BaseValue, forceSaveUnchangedValue);
        }


        /// <summary>
        /// Appends a new logging point to this runtime's <see cref="LoggedSeries"/>.
        /// </summary>
        public virtual void LogValue(float time, float value, bool forceSaveUnchangedValue = false)
        {
            LoggedSeries?.Append(time, value, forceSaveUnchangedValue);
        }

        #endregion

        #region Properties for independent access

        public bool IsCanRxAllowed => _isCanRxAllowed;

        #endregion

        #region Public methods

        /// <summary>
        /// Checks if this Runtime is equal to another.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Two runtimes are equal when either their IDs or their Abbreviations match. This is
            // not transitive: A can equal B by ID and B equal C by abbreviation while A differs
            // from C.
            var runtime = obj as Runtime;
            if (runtime == null)
            {
                return false;
            }

            if (runtime.ID == this.ID)
            {
                return true;
            }
            else if (runtime.Abbreviation == this.Abbreviation)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // The hash is per instance, so two runtimes that compare equal can hash differently.
            // Hash-based collections will not treat them as the same key.
            return base.GetHashCode();
        }

        /// <summary>
        /// Allows the ID and Label to be updated individually.
        /// A null or negative value is ignored.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="label"></param>
        public void UpdateIdentity(int id, string label)
        {
            // An id of 0 is accepted here, while the three-argument overload requires id > 0.
            if (id >= 0)
            {
                ID = id;
            }
            if (label != null)
            {
                Label = label;
            }
        }
		/// <summary>
        /// Allows the ID, Label, and Abbreviation to be updated individually.
        /// A null or negative value is ignored.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="label"></param>
        public void UpdateIdentity(int id, string label, string abrev)
        {
            // Zero is ignored here, unlike the two-argument overload.
            if (id > 0)
            {
                ID = id;
            }
            if (label != null)
            {
                Label = label;
            }
            if (abrev != null)
            {
                Abbreviation = abrev;
            }
        }

        public void UpdateRawValue(double newValue)
        {
            RawValue = newValue;
        }


        public virtual int UpdateFromBuffer(Span<byte> buffer, int pos, int maxLength)
        {
            // When too few bytes remain, RawValue is left unchanged but DataSize is still
            // returned, so the caller's read position advances the same as for a successful read.
            // Example: pos 6, maxLength 8, Int32 data gives 2 < 4, so nothing is read and 4 is
            // returned.
            if ((maxLength - pos) < DataSize)
            {
                return DataSize;
            }

            double val = 0;
            // RuntimeDataTypes.Unknown matches no case, so val stays 0 and RawValue is set to 0
            // even though DataSize (4) bytes are consumed.
            switch (DataType)
            {
                case Valvario.Common.RuntimeTypes.Float32:
                    val = ByteConverter.ToFloat(buffer, pos);
                    break;
                case Valvario.Common.RuntimeTypes.Int8:
                    // The cast to sbyte makes 0xFF read as -1 rather than 255.
                    val = (sbyte)buffer[pos];
                    break;
                case Valvario.Common.RuntimeTypes.UInt8:
                    val = buffer[pos];
                    break;
                case Valvario.Common.RuntimeTypes.Int16:
                    val = ByteConverter.ToInt16(buffer, pos);
                    break;
                case Valvario.Common.RuntimeTypes.UInt16:
                    val = ByteConverter.ToUInt16(buffer, pos);
                    break;
                case Valvario.Common.RuntimeTypes.Int32:
                    val = ByteConverter.ToInt32(buffer, pos);
                    break;
                case Valvario.Common.RuntimeTypes.UInt32:
                    val = ByteConverter.ToUInt32(buffer, pos);
                    break;
            }
            // Setting RawValue can append a logging point and raise ValueChanged, so each buffer
            // decode may feed the logged series.
            RawValue = val;

            return DataSize;
        }

        public void RefreshDependencies()
        {
            // Reassigning each ID re-resolves the variable against the current firmware,
            // unsubscribing from the old variable and subscribing to the new one. Use this after
            // the firmware's variables change.
            UserLabelVariableID = UserLabelVariableID;
            DecimalsParentVariableId = DecimalsParentVariableId;
        }

        public void FindUserOverrides()
        {
            if (_userOverrides is not null)
            {
                _userOverrides.UserOverridesChanged -= OnUserOverridesChanged;
            }

            // The override lookup is keyed by Abbreviation, so call this again after the
            // abbreviation changes. The old subscription is removed first so there are never
            // duplicate handlers.
            _userOverrides = Factory.AppController.FindRuntimeUserOverrides(Abbreviation);
            if (_userOverrides is not null)
            {
                _userOverrides.UserOverridesChanged += OnUserOverridesChanged;
            }
        }

        public virtual void StartStream()
        {

        }

        public virtual void StopStream()
        {

        }

        public void WriteSelfToXML(ref XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Runtime");
            if (RuntimeType != RuntimeTypes.Base)
            {
                xmlWriter.WriteAttributeString("Type", RuntimeType.ToString());
            }

            xmlWriter.WriteAttributeString("ID", ID.ToString());
            // Writes the firmware label, not the translated or overridden label that Label
            // returns.
            xmlWriter.WriteAttributeString("Label", _label);
            xmlWriter.WriteAttributeString("Abbreviation", Abbreviation);

            xmlWriter.WriteAttributeString("DataType", DataType.ToString());
            // The cast to short truncates. Any value whose short cast equals Int16.MinValue is
            // treated as the default and omitted.
            if ((short)RawMin != Int16.MinValue)
            {
                xmlWriter.WriteAttributeString("Min", RawMin.ToString(CultureInfo.InvariantCulture));
            }

            if ((short)RawMax != Int16.MaxValue)
            {
                xmlWriter.WriteAttributeString("Max", RawMax.ToString(CultureInfo.InvariantCulture));
            }

            // The effective colour is compared, so a user override colour can be written into the
            // file.
            if (Colour != "#FFFFFFFF")
            {
                xmlWriter.WriteAttributeString("Colour", Colour);
            }

            if (UnitsType != UnitsTypes.None)
            {
                xmlWriter.WriteAttributeString("UnitsType", UnitsType.ToString());
            }

            if (_customUnits.HasData(false))
            {
                xmlWriter.WriteAttributeString("CustomUnits", _customUnits);
            }

            if (Multiplier != 1)
            {
                xmlWriter.WriteAttributeString("Mult", Multiplier.ToString(CultureInfo.InvariantCulture));
            }

            if (Offset != 0)
            {
                xmlWriter.WriteAttributeString("Offset", Offset.ToString(CultureInfo.InvariantCulture));
            }

            // The effective decimal count is written, which may come from the decimals parent
            // variable.
            if (Decimals > 0)
            {
                xmlWriter.WriteAttributeString("Decimals", Decimals.ToString());
            }

            if (Exponent != 0)
            {
                xmlWriter.WriteAttributeString("Exponent", Exponent.ToString());
            }

            if (EnumListID >= 0)
            {
                xmlWriter.WriteAttributeString("EnumListID", this.EnumListID.ToString());
            }

            if (MessageID >= 0)
            {
                xmlWriter.WriteAttributeString("MessageID", MessageID.ToString());
            }

            if (MultiplexorPosition >= 0)
            {
                xmlWriter.WriteAttributeString("MultiplexPos", MultiplexorPosition.ToString());
            }

            if (MultiplexorMask != 0xFFFF)
            {
                xmlWriter.WriteAttributeString("MultiplexMask", MultiplexorMask.ToString());
            }

            if (Multiplexor >= 0)
            {
                xmlWriter.WriteAttributeString("MultiplexID", Multiplexor.ToString());
            }
            if (UserLabelVariableID >= 0)
            {
                xmlWriter.WriteAttributeString("LabelVar", UserLabelVariableID.ToString());
            }
            if (DecimalsParentVariableId >= 0)
            {
                xmlWriter.WriteAttributeString("DecimalsVar", DecimalsParentVariableId.ToString());
            }

            WriteAdditionalDataToXML(ref xmlWriter);
            xmlWriter.WriteEndElement();
        }

        protected virtual void WriteAdditionalDataToXML(ref XmlWriter xmlWriter)
        {

        }

        #endregion

        #region Event Handling

        private void Logging_LoggingStarted(object sender, LoggingEventArgs e)
        {
            ClearLoggedSeries();
        }

        private void UserLabelVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (_userLabelVariable != null)
            {
                _userLabel = _userLabelVariable.DisplayValueString;
            }
            else
            {
                _userLabel = "";
            }
            PropertiesChanged?.Invoke(this, new RuntimeEventArgs(this));
        }

        private void DecimalsParentVariable_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (_decimalsParentVariable != null)
            {
                // The parent's DisplayValue is truncated and then clamped by the setter to 0..15.
                Decimals = (int)_decimalsParentVariable.DisplayValue;
            }
        }

        private void OnUserOverridesChanged(object? sender, RuntimeUserOverridesEventArgs e)
        {
            PropertiesChanged?.Invoke(this, new RuntimeEventArgs(this));
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            // The guard makes repeated Dispose calls do nothing. Each linked object is
            // unsubscribed so events from shared objects cannot keep this instance alive.
            if (!disposed)
            {
                if (_logging != null)
                {
                    _logging.LoggingStarted -= Logging_LoggingStarted;
                }

                if (_userLabelVariable != null)
                {
                    _userLabelVariable.ValueChanged -= UserLabelVariable_ValueChanged;
                }

                if (_unitsTypeCategory != null)
                {
                    _unitsTypeCategory.UnitsStandardSelectionChanged -= UnitsStandardSelectionChanged;
                    _unitsTypeCategory = null;
                }

                if (_userOverrides is not null)
                {
                    _userOverrides.UserOverridesChanged -= OnUserOverridesChanged;
                    _userOverrides = null;
                }

                if (_decimalsParentVariable != null)
                {
                    _decimalsParentVariable.ValueChanged -= DecimalsParentVariable_ValueChanged;
                    _decimalsParentVariable = null;
                }

                // Derived types release their own resources in OnDispose, before the instance is
                // marked disposed.
                OnDispose();
                disposed = true;
            }
        }

        protected virtual void OnDispose()
        {

        }
        #endregion
    }
}
