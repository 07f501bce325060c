/*
 * Holds a progress report's title, message, percentage and cancel flag; IsComplete latches true
 * once PercentComplete reaches 100.
 */
namespace CyreZa.Core;

public class ProgressReportModel
{
    #region VARIABLES

    private double _percentComplete;

    #endregion

    #region PROPERTIES

    public string Title { get; set; }
    public string Message { get; set; }

    public double PercentComplete
    {
        get => _percentComplete;
        set
        {
            _percentComplete = value;
            // Nothing sets IsComplete back to false after construction, so lowering the percent
            // from 100 to 40 still reads as complete.
            if (_percentComplete >= 100) IsComplete = true;
        }
    }

    public bool Cancel { get; set; }
    public bool IsComplete { get; private set; }

    #endregion

    #region CONSTRUCTORS

    public ProgressReportModel()
    {
        Title = "Progress...";
        Message = "";
        PercentComplete = 0;
        IsComplete = false;
        Cancel = false;
    }

    #endregion
}
