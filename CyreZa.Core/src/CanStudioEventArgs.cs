/*
 * Event data whose Cancel can be set only when the creator allowed cancelling; otherwise setting
 * it leaves it false.
 */
using System;

namespace CyreZa.Core
{
    public class CanStudioEventArgs : EventArgs
    {
        private readonly bool _canCancel;
        private bool _cancel;

        public bool CanCancel => _canCancel;

        public bool Cancel
        {
            get => _cancel;
            set => _cancel = _canCancel && value;
        }

        public CanStudioEventArgs(bool canCancel = false) {
            _canCancel = canCancel;
        }
    }
}
