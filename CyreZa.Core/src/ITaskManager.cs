/*
 * Declares eight Run overloads that differ in the work they take (a synchronous action or
 * function, or one returning a task) and in whether a cancellation token is passed. The three
 * caller-info parameters are filled in by the compiler at each call site, so callers leave them
 * out and the member, file and line of the call arrive with the work.
 */
using System.Runtime.CompilerServices;

namespace CyreZa.Core;

/// <summary>
/// Runs work on the thread pool and logs a failure with the caller's member, file and line before
/// rethrowing it. Handed out by <see cref="Factory.Task"/>.
/// </summary>
public interface ITaskManager
{
    /// <summary>
    /// Async work with no result; an async lambda with no return value binds here rather than to
    /// the Action overload, since C# prefers the Func&lt;Task&gt; conversion.
    /// </summary>
    Task Run(Func<Task> function,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    Task<TResult> Run<TResult>(Func<Task<TResult>> function, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    Task<TResult> Run<TResult>(Func<Task<TResult>> function,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    /// <summary>
    /// Synchronous work whose return value becomes the task's result, with a cancellation token.
    /// </summary>
    Task<TResult> Run<TResult>(Func<TResult> function, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    Task<TResult> Run<TResult>(Func<TResult> function,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    Task Run(Func<Task> function, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    Task Run(Action action, CancellationToken cancellationToken,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);

    Task Run(Action action,
        [CallerMemberName] string origin = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0);
}
