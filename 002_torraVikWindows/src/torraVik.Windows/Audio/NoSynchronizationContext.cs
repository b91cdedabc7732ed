/*
 * Starts an async operation with the synchronization context cleared, so its awaits don't resume
 * on the caller's context; the previous context is restored as soon as start returns its task.
 */
namespace torraVik.Windows.Audio;

internal static class NoSynchronizationContext
{
    public static Task<T> RunAsync<T>(Func<Task<T>> start)
    {
        ArgumentNullException.ThrowIfNull(start);

        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return start();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
