namespace torraVik.Windows.Audio;

// Bridges a WASAPI client's RecordingStopped/PlaybackStopped event, raised on
// NAudio's own thread, to one already-running stop operation.
//
// The event can fire before the new instance is reachable at all, so it is
// held until Activate() and then forwarded at most once.
internal sealed class StopRelay
{
    private const int Opening = 0;
    private const int Active = 1;
    private const int Retired = 2;

    /// <summary>
    /// Continuations must not run inline on NAudio's stop thread inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<Exception?> _stop =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Action<Exception?> _forward;
    private CaptureDiagnostics _diagnostics;
    private int _state;
    private int _forwarded;

    public Task StopSignal => _stop.Task;

    public StopRelay(Action<Exception?> forward, CaptureDiagnostics diagnostics)
    {
        _forward = forward;
        _diagnostics = diagnostics;
    }

    // Once retired, further events are ignored entirely.
    public void Retire() => Volatile.Write(ref _state, Retired);

    public void Activate()
    {
        // Only the first Activate from Opening forwards. After Retire, the exchange fails and
        // nothing is ever forwarded. The follow-up check delivers an event that arrived while
        // still Opening.
        if (Interlocked.CompareExchange(ref _state, Active, Opening) == Opening)
        {
            ForwardIfStopped();
        }
    }

    public void OnStopped(Exception? error)
    {
        // The result is stored before the check, so whichever of Activate and OnStopped runs last
        // sees both Active and a completed task. A later stop keeps the first error.
        _stop.TrySetResult(error);
        ForwardIfStopped();
    }

    // Null on timeout.
    public async Task<Exception?> WaitStopErrorAsync(TimeSpan timeout)
    {
        try
        {
            // The timeout ends only this wait; the stop signal can still complete later. A stop
            // without error also returns null.
            return await _stop.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    private void ForwardIfStopped()
    {
        try
        {
            // The once-flag is taken last, so it is consumed only when a forward really happens.
            // An early Retire or an unfinished stop leaves it free.
            if (Volatile.Read(in _state) == Active
                && _stop.Task.IsCompleted
                && Interlocked.Exchange(ref _forwarded, 1) == 0)
            {
                // TrySetResult never faults the task, so Result returns at once and does not throw
                // here.
                _forward(_stop.Task.Result);
            }
        }
        catch (Exception)
        {
            // Failures of the forwarded downstream handler are counted.
            _diagnostics.CountHandlerError();
        }
    }
}
