/*
 * Backs a tuning page that edits one general-purpose logic block. InitView clears the old state,
 * then sorts the nav item's first variable group into a config object, a label string and up to
 * three plain references (mode, pin mode, frequency), matching by type first and by key or label
 * text after. It then builds four GpLogicSetModel entries that all share that one config object
 * and shows the help page. Each bound property reads from and writes straight through to those
 * references, and a missing reference gives a default. Setters raise change notifications for
 * every property whose value or availability depends on the edited one.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Valvario.Common;
using Prism.Commands;
using Prism.Regions;
using CyreZa.Core.Languages;

namespace CyreZa.Core;

public class GpLogicViewModel : TuningNavBase
{
    #region Private Members

    private readonly IRegionManager _regionManager;

    /// <summary>
    /// Shared with every GpLogicSetModel in _logicSets; it stays null when InitView finds no
    /// config, and then no logic sets are built.
    /// </summary>
    private VariableGpLogicConfig? _gpLogicConfig;

    private IVariableString? _gpLogicLabel;

    /// <summary>
    /// Output mode reference, matched in InitView by a key containing Output or a label containing
    /// Output Mode; its raw value is compared against the constants below.
    /// </summary>
    private IVariableReference? _gpLogicMode;
    private IVariableReference? _gpLogicPinMode;
    private IVariableReference? _gpLogicFrequency;

    /// <summary>
    /// Created once in the constructor and only cleared and refilled afterwards, so the view keeps
    /// binding to the same collection across InitView calls.
    /// </summary>
    private ObservableCollection<GpLogicSetModel> _logicSets;

    /// <summary>
    /// These two values bound the modes that allow pin configuration: CanSetOutputPinConfig is true
    /// only strictly between them, so 0 and 127 give false and 5 gives true.
    /// </summary>
    private const int OUTMODE_OFF = 0;
    private const int OUTMODE_VIRTUAL = 127;

    #endregion

    #region Constructors

    public GpLogicViewModel(IRegionManager regionManager)
    {
        _regionManager = regionManager;

        _logicSets = [];

        CommandEditLabel = new DelegateCommand(EditLabel);
        CommandSetOutputChannel = new DelegateCommand(SetOutputChannel);
    }

    #endregion

    #region Implementatation

    public override string TuningHeader
    {
        get
        {
            // With label text, the header is the nav label followed by the quoted label, e.g. nav
            // label Logic 1 and label Fan give Logic 1 "Fan"; otherwise it is the nav label alone,
            // or empty.
            if (_gpLogicLabel?.DisplayValueString.HasData() == true)
            {
                return $"{(MasterNavItem as IListable)?.Label} \"{(_gpLogicLabel as IVariable)?.DisplayValueString}\"";
            }
            else
            {
                return (MasterNavItem as IListable)?.Label ?? "";
            }
        }
    }

    /// <summary>
    /// FOR DISPLAY ONLY
    /// </summary>
    public bool ShowEnable => _gpLogicMode != null;

    /// <summary>
    /// FOR DISPLAY ONLY
    /// </summary>
    public bool IsEnabled => (int)(_gpLogicMode?.RawValue ?? 0) > 0;
    #endregion

    #region Output Config

    /// <summary>
    /// Null when there is no mode reference or it has no enumerations.
    /// </summary>
    public string[]? OutputModeOptions => _gpLogicMode?.Enumerations?.GetListLabels();

    public int OutputMode
    {
        // Without a mode reference the mode reads as 0, the same as OUTMODE_OFF.
        get => (int)(_gpLogicMode?.RawValue ?? 0);

        set
        {
            _gpLogicMode?.UpdateRawValue(value);
            RaisePropertyChanged(nameof(OutputMode));
            RaisePropertyChanged(nameof(IsEnabled));
        }
    }

    public int OutputModeIndex
    {
        // Turns the raw mode into its position in the enumeration list for a selector; -1 means no
        // selection when the reference or list is missing.
        get => _gpLogicMode?.Enumerations?.GetIndexOf((int)(_gpLogicMode?.RawValue ?? 0)) ?? -1;

        set
        {
            // An index outside the enumeration list, or a missing reference, leaves the value
            // unchanged and raises no notifications.
            if (_gpLogicMode?.Enumerations?.GetEnumAtIndex(value) is IEnumItem item)
            {
                _gpLogicMode?.UpdateRawValue(item.Value);
                RaisePropertyChanged(nameof(OutputModeIndex));
                RaisePropertyChanged(nameof(IsEnabled));
                RaisePropertyChanged(nameof(OutputMode));
                // Pin configuration and both frequency controls depend on the mode, so their
                // availability is refreshed as well.
                RaisePropertyChanged(nameof(CanSetOutputPinConfig));
                RaisePropertyChanged(nameof(CanSetOutputPwmFrequency));
                RaisePropertyChanged(nameof(CanSetOutputIccFrequency));
            }
        }
    }

    public string Label
    {
        get => _gpLogicLabel?.DisplayValueString ?? "";

        set
        {
            _gpLogicLabel?.SetString(value);
            RaisePropertyChanged(nameof(Label));
            // The header embeds the label text, so it is refreshed with Label; both notifications
            // fire even when no label reference exists.
            RaisePropertyChanged(nameof(TuningHeader));
        }
    }

    /// <summary>
    /// For UI display only
    /// </summary>
    public int LabelLength => _gpLogicLabel?.MaxLength ?? 16;

    public bool CanSetLabel => _gpLogicLabel != null;

    public GpLogicMode LogicMode
    {
        // Defaults to GpLogicMode.Aonly when no config is loaded.
        get => _gpLogicConfig?.LogicMode ?? GpLogicMode.Aonly;

        set
        {
            if (_gpLogicConfig != null)
            {
                _gpLogicConfig.LogicMode = value;
                RaisePropertyChanged(nameof(LogicMode));
                // An empty name tells listeners that every property may have changed; each logic
                // set then redraws, because its inputs depend on the logic mode.
                RaisePropertyChanged(string.Empty);   // refresh dependents after updating LogicMode
                foreach (var item in LogicSets)
                {
                    item.RefreshView();
                }
            }
        }
    }

    public int OnDelay
    {
        get => _gpLogicConfig?.OnDelay ?? 0;

        set
        {
            if (_gpLogicConfig != null)
            {
                _gpLogicConfig.OnDelay = value;
            }
            // Raised even without a config, so the view re-reads the default 0.
            RaisePropertyChanged(nameof(OnDelay));
        }
    }

    public int OffDelay
    {
        get => _gpLogicConfig?.OffDelay ?? 0;

        set
        {
            if (_gpLogicConfig != null)
            {
                _gpLogicConfig.OffDelay = value;
            }
            RaisePropertyChanged(nameof(OffDelay));
        }
    }

    public bool ShowOutputChannel
    {
        get
        {
            // The output channel is shown only for a GP device, a device type that this version
            // of the program does not have.
            return false;
        }
    }

    public int OutputChannelId
    {
        get => _gpLogicConfig?.OutputChanneldId ?? 0;

        set
        {
            if (_gpLogicConfig != null)
            {
                _gpLogicConfig.OutputChanneldId = value;
            }
            RaisePropertyChanged(nameof(OutputChannelId));
            // The channel label is derived from the id, so it is refreshed together with it.
            RaisePropertyChanged(nameof(OutputChannelLabel));
        }
    }

    public string OutputChannelLabel
    {
        get
        {
            // Looks up the runtime with this id in the current firmware and shows its label, or
            // the localized None text when there is no such firmware or runtime.
            return (Factory.AppController.CurrentDevice.Firmware as IValvarioFirmware)?.Runtimes.GetRuntime(OutputChannelId)?.Label ?? StringsGeneral.None;
        }
    }
    #endregion

    #region Invert Config
    public bool CanInvert
    {
        get => true;
    }

    public bool Invert
    {
        get => _gpLogicConfig?.Invert ?? false;

        set
        {
            if (_gpLogicConfig != null)
            {
                _gpLogicConfig.Invert = value;
            }
            RaisePropertyChanged(nameof(Invert));
        }
    }
    #endregion

    #region Output Pin Config
    public bool CanSetOutputPinConfig => OutputMode > OUTMODE_OFF && OutputMode < OUTMODE_VIRTUAL;

    public int OutputActiveLevel
    {
        // The config stores a boolean; the view sees 0 for false and 1 for true, and any written
        // value above 0 sets it true.
        get => (_gpLogicConfig?.OutputActiveHigh ?? false) ? 1 : 0;

        set
        {
            if (_gpLogicConfig != null)
            {
                _gpLogicConfig.OutputActiveHigh = value > 0;
            }
            RaisePropertyChanged(nameof(OutputActiveLevel));
        }
    }

    /// <summary>
    /// Gives an empty array when there is no pin mode reference, but null when the reference exists
    /// without enumerations.
    /// </summary>
    public string[]? OutputPinModeOptions => _gpLogicPinMode == null ? [] : _gpLogicPinMode.Enumerations?.GetListLabels();

    public int OutputPinModeIndex
    {
        // Falls back to index 0, whereas OutputModeIndex falls back to -1.
        get => _gpLogicPinMode?.Enumerations?.GetIndexOf((int)(_gpLogicPinMode?.RawValue ?? 0)) ?? 0;

        set
        {
            if (_gpLogicPinMode?.Enumerations?.GetEnumAtIndex(value) is IEnumItem item)
            {
                _gpLogicPinMode?.UpdateRawValue(item.Value);
                RaisePropertyChanged(nameof(OutputPinModeIndex));
                RaisePropertyChanged(nameof(CanSetOutputPwmFrequency));
                RaisePropertyChanged(nameof(CanSetOutputIccFrequency));
            }
        }
    }

    /// <summary>
    /// Both frequency controls share _gpLogicFrequency: this raw slider applies only at pin mode
    /// index 1, and the enumerated list below applies only at index 3.
    /// </summary>
    public bool CanSetOutputPwmFrequency => _gpLogicFrequency != null && OutputPinModeIndex == 1;

    /// <summary>
    /// Shown as an integer slider ie not using an enumeration
    /// </summary>
    public int OutputPwmFrequency
    {
        get => (int)(_gpLogicFrequency?.RawValue ?? 0);

        set
        {
            _gpLogicFrequency?.UpdateRawValue(value);
            RaisePropertyChanged(nameof(OutputPwmFrequency));
        }
    }

    public bool CanSetOutputIccFrequency => _gpLogicFrequency != null && OutputPinModeIndex == 3;

    public string[]? OutputIccFrequencyOptions => _gpLogicFrequency == null ? [] : _gpLogicFrequency.Enumerations?.GetListLabels();

    public int OutputIccFrequencyIndex
    {
        // Returns -1, meaning no selection, when the frequency reference or its enumeration list
        // is missing.
        get => _gpLogicFrequency?.Enumerations?.GetIndexOf((int)(_gpLogicFrequency?.RawValue ?? 0)) ?? -1;

        set
        {
            if (_gpLogicFrequency?.Enumerations?.GetEnumAtIndex(value) is IEnumItem item)
            {
                _gpLogicFrequency?.UpdateRawValue(item.Value);
                RaisePropertyChanged(nameof(OutputIccFrequencyIndex));
            }
        }
    }
    #endregion

    #region Logic Sets
    public ObservableCollection<GpLogicSetModel> LogicSets => _logicSets;

    #endregion

    #region Init Commands

    /// <summary>
    /// Can run again for a new nav item: it first drops every reference and disposes the old logic
    /// sets before rebuilding.
    /// </summary>
    public override void InitView()
    {
        // Call base
        base.InitView();

        // Dispose of old params
        _gpLogicLabel = null;
        _gpLogicConfig = null;
        _gpLogicMode = null;
        _gpLogicPinMode = null;
        _gpLogicFrequency = null;
        // Each old logic set was built from the previous config object, so it is disposed before
        // the collection is cleared.
        foreach (var item in _logicSets)
        {
            item.Dispose();
        }
        _logicSets.Clear();

        // Get device
        if (_appController.CurrentDevice?.Firmware is not IValvarioFirmware firmware ||
            _masterNavItem?.VariablesGroups?.FirstOrDefault()?.VariablesForDisplay is not IReadOnlyCollection<IVariableReference> vars)
        {
            // Without firmware or a first group with display variables the page stays empty, and
            // every property returns its default.
            return;
        }
        // Fewer than two display variables also leaves the page empty, with the references already
        // cleared above.
        if (_masterNavItem?.VariablesGroups[0]?.VariablesForDisplay.Count < 2)  // Must have at leat 2 variables to continue
        {
            return;
        }

        // Get variables
        foreach (var item in vars)
        {
            // Order matters: type checks run first, so a config or string variable is never taken
            // as the mode, and a key containing Output wins over PinMode or Freq, so OutputPinMode
            // becomes the mode; a later match of the same kind replaces an earlier one.
            if (item?.Variable is VariableGpLogicConfig config)
            {
                _gpLogicConfig = config;
            }
            else if (item?.Variable is IVariableString label)
            {
                _gpLogicLabel = label;
            }
            else if (item?.Key?.CaseInsensitiveContains("Output") == true ||
                item?.NeutralLabel?.CaseInsensitiveContains("Output Mode") == true)
            {
                _gpLogicMode = item;
            }
            else if (item?.Key?.CaseInsensitiveContains("PinMode") == true)
            {
                _gpLogicPinMode = item;
            }
            else if (item?.Key?.CaseInsensitiveContains("Freq") == true)
            {
                _gpLogicFrequency = item;
            }
        }
        // Without the config no logic sets are built and help is not shown, but references found
        // so far stay set.
        if (_gpLogicConfig == null)    // Missing critical variables
        {
            return;
        }
        if (_gpLogicLabel == null)
        {
            // When the group holds no string variable, the label is looked up in the firmware by
            // the nav item's label id; a non-string result leaves it null and turns label editing
            // off.
            _gpLogicLabel = firmware.FindVariableByID(MasterNavItem.LabelVariableID) as IVariableString;
        }

        // Create logic parameters 
        const int LOGIC_CHANNEL_COUNT = 4;
        // Four sets over the shared config, indexed 0 to 3 as GpLogicSetIndex values.
        for (var i = 0; i < LOGIC_CHANNEL_COUNT; i++)
        {
            _logicSets.Add(new GpLogicSetModel(_gpLogicConfig, (GpLogicSetIndex)i));
        }

        // Update view
        RaisePropertyChanged(string.Empty);
        ShowHelp();
    }

    private void ShowHelp()
    {
        NavigationParameters parms = new();
        parms.Add("HelpTitle", StringsGeneral.GpLogicConfig);
        parms.Add("HelpKey", "GpLogicConfig");
        // HelpViewModel reads this title and key in OnNavigatedTo.
        _regionManager.RequestNavigate("RegionHelpGpLogic", "HelpView", parms);
    }
    #endregion

    #region Commands

    public DelegateCommand CommandEditLabel { get; }

    /// <summary>
    /// For UI
    /// </summary>
    private void EditLabel()
    {
        if (_gpLogicLabel == null) { return; }

        // The dialog is prefilled with the current text and limited to the label's maximum length;
        // a null result leaves the label unchanged.
        var value = Factory.Dialogs.DirectEntryText(_gpLogicLabel.Label, "", _gpLogicLabel.DisplayValueString, _gpLogicLabel.MaxLength);
        if (value != null)
        {
            _gpLogicLabel.SetString(value);
        }
        RaisePropertyChanged(nameof(Label));
        RaisePropertyChanged(nameof(TuningHeader));
    }

    public DelegateCommand CommandSetOutputChannel { get; }

    private void SetOutputChannel()
    {
        if (Factory.AppController.CurrentDevice?.Firmware is not IValvarioFirmware firmware)
        {
            return;
        }
        // The dialog result, preselected with the current id, is cast to int and written back
        // through OutputChannelId, which also refreshes the channel label.
        var runtimes = firmware.Runtimes.GetRuntimeList(true);
        OutputChannelId = (int)Factory.Dialogs.SelectValue(StringsGeneral.SelectRuntime, runtimes, OutputChannelId);
    }

    #endregion

}
