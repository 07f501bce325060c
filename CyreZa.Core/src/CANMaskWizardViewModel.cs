/*
 * Drives a dialog that builds a CAN ID filter mask from either one ID or an ID range, typed as
 * text. Each text box is parsed as hex or decimal, and the parsed numbers feed a scratch copy of
 * the mask whose hex string is shown as a live preview. Apply writes the same settings into the
 * caller's mask only when the inputs are valid. Parsing writes the validity fields by reference,
 * which skips their setters, so each setter that reparses raises the dependent properties itself.
 */
using Valvario.CAN;
using Valvario.Common;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class CANMaskWizardViewModel : Prism.Mvvm.BindableBase
{
    /// <summary>
    /// Scratch copy built from the caller's mask value and ID type. The preview only ever changes
    /// this copy, never _mask.
    /// </summary>
    private CANMask _tempMask;
    private CANMask _mask;

    private bool _valuesInHex = true;

    public bool ValuesInHex
    {
        get => _valuesInHex;
        set
        {
            // Both texts are reparsed because the same characters mean a different number, or fail
            // to parse, under the other base.
            SetProperty(ref _valuesInHex, value);
            
            MaskIDMin = ValidateMaskString(MaskStringMin, ref _maskMinIsValid);
            MaskIDMax = ValidateMaskString(MaskStringMax, ref _maskMaxIsValid);
            
            RaisePropertyChanged(nameof(MaskMinIsValid));
            RaisePropertyChanged(nameof(MaskMaxIsValid));
            RaisePropertyChanged(nameof(MaskIsValid));
            RaisePropertyChanged(nameof(MaskMinForecolour));
            RaisePropertyChanged(nameof(MaskMaxForecolour));
            RaisePropertyChanged(nameof(MaskResultString));

        }
    }

    // Details of what the mask filter uses
    private int _inputModeIndex;

    public int InputModeIndex
    {
        get => _inputModeIndex;
        set
        {
            SetProperty(ref _inputModeIndex, value);
            // Index 0 selects a single ID and 1 selects a range; any other index leaves UsingRange
            // as it was.
            if (_inputModeIndex == 0)
            {
                UsingRange = false;
            }
            else if (_inputModeIndex == 1)
            {
                UsingRange = true;
            }
        }
    }

    private uint _maskIDMin;
    public uint MaskIDMin
    {
        get => _maskIDMin;
        set => SetProperty(ref _maskIDMin, value);
    }

    private uint _maskIDMax;
    public uint MaskIDMax
    {
        get => _maskIDMax;
        set => SetProperty(ref _maskIDMax, value);
    }

    // Input text results
    private string _maskStringMin;

    public string MaskStringMin
    {
        get => _maskStringMin;
        set
        {
            SetProperty(ref _maskStringMin, value);
            MaskIDMin = ValidateMaskString(_maskStringMin, ref _maskMinIsValid);
            RaisePropertyChanged(nameof(MaskMinIsValid));
            RaisePropertyChanged(nameof(MaskMinForecolour));
            RaisePropertyChanged(nameof(MaskResultString));
            RaisePropertyChanged(nameof(MaskIsValid));
        }
    }

    private string _maskStringMax;
    public string MaskStringMax
    {
        get => _maskStringMax;
        set
        {
            SetProperty(ref _maskStringMax, value);
            MaskIDMax = ValidateMaskString(_maskStringMax, ref _maskMaxIsValid);
            RaisePropertyChanged(nameof(MaskMaxIsValid));
            RaisePropertyChanged(nameof(MaskMaxForecolour));
            RaisePropertyChanged(nameof(MaskResultString));
            RaisePropertyChanged(nameof(MaskIsValid));
        }
    }

    /// <summary>
    /// These are ARGB colours: light green for valid text and full red for text that fails to
    /// parse.
    /// </summary>
    public string MaskMinForecolour => MaskMinIsValid ? "#FFDDFFDD" : "#FFFF0000";
    public string MaskMaxForecolour => MaskMaxIsValid ? "#FFDDFFDD" : "#FFFF0000";

    public string MinText => UsingRange == true ? StringsGeneral.Min : StringsGeneral.CANWizID;

    private bool _usingRange;

    public bool UsingRange
    {
        get => _usingRange;
        set
        {
            SetProperty(ref _usingRange, value);
            RaisePropertyChanged(nameof(MinText));
            RaisePropertyChanged(nameof(MaskIsValid));
            RaisePropertyChanged(nameof(MaskResultString));
        }
    }

    private bool _maskMinIsValid;

    public bool MaskMinIsValid
    {
        get => _maskMinIsValid;
        set
        {
            SetProperty(ref _maskMinIsValid, value);
            RaisePropertyChanged(nameof(MaskIsValid));
        }
    }

    private bool _maskMaxIsValid;

    public bool MaskMaxIsValid
    {
        get => _maskMaxIsValid;
        set
        {
            SetProperty(ref _maskMaxIsValid, value);
            RaisePropertyChanged(nameof(MaskIsValid));
        }
    }

    /// <summary>
    /// In single-ID mode the max box is ignored, so an invalid max text does not block Apply.
    /// </summary>
    public bool MaskIsValid => UsingRange ? (MaskMinIsValid && MaskMaxIsValid) : MaskMinIsValid;

    /// <summary>
    /// Sets isValid from the parse result and returns the parsed value; a failed decimal parse
    /// returns 0. For example, "abc" in decimal mode fails UInt32.TryParse, so the min box turns
    /// red and MaskIsValid becomes false.
    /// </summary>
    private uint ValidateMaskString(string mask, ref bool isValid)
    {
        uint value = 0;
        if (ValuesInHex == true)
        {
            isValid = StringHelper.TryParseHex(mask, out value);
        }
        else
        {
            isValid = UInt32.TryParse(mask, out value);
        }

        return value;
    }

    public string MaskResultString
    {
        get
        {
            // Reading this property has a side effect: it reprograms _tempMask with the current
            // IDs before reading its hex string.
            if(UsingRange == true)
            {
                _tempMask.SetIDRange(MaskIDMin, MaskIDMax);
            }
            else
            {
                _tempMask.SetSingleID(MaskIDMin);
            }

            return _tempMask.MaskStringHex;
        }
    }

    public CANMaskWizardViewModel(CANMask mask)
    {
        _mask = mask;
        _tempMask = new CANMask(_mask.NormalMaskValue, _mask.IsExtendedID);
    }

    public bool Apply()
    {
        // While any needed input fails to parse, the caller's mask is left untouched and the
        // caller gets false.
        if (MaskIsValid == false)
        {
            return false;
        }

        if (UsingRange == true)
        {
            _mask.SetIDRange(MaskIDMin, MaskIDMax);
        }
        else
        {
            _mask.SetSingleID(MaskIDMin);
        }

        return true;
    }
}
