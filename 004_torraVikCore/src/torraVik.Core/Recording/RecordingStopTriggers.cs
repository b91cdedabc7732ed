namespace torraVik.Core.Recording;

/// <summary>
/// A one-shot recording stop latch. The first signal to arrive — elapsed time
/// limit, end of input, or any number of <see cref="Dispose"/> calls — fires
/// the callback with its <see cref="RecordingStopReason"/>; later signals are
/// absorbed. The latch never fires after <see cref="Dispose"/>. A signal that
/// fires the callback and only then races disposal is delivered (single fire
/// wins): by then the stop request is irrevocable and dropping it would strand
/// a time-limited recording in the already-idle client with nobody to stop it.
/// Time is injected through <see cref="TimeProvider"/> so tests use a fake
/// clock instead of real timers.
/// </summary>
/// <remarks>
/// The signals are independent and any of them may win: the particulars of which
/// one fires for a given condition belong to the consumer, and only
/// the latch behaviour above is the core's contract. The once-only guarantee is
/// therefore load-bearing for every consumer: a limit tick and an
/// Enter can both be already queued, so an unguarded callback would stop — and
/// stamp the ending event — twice.
/// </remarks>
public sealed class RecordingStopTriggers : IDisposable
{
    private readonly TimeSpan? _limit;
    private readonly TextReader? _input;
    private readonly TimeProvider _timeProvider;
    private readonly Action<RecordingStopReason> _onTrigger;
    private readonly Action? _discardPendingInput;
    private ITimer? _timer;
    /// <summary>
    /// Both flags are ints so that Interlocked.Exchange can flip each of them from 0 to 1
    /// atomically, exactly once.
    /// </summary>
    private int _fired;
    private int _disposed;

    /// <param name="discardPendingInput">
    /// Removes input left over from before the recording was armed (a buffered
    /// user paste, a stale prompt byte) so a line that was never asked for
    /// cannot fire the Enter latch — a stop signal nobody typed. Invoked once,
    /// synchronously, at the start of <see cref="Start"/>; a
    /// <see cref="InvalidOperationException"/> or <see cref="IOException"/>
    /// from it is treated as input already being unreadable and skipped. Pass
    /// null when the consumer has nothing to drain.
    /// </param>
    public RecordingStopTriggers(
        TimeSpan? limit,
        TextReader? input,
        TimeProvider timeProvider,
        Action<RecordingStopReason> onTrigger,
        Action? discardPendingInput = null)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(onTrigger);
        if (limit is { } span)
        {
            // A zero or negative limit is rejected here; a null limit arms no timer at all.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(span, TimeSpan.Zero);
        }

        _limit = limit;
        _input = input;
        _timeProvider = timeProvider;
        _onTrigger = onTrigger;
        _discardPendingInput = discardPendingInput;
    }

    /// <summary>
    /// Arms the configured triggers. A trigger armed while the latch is already
    /// fired or disposed simply has no effect, so the caller's ordering against
    /// errors and the fresh-start path is not load-bearing.
    ///
    /// The Enter trigger drains any input left over from before arming first
    /// (see the constructor's <c>discardPendingInput</c> parameter), then
    /// listens on its own background task rather than the caller's: a blocking
    /// read that never returns (no Enter, no end of input) would otherwise stall
    /// the closing sequence and keep the process from finishing.
    /// </summary>
    public void Start()
    {
        if (_limit is { } span)
        {
            // An infinite period makes this a one-shot timer. Passing this as the state keeps the
            // callback static, with no captured closure.
            _timer = _timeProvider.CreateTimer(
                static state => ((RecordingStopTriggers)state!).Fire(RecordingStopReason.TimeLimit),
                this,
                span,
                Timeout.InfiniteTimeSpan);
        }

        if (_input is { } input)
        {
            // The drain runs before the reader task starts, so leftover input can never reach its
            // ReadLine.
            DiscardPendingInput();
            // LongRunning gives the blocking read its own thread rather than holding a pool thread
            // for the whole recording. The task is not awaited, so Start returns at once.
            Task.Factory.StartNew(
                () => WaitForEnter(input),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Removes a <i>piped</i> pending line, so a full line that was never asked
    /// for — a buffered user paste, a stale prompt's leftover byte — cannot
    /// satisfy the recording's Enter stop and halt a session the user did not
    /// end. Revokes nothing deliberate: the user can only have armed the stop
    /// after the prompt was shown, which only happens once this drain returns —
    /// nobody's Enter can precede it. A caller wanting the same guarantee
    /// end-to-end first refuses an input that is already at end (see
    /// <see cref="Channels.InputStatus.RestingAtEnd"/>), so a byte still
    /// arriving after this drain is deliberate and kept — such a session still
    /// needs its matching end of input to stop.
    ///
    /// Best-effort on both counts: a console (no swallow semantics), an input
    /// already at end, and an input destroyed before arming each degrade to
    /// today's behaviour, never worse.
    /// </summary>
    private void DiscardPendingInput()
    {
        try
        {
            _discardPendingInput?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The input cannot be drained (destroyed before arming); proceed
            // exactly as before.
        }
    }

    public void Dispose()
    {
        // The exchange releases the timer only on the first of any number of Dispose calls.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _timer?.Dispose();
        }
    }

    private void WaitForEnter(TextReader input)
    {
        // A failed read ends the wait without firing; after that, only the time limit can still
        // fire the latch.
        try
        {
            // A line or the end of input both stop the recording.
            input.ReadLine();
            // ReadLine returns null at end of input, so a line and end of input both arrive here.
            Fire(RecordingStopReason.Enter);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    private void Fire(RecordingStopReason reason)
    {
        // Disposal is checked before the latch is claimed, so a signal after Dispose leaves _fired
        // untouched. The exchange lets exactly one of the timer and reader threads through.
        if (Volatile.Read(ref _disposed) == 0 && Interlocked.Exchange(ref _fired, 1) == 0)
        {
            try
            {
                // _fired is already 1 by this point, so even a failing callback can never run a
                // second time.
                _onTrigger(reason);
            }
            catch (ObjectDisposedException)
            {
                // The recording was torn down between the guard and the stop.
            }
        }
    }
}
