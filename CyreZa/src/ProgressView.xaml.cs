/*
 * Displays progress reported through a Progress<ProgressReportModel>. Each report updates the bar,
 * title and message. A percentage of 100 or a report with Cancel set ends the dialog through
 * Completed, which closes it when CloseOnComplete is true, as the constructor sets it. The Cancel
 * button is enabled only when a CancellationTokenSource was supplied; clicking it cancels that
 * source, raises CancelClicked and closes. On close, focus is handed back to the owner window.
 */
using CyreZa.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Valvario.Common;

namespace CyreZa
{
    public partial class ProgressView : Window
    {
        public event EventHandler? CancelClicked;

        public string TitleText
        {
            get { return _title; }
            set 
            { 
                if(_title != value)
                {
                    _title = value;
                    tbTitle.Text = _title;
                }
            }
        }

        public string Message
        { 
            get { return _message; }
            set 
            {
                if(_message != value)
                {
                    _message = value;
                    tbMessage.Text = _message;
                    // An empty message collapses the text block so it takes no space; any other
                    // text makes it visible again.
                    if (_message.Length < 1)
                        tbMessage.Visibility = Visibility.Collapsed;
                    else
                        tbMessage.Visibility = Visibility.Visible;
                }
            }
        }

        public double PercentComplete
        {
            get { return _percentComplete; }
            set
            {
                // After LimitToRange(0, 100), a value at or above 100 calls Completed: a report of
                // 100 fills the bar and closes the window when CloseOnComplete is true.
                if(_percentComplete != value)
                {
                    _percentComplete = value.LimitToRange(0, 100);
                    progBar.Value = _percentComplete;
                    if (_percentComplete >= 100)
                        Completed();
                }
            }
        }

        public bool CloseOnComplete { get; set; }

        private double _percentComplete;
        private string _title = "Progress";
        private string _message = "";

        IProgress<ProgressReportModel> _progress;
        CancellationTokenSource? _cancellationToken;

        public ProgressView(string title, IProgress<ProgressReportModel> progress, CancellationTokenSource? cancellationToken = null)
        {
            InitializeComponent();
            Title = title;

            Message = "";
            progBar.Value = 0;

            _progress = progress;

            // Add the progress change event handler code
            var prog = _progress as Progress<ProgressReportModel>;
            // The argument must be a Progress<ProgressReportModel> for this subscription.
            // Progress<T> raises ProgressChanged on the context captured when it was created, so
            // it has to be created on the UI thread for the handler to touch these controls.
            prog.ProgressChanged += p_ProgressChanged;

            // For the Cancel button
            _cancellationToken = cancellationToken;
            if(_cancellationToken == null) // There is no cancel token so set IsEnabled to false to grey out the Cancel button
                this.bCancel.IsEnabled = false;
            else // There is a valid cancellation token so hook it up to the UI
                this.bCancel.IsEnabled = true;

            CloseOnComplete = true;
        }


        private void _timer_Tick(object sender, EventArgs e)
        {
            progBar.Value = PercentComplete;
        }

        // Handling the progress change event from the external class
        private void p_ProgressChanged(object sender, ProgressReportModel e)
        {
            // A NaN percentage discards the whole report, including its title, message and Cancel
            // flag.
            if (Double.IsNaN(e.PercentComplete)) return;
            // The percentage is applied first, so a report at 100 may close the window before its
            // title and message are written.
            PercentComplete = e.PercentComplete;
            TitleText = e.Title;
            Message = e.Message;

            if (e.Cancel)
                Completed();
        }


        // Handler event for the Cancel button
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            if(_cancellationToken != null)
            {
                // The caller's source is cancelled before CancelClicked is raised, so subscribers
                // already see the token as cancelled.
                _cancellationToken.Cancel();
            }
            CancelClicked?.Invoke(this, EventArgs.Empty);
            Close();
        }


        private void Completed()
        {
            if (CloseOnComplete)
                Close();
        }

        private void Ctrl_Progress_Closed(object sender, EventArgs e)
        {
            // Owner is null unless the caller assigned one; activating it brings the parent back
            // to the front after this dialog closes.
            if(Owner != null)
            { //Workaround to return focus to parent
                Owner.Activate();
            }
        }
    }
}
