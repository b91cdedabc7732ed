namespace torraVik.Core.Overlaps;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

// Runs queued work one item at a time on a single dedicated, named background thread.
internal sealed class SeparationThread : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    public SeparationThread(string name)
    {
        _thread = new Thread(Loop)
        {
            Name = name,
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.Start();
    }

    public Task<T> RunAsync<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Continuations run off this thread, so awaiting code cannot hold up the next queued item.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Func<T>? pending = work;
        try
        {
            _queue.Add(() =>
            {
                // Release the reference to the work before the task completes.
                var item = pending!;
                pending = null;
                try
                {
                    completion.SetResult(item());
                }
                catch (OperationCanceledException e)
                {
                    // A cancelled work item yields a cancelled task carrying its token rather than
                    // a faulted one.
                    completion.TrySetCanceled(e.CancellationToken);
                }
                catch (Exception e)
                {
                    completion.SetException(e);
                }
            });
        }
        catch (InvalidOperationException)
        {
            // Add throws once CompleteAdding has been called, which happens in Dispose.
            throw new ObjectDisposedException(nameof(SeparationThread));
        }

        return completion.Task;
    }

    public void Dispose()
    {
        // Blocks until the queued work has finished and the thread has left the loop.
        _queue.CompleteAdding();
        // Joining from the thread itself would wait forever, as when queued work disposes its own
        // runner.
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join();
        }
    }

    private void Loop()
    {
        // TryTake returns false only when adding is complete and the queue is empty, so items
        // queued before Dispose still run.
        while (_queue.TryTake(out Action? item, Timeout.Infinite))
        {
            item();
        }
    }
}
