/*
 * Shows a progress window and feeds it updates through one shared ProgressReportModel that is
 * reported via IProgress. Because CreateProgressDialog builds this on the UI dispatcher, the
 * Progress<T> captures that thread's synchronization context, and reports are raised there.
 * Cancellation uses a CancellationTokenSource shared with the view. Work code watches CancelToken,
 * and the view's cancel button raises Cancelled. Call Show first, then the Update methods, then
 * Close or Cancel.
 */
using Valvario.Common;
using CyreZa.Core;
using System;
using System.Threading;
using System.Windows;

namespace CyreZa
{
    public class ProgressDialog : IProgressDialog
    {
        private int _cancelDelay;
        private ProgressView progView;
        public event EventHandler<IProgressDialog>? Cancelled;

        public ProgressReportModel ReportModel { get; private set; }
        public IProgress<ProgressReportModel> ProgressReporter { get; private set; }
        public CancellationTokenSource? CancelTokenSource { get; private set; }
        public CancellationToken CancelToken => CancelTokenSource?.Token ?? default;
        public int CancelDelay
        {
            get { return _cancelDelay; }
            set
            {
                _cancelDelay = value;
                // The value is in milliseconds and starts a timed cancel. Zero or a negative value
                // is stored but schedules nothing, and it does not undo an earlier schedule.
                if (_cancelDelay > 0) { CancelTokenSource?.CancelAfter(_cancelDelay); }
            }
        }

        public bool CloseOnComplete
        {
            get { return progView.CloseOnComplete; }
            set { progView.CloseOnComplete = value; }
        }

        public bool IsCompleted => ReportModel.IsComplete;
        public double PercentComplete => ReportModel.PercentComplete;
        public bool IsCancelRequested => CancelToken.IsCancellationRequested;

        public ProgressDialog(string title, string message = "")
        {
            this.ReportModel = new ProgressReportModel() { Title = title, Message = message };
            this.ProgressReporter = new Progress<ProgressReportModel>();
            this.CancelTokenSource = new CancellationTokenSource();

            // The view receives the same reporter and token source, so both sides observe the same
            // cancellation.
            this.progView = new ProgressView(title, this.ProgressReporter, this.CancelTokenSource);
            this.progView.Owner = App.Current.MainWindow;
            this.progView.Message = message;            
            this.progView.CancelClicked += this.OnViewCancelClicked;

            // Set after the view exists, because this property forwards to it.
            this.CloseOnComplete = true;
        }

        private void OnViewCancelClicked(object? sender, EventArgs e)
        {            
            Cancelled?.Invoke(this, this);
        }

        public void Show()
        {
            this.progView.Dispatcher.Invoke(() =>
            {
                this.progView.Show();
            });

            // Reports the current model straight away so the new window shows the initial title
            // and message.
            this.ProgressReporter.Report(this.ReportModel);
        }

        public void Cancel()
        {
            this.CancelTokenSource.Cancel();
            this.progView.Dispatcher.Invoke(() =>
            {
                this.progView.Close();
            });
        }

        public void UpdateProgress(double prog)
        {
            this.ReportModel.PercentComplete = prog.LimitToRange(0, 100);
            // Every report passes the same object, so a handler reading it later sees the newest
            // values.
            this.ProgressReporter.Report(this.ReportModel);
        }

        public void UpdateProgress(int done, int total)
        {
            // For example, 3 of 8 gives 37.5. A total of zero divides by zero.
            var prog = done * 100.0 / total;
            this.UpdateProgress(prog);
        }

        public void UpdateProgressDirectly(double prog)
        {                        
            this.progView.Dispatcher.Invoke(() =>
            {
                // Sets the bar directly and bypasses ReportModel, so PercentComplete and
                // IsCompleted do not reflect this value.
                this.progView.progBar.Value = prog.LimitToRange(0, 100);
            });            
        }

        public void UpdateTitle(string title)
        {
            this.ReportModel.Title = title;
            this.ProgressReporter.Report(this.ReportModel);
        }

        public void UpdateMessage(string message)
        {
            this.ReportModel.Message = message;
            this.ProgressReporter.Report(this.ReportModel);
        }

        public void Close()
        {
            // Closes without going through the dispatcher, unlike Cancel, so WPF requires it to be
            // called on the view's thread.
            this.progView.Close();
        }
    }
}
