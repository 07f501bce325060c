using CyreZa.Core.Languages;

namespace CyreZa.Core
{
    public class DisplayableException : Exception
    {
        public static event EventHandler<DisplayableExceptionEventArgs> NewDisplayableExceptionEvent;

        public bool ShowErrorDialog
        {
            get;
            private set;
        }

        /// <summary>
        /// Building the exception logs it and raises the static event straight away, even if it is
        /// never thrown.
        /// </summary>
        public DisplayableException(string message = "", bool showErrorDialog = false) 
            : base(message)
        {
            ShowErrorDialog = showErrorDialog;

            //We need to log this as soon as possible so that we can track down exceptions
            Factory.Logger.Log(
                "Displayable Exception: " + Source + ": " + Message,
                Valvario.Common.LogLevel.Warning);

            //Also raise an event so that the UI can handle the displayable exceptions in a clean way
            RaiseNewDisplayableExceptionEvent();
        }

        public void RaiseNewDisplayableExceptionEvent()
        {
            NewDisplayableExceptionEvent?.Invoke(this, new DisplayableExceptionEventArgs(this));
        }
    }
}
