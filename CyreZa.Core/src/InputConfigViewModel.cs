/*
 * Backs the input configuration page. InitView takes the first three display variables of the nav
 * item's first group as source, config and translation table, and LoadConfig resolves the config
 * and table objects, then requests a full refresh. SetInputSource lets the user pick a new source,
 * points the table's X axis at it, sends the table to the device and reloads. The config panel is
 * shown only when the source's raw value is above zero.
 */
using Valvario.Common;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using CyreZa.Core.Languages;


namespace CyreZa.Core;

public class InputConfigViewModel : TuningNavBase
{
    #region Private Members

    IRegionManager _regionManager;

    IVariableReference? _sourceRef;

    IVariableReference? _configRef;

    IVariableReference? _tableRef;

    bool _showConfig;

    IInputConfig? _inputConfig;

    ITable4D? _translationTable;
    #endregion

    #region Constructors
    public InputConfigViewModel(IRegionManager regionManager)
    {
        _regionManager = regionManager;
        CommandSetInputSource = new DelegateCommand(SetInputSource);
    }

    #endregion

    #region Public Functions
    public override void InitView()
    {
        // Call base
        base.InitView();

        // Find our reference to the variables need to display
        var group = MasterNavItem?.VariablesGroups?.FirstOrDefault();
        if (group == null)
        {
            return;
        }

        // A missing position gives null, e.g. a group of two variables leaves _tableRef null,
        // which ShowErrorValue then reports.
        _sourceRef = group.VariablesForDisplay.ElementAtOrDefault(0);
        _configRef = group.VariablesForDisplay.ElementAtOrDefault(1);
        _tableRef = group.VariablesForDisplay.ElementAtOrDefault(2);

        // Load the configuration
        LoadConfig();

        // Show the help page
        NavigationParameters parms = new();
        parms.Add("HelpTitle", StringsGeneral.InputConfig);
        parms.Add("HelpKey", "InputConfig");
        _regionManager.RequestNavigate("RegionHelpInputOutput", "HelpView", parms);
    }

    public string? InputSource => _sourceRef?.DisplayValueString;

    public DelegateCommand CommandSetInputSource { get; }

    public bool ShowConfig 
    { 
        get => _showConfig;
        set => SetProperty(ref _showConfig, value);
    }

    public IInputConfig? InputConfig
    {
        get => _inputConfig;
        set => SetProperty(ref _inputConfig, value);
    }

    public bool ShowErrorValue => _tableRef == null;
    #endregion

    #region Private Functions
    public void LoadConfig()
    {
        // Without both source and config the panel is hidden; _inputConfig is assigned directly
        // and relies on the full refresh at the end.
        if (_sourceRef == null || _configRef == null)
        {
            ShowConfig = false;
            _inputConfig = null;
        }
        else
        {
            _inputConfig = _configRef.Variable as IInputConfig;
            ShowConfig = _sourceRef.RawValue > 0;
        }

        if (_tableRef != null)
        {
            // A table variable that is not an ITable4D leaves the table null, so SetInputSource
            // skips the axis update.
            _translationTable = _tableRef.Variable as ITable4D;
        }
        else
        {
            _translationTable = null;
        }

        RaisePropertyChanged(string.Empty);
    }

    public void SetInputSource()
    {
        if (_sourceRef?.Variable is null)
        {
            return;
        }

        // Update the reference variable
        var source = Factory.Dialogs.SelectValue(_sourceRef.Variable);
        _sourceRef?.Variable?.UpdateValue((int)source);

        // Point the translation table axis at the new source
        if (_translationTable != null)
        {
            _translationTable.AxisModeX = (int)source;
            _translationTable.EnableX = true;
            // A table with fewer than two X points is grown to two, at axis values 0.5 and 4.5.
            if (_translationTable.SizeX < 2)
            {
                _translationTable.SizeX = 2;
                _translationTable.SetAxisValueX(0, 0.5);
                _translationTable.SetAxisValueX(1, 4.5);
            }
            // Axis changes are sent to the device only after all of them are made.
            _translationTable.UpdateDevice();
        }

        // Update
        RaisePropertyChanged(nameof(InputSource));
        RaisePropertyChanged(nameof(ShowErrorValue));

        // Reload the configuration
        LoadConfig();
    }
    #endregion
}
