using Valvario.Common;


namespace CyreZa.Core;

/// <summary>
/// Data runtime or measurement base interface.
/// </summary>
public interface IRuntime : IXmlReadWritable, IListable, IValueHolder, IDisposable
{
    #region Events

    /// <summary>
    /// Event triggered when the runtime properties are changed.
    /// </summary>
    event EventHandler<RuntimeEventArgs> PropertiesChanged;

    #endregion


    #region Attributes

    /// <summary>
    /// Short label or abbreviation of the run time.
    /// </summary>
    string Abbreviation { get; }

    /// <summary>
    /// The value from the device/source before scaling is applied in terms
    /// of units relevant to the adapter or huader where the runtime lives,
    /// e.g. CAN message payload used to normalize values to a common scale.
    /// </summary>
    double BaseValue { get; }

    /// <summary>
    /// Web color code of the unknown typed value.
    /// </summary>
    string Colour { get; set; }


    /// <summary>
    /// Colours used when showing the live value and the logged value.
    /// </summary>
    string ValueColour { get; }

    string LoggedValueColour { get; }


    /// <summary>
    /// The number of decimals to format to in the UI to display numeric values.
    /// </summary>
    int Decimals { get; set; }


    /// <summary>
    /// The value after display scaling has been applied.
    /// </summary>
    double DisplayValue { get; }

    string DisplayValueString { get; }


    /// <summary>
    /// Float precision used for formatting.
    /// </summary>
    int FloatPrecision { get; }


    /// <summary>
    /// CAN message ID that carries this runtime.
    /// </summary>
    int MessageID { get; set; }


    /// <summary>
    /// Pattern of bytes in which to process for CAN message updates
    /// that have multiplex elements.
    /// </summary>
    int MultiplexorPosition { get; set; }

    /// <summary>
    /// Multiplex/channel pattern to trigger specific message layouts.
    /// </summary>
    int Multiplexor { get; set; }


    /// <summary>
    /// Indicates whether the unknown typed data value is floating point.
    /// </summary>
    bool IsFloat { get; }


    /// <summary>
    /// Value used in the properties or used when logging.
    /// </summary>
    string LabelWithUnits { get; }

    /// <summary>
    /// Series of logged values for this runtime.
    /// </summary>
    ILoggingDataSeries LoggedSeries { get; }

    /// <summary>
    /// Scaling factor to convert values to display units.
    /// </summary>
    double Multiplier { get; set; }

    /// <summary>
    /// Scaling applied on the device side, apart from the display Multiplier and Offset.
    /// </summary>
    double DeviceMultiplier { get; set; }


    /// <summary>
    /// Offset factor to convert values to clamp/scale display units.
    /// </summary>
    double Offset { get; set; }

    double DeviceOffset { get; set; }

    /// <summary>
    /// Limits of the raw value.
    /// </summary>
    double RawMin { get; set; }

    double RawMax { get; set; }

    /// <summary>
    /// Display and warning bands in display units.
    /// </summary>
    double DisplayMin { get; }

    double DisplayMax { get; }

    double WarningMin { get; }

    double WarningMax { get; }


    /// <summary>
    /// Repeated transmit of a single item, not a frame of many items, at the
    /// send frequency.
    /// </summary>
    bool IsStreaming { get; }


    /// <summary>
    /// Variable whose value can stand in as a user label.
    /// </summary>
    int UserLabelVariableID { get; set; }


    /// <summary>
    /// Units used for display.
    /// </summary>
    IUnit Units { get; }

    UnitsTypes UnitsType { get; set; }

    string UnitsString { get; }


    /// <summary>
    /// DataSize gives the number of bytes this type takes up.
    /// </summary>
    Valvario.Common.RuntimeTypes DataType { get; set; }

    int DataSize { get; }


    /// <summary>
    /// Enumerations resolves from this ID.
    /// </summary>
    int EnumListID { get; set; }

    IEnumList Enumerations { get; }


    /// <summary>
    /// Whether the runtime may be updated from received CAN frames.
    /// </summary>
    bool IsCanRxAllowed { get; }

    #endregion


    #region Methods

    /// <summary>
    /// Changes the ID, label and abbreviation in one call.
    /// </summary>
    void UpdateIdentity(int id, string label, string abrev);


    /// <summary>
    /// Updates a raw value based on type and indicates a logged value is required,
    /// if applicable.
    /// </summary>
    /// <param name="newValue">The new raw value to be updated.</param>
    void UpdateRawValue(double newValue);

