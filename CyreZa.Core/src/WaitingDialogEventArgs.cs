/*
 * Event data for a waiting dialog: a key and the message to show, passed to the constructor
 * together or set separately.
 */
using System;

namespace CyreZa.Core
{
    public class WaitingDialogEventArgs : EventArgs
    {
        public string Key { get; set; }
        public string WaitingMessage { get; set; }

        public WaitingDialogEventArgs()
        {

        }

        public WaitingDialogEventArgs(string key, string waitingMessage)
        {
            Key = key;
            WaitingMessage = waitingMessage;
        }

    }
}
