/*
 * Backs a dialog for typing a new value for a firmware variable. OnDialogOpened reads the
 * variable, the KeyPressed text and the current value from the dialog parameters. It then fills
 * the button captions, a green empty warning line and the allowed-range text. OK and Cancel pass
 * straight through to the base dialog handling.
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Services.Dialogs;

namespace CyreZa.Core;

public class ChangeValueViewModel : BaseDialogViewModel
{
    // Parameters
    private IVariable? _editVariable;
    public IVariable? EditVariable { get => _editVariable; set => SetProperty(ref _editVariable, value); }
    
    private string? _editString;
    public string? EditString { get => _editString; set => SetProperty(ref _editString, value); }
    
    private double _currentValue = 0;
    
    private string? _warningText;
    public string? WarningText { get => _warningText; set => SetProperty(ref _warningText, value); }
    
    private string? _warningTextColor;
    public string? WarningTextColor { get => _warningTextColor; set => SetProperty(ref _warningTextColor, value); }
    
    private string? _okText;
    public string? OKText { get => _okText; set => SetProperty(ref _okText, value); }
    
    private string? _cancelText;
    public string? CancelText { get => _cancelText; set => SetProperty(ref _cancelText, value); }
    
    private string? _minMaxText;
    public string? MinMaxText { get => _minMaxText; set => SetProperty(ref _minMaxText, value); }

    private bool _focusTextBox;
    
    public bool FocusTextBox { get => _focusTextBox; set => SetProperty(ref _focusTextBox, value); }

    public ChangeValueViewModel()
    {
        
    }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        EditVariable = parameters.GetValue<IVariable>("Variable");
        // EditString starts from the KeyPressed parameter rather than from the current value.
        EditString = parameters.GetValue<string>("KeyPressed");
        _currentValue = parameters.GetValue<double>("CurrentValue");
        
        WarningText = "";
        WarningTextColor = "#FF00FF00";
        OKText = StringsGeneral.OK;
        CancelText = StringsGeneral.Cancel;

        // The range text is built from these fixed bounds, 0 and 100, and not from the variable.
        double min = 0;
        double max = 100;
        MinMaxText = $"{StringsGeneral.Min}:{min}, {StringsGeneral.Max}:{max}";
    }

    public override void ButtonOK()
    {
        base.ButtonOK();
    }

    public override void ButtonCancel()
    {
        base.ButtonCancel();
    }
}
