/*
 * Wraps Task.Run so that every overload runs its delegate on the thread pool and awaits it. On any
 * exception, each overload logs the caller's member name, file and line, then rethrows. The
 * compiler fills in the Caller attributes at each call site, so the log identifies who started the
 * task rather than this class. The overloads differ only in delegate shape (Action, Func<TResult>,
 * Func<Task>, Func<Task<TResult>>) and in whether a CancellationToken goes to Task.Run.
 */
using System.Runtime.CompilerServices;
using Valvario.Common;

namespace CyreZa.Core;

public class TaskManager : ITaskManager
{
    #region ITaskManager Implementation

    /// <summary>
    /// Task.Run unwraps the task the delegate returns, so this awaits the async work itself, and
    /// that work's exceptions reach the catch.
    /// </summary>
    public async Task Run(Func<Task> function,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            await Task.Run(function);
        }
        catch (Exception ex)
        {
            // Logging comes before the rethrow so the failure is recorded even if the caller
            // swallows it; throw; keeps the original stack trace.
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task<TResult> Run<TResult>(Func<Task<TResult>> function, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            // The token is checked only before the delegate starts and is not handed to it. If it
            // is already cancelled, the TaskCanceledException is logged and rethrown like any
            // other failure.
            return await Task.Run(function, cancellationToken);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task<TResult> Run<TResult>(Func<Task<TResult>> function,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            return await Task.Run(function);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            // The synchronous delegate runs on a pool thread, which keeps blocking work off the
            // calling thread.
            return await Task.Run(function, cancellationToken);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task<TResult> Run<TResult>(Func<TResult> function,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            return await Task.Run(function);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task Run(Func<Task> function, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            await Task.Run(function, cancellationToken);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task Run(Action action, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            await Task.Run(action, cancellationToken);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    public async Task Run(Action action,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        try
        {
            await Task.Run(action);
        }
        catch (Exception ex)
        {
            LogError(ex, origin, filePath, lineNumber);
            throw; // Re-throw exception to caller
        }
    }

    /// <summary>
    /// Every caller passes all three caller values explicitly, so these attributes never fill in
    /// and the log names the original call site.
    /// </summary>
    private void LogError(Exception ex,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        Factory.Logger.Log(ex, "An error occured while running a task.", LogLevel.Error, origin, filePath,
            lineNumber);
    }

    #endregion
}
