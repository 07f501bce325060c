using Valvario.Common;

namespace CyreZa.Core;

/// <summary>
/// Lets synchronous code start a task and carry on, running a follow-up once the task is done.
/// </summary>
public static class TaskExtensions
{
    /// <summary>
    /// Awaits the task without blocking the caller, then runs onCompleted. A failure of the task
    /// is logged and onCompleted still runs, so callers can always close their progress dialogs.
    /// </summary>
    public static async void Await(this Task task, Action? onCompleted = null)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Factory.Logger.Log(ex, "An awaited task failed.", LogLevel.Error);
        }

        onCompleted?.Invoke();
    }
}
