using System.Threading;


namespace CyreZa.Core;

/// <summary>
/// A progress dialog with cancellation support, used in long-running operations.
/// </summary>
public interface IProgressDialog
{
    #region Events

    /// <summary>
    /// Event to fire when the Progress Dialog is cancelled by the user
    /// </summary>
    event EventHandler<IProgressDialog> Cancelled;

    #endregion


    #region Attributes

    /// <summary>
    /// Delay that applies to cancellation.
    /// </summary>
    int CancelDelay { get; set; }


    /// <summary>
    /// The token comes from this source and is passed to the worker code.
    /// </summary>
    CancellationTokenSource CancelTokenSource { get; }

    CancellationToken CancelToken { get; }


    /// <summary>
    /// When this is true the dialog closes once the work completes.
    /// </summary>
    bool CloseOnComplete { get; set; }


    /// <summary>
    /// Reporter for thread-safe progress updates.
    /// </summary>
    IProgress<ProgressReportModel> ProgressReporter { get; }

    ProgressReportModel ReportModel { get; }


    /// <summary>
    /// Status read from the progress model.
    /// </summary>
    bool IsCompleted { get; }

    double PercentComplete { get; }

    bool IsCancelRequested { get; }

    #endregion


    #region Methods

    /// <summary>
    /// Triggers the cancellation of the progress dialog
    /// </summary>
    void Cancel();

    /// <summary>
    /// Shows the dialog
    /// </summary>
    void Show();

    /// <summary>
    /// Closes the dialog, via event, usually a button click
    /// </summary>
    void Close();


    /// <summary>
    /// Progress can be given as a fraction or as done/total, for example 25 of 100 gives 25%.
    /// </summary>
    void UpdateProgress(double prog);

    void UpdateProgress(int done, int total);

    /// <summary>
    /// Sets the progress without going through the reporter.
    /// </summary>
    void UpdateProgressDirectly(double prog);


    /// <summary>
    /// Changes the title text at run time.
    /// </summary>
    void UpdateTitle(string title);

    void UpdateMessage(string message);

    #endregion
}
