/*
 * Tracks open waiting dialogs by key as a process-wide singleton, so callers can check whether a
 * wait is already showing, close one group or all of them, and pass on a user's cancellation as an
 * event. The list is static but created in the private constructor, which runs when the singleton
 * is initialized. Changes go through an instance lock.
 */
using Valvario.Common;
using Prism.Ioc;
using Prism.Services.Dialogs;

namespace CyreZa.Core
{
    public class WaitingDialogCollection
    {
        public static WaitingDialogCollection WaitingDialogs => _instance;

        private static readonly WaitingDialogCollection _instance = new WaitingDialogCollection();

        public event EventHandler<WaitingDialogEventArgs> WaitingDialogCancelled;

        private static List<WaitingViewModel> _openWaitingDialogs;
        public static IReadOnlyCollection<WaitingViewModel> OpenWaitingDialogs
        {
            get
            {
                return _openWaitingDialogs.AsReadOnly();
            }
        }

        private readonly object _waitingLock = new object();

        private WaitingDialogCollection()
        {
            _openWaitingDialogs = new List<WaitingViewModel>();
        }

        public bool AlreadyWaitingFor(string key)
        {
            lock (_waitingLock)
            {
                foreach (var view in _openWaitingDialogs)
                {
                    if (view.Key == key)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void AddWaitingDialog(WaitingViewModel waitingDialog)
        {
            lock (_waitingLock)
            {
                if (!_openWaitingDialogs.Contains(waitingDialog))
                {
                    _openWaitingDialogs.Add(waitingDialog);
                }
            }
        }

        /// <summary>
        /// An empty key closes every dialog and clears the list. Otherwise only dialogs with that
        /// key are closed and removed. RemoveWaitingDialog locks again on the same object, which is
        /// allowed because C# locks can be re-entered by the thread that holds them.
        /// </summary>
        public void CloseWaitingDialog(string key = "", ButtonResult result = ButtonResult.OK)
        {
            lock (_waitingLock)
            {
                foreach (var waitingView in _openWaitingDialogs)
                {
                    if (!key.HasData() || waitingView.Key == key)
                    {
                        waitingView.Close(result);
                    }
                }

                RemoveWaitingDialog(key);
            }


        }

        public void RemoveWaitingDialog(string key)
        {

            if (!key.HasData())
            {
                lock (_waitingLock)
                {
                    _openWaitingDialogs.Clear();
                }
            }
            else
            {
                lock (_waitingLock)
                {
                    // Matches are collected first because removing items while enumerating the
                    // same list would throw.
                    var removeList = _openWaitingDialogs.FindAll(w => w.Key == key);
                    foreach (var dlg in removeList)
                    {
                        _openWaitingDialogs.Remove(dlg);
                    }
                }
            }
        }

        public void RemoveWaitingDialog(WaitingViewModel waitingDialog)
        {
            lock (_waitingLock)
            {
                _openWaitingDialogs.Remove(waitingDialog);
            }
        }

        /// <summary>
        /// A null view is ignored. The event carries the view's key and message, not the view
        /// itself.
        /// </summary>
        public void RaiseWaitingDialogCancelled(WaitingViewModel waitingView)
        {
            if (waitingView == null) return;

            WaitingDialogCancelled?.Invoke(this, new WaitingDialogEventArgs(waitingView.Key, waitingView.Message));
        }
    }
}
