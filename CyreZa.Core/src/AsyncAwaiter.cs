using System.Collections.Concurrent;

namespace CyreZa.Core;

/// <summary>
/// Runs asynchronous work one at a time per key, so work on the same resource (e.g. a file
/// path) never overlaps while work on other keys runs freely.
/// </summary>
public static class AsyncAwaiter
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new();

    /// <summary>
    /// Waits until no other work holds the key, then runs and awaits the task.
    /// </summary>
    public static async Task AwaitAsync(string key, Func<Task> task)
    {
        var semaphore = _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        await semaphore.WaitAsync();

        try
        {
            await task();
        }
        finally
        {
            semaphore.Release();
        }
    }
}
