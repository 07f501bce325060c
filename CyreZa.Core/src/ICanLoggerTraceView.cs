using System.Collections.ObjectModel;

namespace CyreZa.Core;

/// <summary>
/// Trace views receive frames through the ICanMessageReceiver callbacks and can also have the
/// visible frames cleared or replaced.
/// </summary>
public interface ICanLoggerTraceView : ICanMessageReceiver
{
    /// <summary>
    /// Clears the contents (e.g. frames) of the trace viewer.
    /// </summary>
    void ClearTrace();

    /// <summary>
    /// Renews the contents (e.g. frames) of the trace viewer with the supplied collection of frames.
    /// </summary>
    void SetVisibleFrames(ObservableCollection<ILoggedCanFrame> frames);
}
