/*
 * Backs a question dialog with up to three buttons whose captions come from the dialog parameters.
 * Each button is visible only while its text HasData, so the opener hides a button by giving it no
 * text. The third button closes the dialog with the string "yes".
 */
using Valvario.Common;
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyreZa.Core;

public class QuestionViewModel : BaseDialogViewModel
{
    /// <summary>
    /// These defaults hold only until OnDialogOpened, which replaces all three texts with the
    /// parameter values.
    /// </summary>
    private string _textOK = StringsGeneral.OK;
    public string TextOK
    {
        get => _textOK;
        set
        {
            SetProperty(ref _textOK, value);
            // Visibility is derived from the text, so it is raised each time the text is set.
            RaisePropertyChanged(nameof(OKIsVisible));
        }
    }
    public bool OKIsVisible => TextOK.HasData();

    private string _textCancel = StringsGeneral.Cancel;

    public string TextCancel
    {
        get => _textCancel;
        set
        {
            SetProperty(ref _textCancel, value);
            RaisePropertyChanged(nameof(CancelIsVisible));
        }
    }
    public bool CancelIsVisible => TextCancel.HasData();

    private string _textButton3 = "";
    public string TextButton3
    {
        get => _textButton3;
        set
        {
            SetProperty(ref _textButton3, value);
            RaisePropertyChanged(nameof(Button3IsVisible));
        }
    }
    public bool Button3IsVisible => TextButton3.HasData();

    public DelegateCommand CommandButton3 { get; }

    public QuestionViewModel()
    {
        CommandButton3 = new DelegateCommand(Button3);
    }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);
        TextOK = parameters.GetValue<string>("TextOK");
        TextCancel = parameters.GetValue<string>("TextCancel");
        TextButton3 = parameters.GetValue<string>("TextButton3");
    }

    public void Button3()
    {
        CloseDialog("yes");
    }
}
