/*
 * Base for dialog view models that report how they were closed through an event rather than
 * closing themselves. The OK and Cancel commands call overridable handlers, which by default raise
 * DialogCloseRequested with the matching result. OnLoaded and OnUnloaded are empty hooks for
 * subclasses.
 */
using Valvario.Common;
using Valvario.Common.MVVM;
using Prism.Commands;

namespace CyreZa.Core;

public class StandardDialogBase : Prism.Mvvm.BindableBase
{
    protected string _title = "";

    public event EventHandler<DialogEventArgs>? DialogCloseRequested;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public DelegateCommand CommandOK { get; }
    public DelegateCommand CommandCancel { get; }

    public StandardDialogBase()
    {
        CommandOK = new DelegateCommand(ButtonOK);
        CommandCancel = new DelegateCommand(ButtonCancel);
    }

    protected virtual void ButtonOK()
    {
        RequestClose(DialogThreeButtons.OK);
    }

    protected virtual void ButtonCancel()
    {
        RequestClose(DialogThreeButtons.Cancel);
    }

    /// <summary>
    /// A subclass that overrides this must still raise the event, or DialogCloseRequested listeners
    /// never learn of the close.
    /// </summary>
    protected virtual void RequestClose(DialogThreeButtons result)
    {
        DialogCloseRequested?.Invoke(this, new DialogEventArgs(result));
    }

    public virtual void OnLoaded()
    {
        
    }

    public virtual void OnUnloaded()
    {
        
    }
}
