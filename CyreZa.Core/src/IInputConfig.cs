using System.Collections.ObjectModel;

namespace CyreZa.Core;

/// <summary>
/// Provides configurable attributes of user input and error values for the computation of an operator.
/// </summary>
public interface IInputConfig
{
    #region Attributes

    /// <summary>
    /// Switches for clamping the input value at ClampValueLow and ClampValueHigh.
    /// </summary>
    bool ClampLowEnable { get; set; }

    bool ClampHighEnable { get; set; }


    /// <summary>
    /// Switches for detecting errors at the ErrorVolts thresholds.
    /// </summary>
    bool ErrorLowEnable { get; set; }

    bool ErrorHighEnable { get; set; }


    /// <summary>
    /// Switches for raising diagnostic codes at the low and high limits.
    /// </summary>
    bool DtcLowEnable { get; set; }

    bool DtcHighEnable { get; set; }

    bool DtcAutoClear { get; set; }


    /// <summary>
    /// When this is set, ErrorValue is used while the input is off.
    /// </summary>
    bool UseErrorValueWhenOff { get; set; }


    /// <summary>
    /// Index for the ratiometric mode to use for the user input.
    /// </summary>
    int RatiometricMode { get; set; }

    /// <summary>
    /// Label of the ratiometric mode to use for the user input.
    /// </summary>
    string RatiometricModeString { get; }

    /// <summary>
    /// Labels that RatiometricMode indexes into.
    /// </summary>
    ObservableCollection<string> RatiometricOptions { get; }


    /// <summary>
    /// FilterDecimals gives the display precision for this value.
    /// </summary>
    double Filter { get; set; }

    int FilterDecimals { get; }


    double ClampValueLow { get; set; }

    double ClampValueHigh { get; set; }


    /// <summary>
    /// Voltage thresholds for the error checks.
    /// </summary>
    double ErrorVoltsLow { get; set; }

    double ErrorVoltsHigh { get; set; }

    /// <summary>
    /// Delays that apply before the errors take effect.
    /// </summary>
    double ErrorDelayLow { get; set; }

    double ErrorDelayHigh { get; set; }

    double ErrorValue { get; set; }

    #endregion
}
