/*
 * Backs a notification dialog that either waits for its button or closes itself after a timeout.
 * OnDialogOpened takes the background, icon, button text and timeout from the dialog parameters.
 * Setting Timeout above zero arms a one-shot timer and hides the button; zero or less shows the
 * button instead. When the timer fires, the close is posted to the UI dispatcher, and closing the
 * dialog detaches and drops the timer.
 */
using Valvario.Common;
using Prism.Services.Dialogs;

namespace CyreZa.Core;

public class NotificationViewModel : BaseDialogViewModel
{
    private System.Timers.Timer? _notificationTimer;

    private string? _dialogBackground;

    public string? DialogBackground { get => _dialogBackground; set => SetProperty(ref _dialogBackground, value); }

    private string? _icon;

    public string? Icon
    {
        get => _icon;
        set
        {
            if (SetProperty(ref _icon, value))
            {
                RaisePropertyChanged(nameof(ShowIcon));
            }
        }
    }

    public bool ShowIcon => _icon.HasData();

    private string? _buttonText;

    public string? ButtonText { get => _buttonText; set => SetProperty(ref _buttonText, value); }

    private int _timeout;

    /// <summary>
    /// Timeout is in milliseconds, the unit of Timer.Interval. Once the dialog has closed the timer
    /// is null, so a new value is only stored.
    /// </summary>
    public int Timeout {
        get => _timeout;
        set
        {
            _timeout = value;

            if (_notificationTimer != null)
            {
                _notificationTimer?.Stop();

                if (_timeout > 0)
                {
                    _notificationTimer!.Interval = _timeout;
                    ShowButton = false;
                    _notificationTimer.Start();
                }
                else
                {
                    ShowButton = true;
                }
            }
        }
    }

    private bool _showButton = true;

    public bool ShowButton
    {
        get => _showButton;
        set => SetProperty(ref _showButton, value);
    }

    public NotificationViewModel()
    {
        // AutoReset false makes the timer fire only once per Start.
        _notificationTimer = new System.Timers.Timer
        {
            AutoReset = false, Enabled = false
        };

        _notificationTimer.Elapsed += NotificationTimer_Tick;
    }

    public override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        DialogBackground = parameters.GetValue<string>("Colour");
        Icon = parameters.GetValue<string>("Icon");
        ButtonText = parameters.GetValue<string>("TextOK");
        Timeout = parameters.GetValue<int>("Timeout");
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so closing the dialog is handed
    /// to the dispatcher.
    /// </summary>
    private void NotificationTimer_Tick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _notificationTimer?.Stop();

        Factory.RunDispatcherAction(() =>
        {
            CloseDialog(ButtonResult.OK);
        });
    }

    public override void OnDialogClosed()
    {
        base.OnDialogClosed();

        if (_notificationTimer != null)
        {
            _notificationTimer.Elapsed -= NotificationTimer_Tick;
            _notificationTimer = null;
        }
    }
}
