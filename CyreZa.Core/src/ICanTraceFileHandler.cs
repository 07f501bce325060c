namespace CyreZa.Core;

/// <summary>
/// Imports and exports CAN trace log files.
/// </summary>
public interface ICanTraceFileHandler
{
    /// <summary>
    /// The progress dialog is optional and may be null.
    /// </summary>
    CanDataLog Import(string filePath, IProgressDialog progress = null);

    /// <summary>
    /// The bool result reports whether the export succeeded.
    /// </summary>
    bool Export(CanDataLog log, string filePath, IProgressDialog progress = null);
}
