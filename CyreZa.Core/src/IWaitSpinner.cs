/*
 * A wait spinner shows an optional message and takes integer progress updates.
 */
namespace CyreZa.Core;

public interface IWaitSpinner
{
    #region Attributes

    string Message { get; set; }

    bool ShowMessage { get; set; }

    #endregion


    #region Methods

    void UpdateProgress(int prog);

    #endregion
}