    /// <summary>
    /// Updates a raw value based on the runtime's data type, and the amount of data consumed.
    /// </summary>
    /// <param name="buffer">The buffer bytes to use for the update.</param>
    /// <param name="pos">The buffer data offset index.</param>
    /// <param name="length">The amount of data available afer the position offset index to use.</param>
    int UpdateFromBuffer(Span<byte> buffer, int pos, int maxLength);


    /// <summary>
    /// Removes the logged values of this runtime.
    /// </summary>
    void ClearLoggedSeries();


    /// <summary>
    /// Gets the display value that was captured at a particular time.
    /// <br/>Provided here as a convenience for gauge needles to be able
    /// to follow lines of a plot against the time axis.
    /// </summary>
    float GetLoggedValue(bool replaceNaN = false);

    /// <summary>
    /// Gets the display value that was captured at a particular time.
    /// <br/>Provided here as a convenience for gauge needles to be able
    /// to follow lines of a plot against the time axis.
    /// </summary>
    float GetLoggedValue(float time, bool replaceNan = false);


    /// <summary>
    /// Gets the raw value that was captured at a particular time.
    /// </summary>
    float GetLoggedRawValue(bool replaceNaN = false);


    /// <summary>
    /// Returns the display value that was captured for this at a particular time, else returns NaN.
    /// </summary>
    float GetLoggedDisplayValue(bool replaceNaN = false);


    /// <summary>
    /// Returns a numerical string representing logged captured data,
    /// formatted per the <see cref="Decimals"/> value, or the enumeration
    /// value if appropriate. An empty string "" if no logged data.
    /// </summary>
    string GetLoggedValueString(bool replaceNan = false);


    /// <summary>
    /// Uses the newest logged point.
    /// </summary>
    string GetLatestLoggedValueString();


    /// <summary>
    /// Looks up the logged value at the given time.
    /// </summary>
    string GetLoggedValueString(float time, bool replaceNan = false);


    /// <summary>
    /// Each converter goes one way between the raw, base and display scales.
    /// </summary>
    double GetDisplayValueFromRaw(double rawValue);


    double GetDisplayValueFromBase(double baseValue);


    string GetDisplayValueStringFromRaw(double rawValue);

    string GetDisplayValueStringFromBase(double baseValue);

    /// <summary>
    /// Converts from display units back to base units.
    /// </summary>
    double GetBaseValue(double displayValue);


    double GetRawValue(double displayValue);


    /// <summary>
    /// Sets a flag on the runtime/value to indicate it should be logged when new data is applied.
    /// </summary>
    void LogCurrentValue(float time, bool forceSaveUnchangedValue = false);


    /// <summary>
    /// Starts and stops streaming this runtime.
    /// </summary>
    void StartStream();

    void StopStream();

    /// <summary>
    /// Rebuilds links to other objects this runtime depends on.
    /// </summary>
    void RefreshDependencies();

    #endregion

}

/// <summary>
/// Interface to a mutable collection of runtimes.
/// </summary>
public interface IRuntimeHolder
{
    #region Attributes

    /// <summary>
    /// Read-only view; use Add and Remove to change it.
    /// </summary>
    IReadOnlyCollection<IRuntime> Runtimes { get; }

    #endregion


    #region Methods

    /// <summary>
    /// The bool result reports whether the runtime was added.
    /// </summary>
    bool AddRuntime(IRuntime runtime);

    bool RemoveRuntime(IRuntime runtime);

    void ClearRuntimes();


    /// <summary>
    /// Gets a reference to a runtime by ID. Returns null if not found.
    /// </summary>
    IRuntime GetRuntime(int id);

    /// <summary>
    /// Overrides find runtime method to control search behavior when there are multiple matches.
    /// Gets the first exact match by ID value or by abbreviation string or a positional partial match before the byte offset "@" in the abbreviation string.
    /// </summary>
    IRuntime FindRuntime(string abbreviation);

    /// <summary>
    /// Overrides find runtime method to control search behavior when there are multiple matches.
    /// Gets the first exact match by ID value or by abbreviation string or a positional partial match before the byte offset "@" in the abbreviation string.
    /// </summary>
    IRuntime FindRuntime(int id, string abbreviation, bool requiresBoth = false);

    /// <summary>
    /// Finds a runtime by its display label.
    /// </summary>
    IRuntime FindRuntimeByLabel(string label);


    /// <summary>
    /// Searches runtimes with IDs from minId upward.
    /// </summary>
    List<IRuntime> SearchRuntimes(string searchText, int minId = 0);

    /// <summary>
    /// When filterCanRx is true, only runtimes that allow CAN reception are listed.
    /// </summary>
    IEnumList GetRuntimeList(bool filterCanRx = false);

    #endregion

}
