using Prism.Commands;
using Prism.Services.Dialogs;
using Valvario.Common.MVVM;

namespace CyreZa.Core;

/// <summary>
/// Base of the dialog view models. A dialog shown by the dialog service closes through
/// RequestClose; a window created directly closes through its <see cref="View"/>.
/// </summary>
public abstract class BaseDialogViewModel : Prism.Mvvm.BindableBase, IDialogAware
{
    private string _title = "";
    private string _message = "";

    public event Action<IDialogResult> RequestClose;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// The window showing this view model when it was created without the dialog service.
    /// </summary>
    public IView View { get; set; }

    public DelegateCommand CommandOK { get; }

    public DelegateCommand CommandCancel { get; }

    protected BaseDialogViewModel()
    {
        CommandOK = new DelegateCommand(ButtonOK);
        CommandCancel = new DelegateCommand(ButtonCancel);
    }

    public virtual bool CanCloseDialog() => true;

    public virtual void OnDialogOpened(IDialogParameters parameters)
    {
        Title = parameters?.GetValue<string>("Title") ?? Title;
    }

    public virtual void OnDialogClosed()
    {
    }

    public virtual void ButtonOK()
    {
        CloseDialog(ButtonResult.OK);
    }

    public virtual void ButtonCancel()
    {
        CloseDialog(ButtonResult.Cancel);
    }

    public void CloseDialog(ButtonResult result)
    {
        CloseDialog(new DialogResult(result));
    }

    /// <summary>
    /// Closes with a text answer, handed back under "Result". "true" and "yes" count as OK,
    /// "false" and "no" as Cancel.
    /// </summary>
    public void CloseDialog(string result)
    {
        ButtonResult buttonResult = result?.ToLowerInvariant() switch
        {
            "true" or "yes" => ButtonResult.OK,
            "false" or "no" => ButtonResult.Cancel,
            _ => ButtonResult.None
        };

        var parameters = new DialogParameters();
        parameters.Add("Result", result ?? "");

        CloseDialog(new DialogResult(buttonResult, parameters));
    }

    private void CloseDialog(IDialogResult result)
    {
        RequestClose?.Invoke(result);
        View?.RequestClose();
    }
}
