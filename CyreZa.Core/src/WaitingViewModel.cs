/*
 * Backs a waiting dialog that shows a message and an animation, with an optional cancel button and
 * timeout. Each instance registers itself with WaitingDialogCollection.WaitingDialogs when built
 * and is identified by Key. Cancelling goes through Factory.WaitingDialogs, then raises
 * CloseRequested and runs the caller's callback. A timeout only raises CloseRequested, on the
 * dispatcher. OnClosed unhooks and disposes the timer, after which Timeout changes no longer touch
 * any timer.
 */
using CyreZa.Core.Languages;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Timers;
using Valvario.Common;
using Timer = System.Timers.Timer;

namespace CyreZa.Core
{
    public class WaitingViewModel : BindableBase
    {
        private Timer? _waitingTimer;
        private WaitingAnimations _animation;
        private Action? _cancelCallback;
        public event EventHandler<WaitingDialogEventArgs>? CloseRequested;
        // --------------------------------------------
        // Properties
        private string _message = "";
        private string _cancelText = StringsGeneral.Cancel;
        /// <summary>
        /// Milliseconds; 0 or less means the dialog never times out.
        /// </summary>
        private int _timeout = 10000;
        public DelegateCommand CommandCancel { get; }
        public string Key { get; set; }
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }
        public string CancelText
        {
            get => _cancelText;
            set
            {
                SetProperty(ref _cancelText, value);
                // ShowCancel is computed from the cancel text, so it has to be re-announced
                // whenever the text changes.
                RaisePropertyChanged(nameof(ShowCancel));
            }
        }
        public bool ShowCancel
        {
            get
            {
                if (_cancelText.HasData(false)) return true;
                else return false;
            }
        }
        public WaitingAnimations Animation
        {
            get => _animation;
            set => SetProperty(ref _animation, value);
        }
        public int Timeout
        {
            // Assigning restarts the one-shot timer from zero, so Timeout = 5000 closes the dialog
            // 5 s after the assignment; a value of 0 or below only stops it.
            set
            {
                _timeout = value;
                if (_waitingTimer != null)
                {
                    _waitingTimer.Stop();
                    if (_timeout > 0)
                    {
                        _waitingTimer.Interval = _timeout;
                        _waitingTimer.Start();
                    }
                }
            }
            get => _timeout;
        }

        // --------------------------------------------
        // CONSTRUCTOR
        public WaitingViewModel(string message, string key, string cancelText = "Cancel", Action? cancelCallback = null, 
            WaitingAnimations animation = WaitingAnimations.Default, int timeout = 0)
        {
            CommandCancel = new DelegateCommand(ButtonCancel);

            Key = key;
            _waitingTimer = new Timer();
            // With AutoReset false the timer fires at most once per start.
            _waitingTimer.AutoReset = false;
            _waitingTimer.Enabled = false;
            _waitingTimer.Elapsed += WaitingTimer_Elapsed;
            Animation = animation;

            Message = message;
            // Assigned after the timer exists, so a positive constructor timeout starts counting
            // immediately; the default of 0 leaves the timer stopped.
            Timeout = timeout;
            CancelText = cancelText;
            _cancelCallback = cancelCallback;

            Factory.Logger.Log($"Waiting for: {Message}");

            WaitingDialogCollection.WaitingDialogs.AddWaitingDialog(this);
        }

        private void WaitingTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            Factory.Logger.Log($"Waiting Dialog {Key} timed out after {Timeout} ms.");
            // System.Timers raises Elapsed on a thread-pool thread here, so the close is moved
            // onto the dispatcher.
            Factory.RunDispatcherAction(() => 
            { 
                Close(ButtonResult.Cancel);
                return; 
            });
        }

        public void Close(ButtonResult result, bool raiseRequestClose = true)
        {
            Factory.Logger.Log($"Waiting closed: {result}");
            CloseRequested?.Invoke(this, new WaitingDialogEventArgs());
        }

        /// <summary>
        /// The cancelled event is raised before removal and close, and the caller's callback runs
        /// last, after CloseRequested.
        /// </summary>
        public void ButtonCancel()
        {
            Factory.Logger.Log($"Waiting cancelled: {Message}");
            // This raise must come before the close GUI does not clear out the events
            Factory.WaitingDialogs.RaiseWaitingDialogCancelled(this);
            // This close must come before the waiting dialog is removed so only one KVMessageBoxView is handled
            Factory.WaitingDialogs.RemoveWaitingDialog(Key);
            Close(ButtonResult.Cancel);
            _cancelCallback?.Invoke();
        }

        /// <summary>
        /// Safe to call more than once, because the timer field is set to null after disposal.
        /// </summary>
        public void OnClosed()
        {
            if (_waitingTimer != null)
            {
                _waitingTimer!.Elapsed -= WaitingTimer_Elapsed;
                _waitingTimer.Dispose();
                _waitingTimer = null;
            }
        }
    }
}
