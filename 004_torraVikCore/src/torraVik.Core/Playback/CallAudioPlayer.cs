/*
 * Plays one session's audio through serialized commands. Each public command is queued to the
 * thread pool and runs under a one-slot gate. State changes queued during a command are delivered
 * to StateChanged only after the gate is released. Opening builds a clock, ring and Feeder over
 * the source and opens an output that pulls the ring through OutputPull. A 50 ms timer then checks
 * whether the heard position has reached a range end or the end of fed audio. Play, seek and range
 * starts all pass through RestartAtAsync, which parks the feeder, resets the output, refills at
 * the target and restarts both sides. Output faults, end handling and close take the same gate,
 * while properties read state through Volatile from any thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Playback;

/// <summary>
/// Player of one session's voice.
///
/// A feeder thread decodes blocks into a ring; the output pulls that ring from its
/// own thread. A command that arrives late discards what is queued and decodes from
/// a new point: that is the whole of seek and resume. How a single block is decoded
/// is CallAudioSource's business.
/// </summary>
public sealed partial class CallAudioPlayer : IAsyncDisposable
{
    /// <summary>
    /// A Feeder decodes 320 samples per read, and 1600 samples, five blocks, are buffered before
    /// output starts.
    /// </summary>
    internal const int BlockSamples = 320;
    internal const int PrimeSamples = 1600;

    /// <summary>
    /// Шаг «на 10 с вперёд/назад»
    /// </summary>
    public static readonly TimeSpan SkipStep = TimeSpan.FromSeconds(10);

    // Пятьдесят миллисекунд лишь будят проверку конца воспроизведения
    private static readonly TimeSpan EndPollInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// If disposing an output takes longer than this, the player logs it and stops waiting.
    /// </summary>
    private static readonly TimeSpan OutputDisposeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Close waits this long for the feeder thread to exit. Every ParkAsync waits up to
    /// FeederParkTimeout, and a timeout there fails the command.
    /// </summary>
    private static readonly TimeSpan FeederStopTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FeederParkTimeout = TimeSpan.FromSeconds(10);

    // Запас против слышимого среза на границе диапазона
    private static readonly TimeSpan RangeLead = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Returned by Evaluate: whether the heard position has reached a range end or the end of fed
    /// audio, and if so which kind.
    /// </summary>
    private enum FinishKind
    {
        None,
        Ended,
        Damaged,
        RangeEnd,
    }

    /// <summary>
    /// Serializes every command, FinishAsync and HandleFaultAsync, so only one of them changes the
    /// session at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<IPlaybackOutput> _createOutput;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    /// <summary>
    /// States queued by SetState and Publish while the gate is held, and drained by
    /// FlushNotifications.
    /// </summary>
    private readonly ConcurrentQueue<PlaybackState> _pending = new();
    /// <summary>
    /// Keeps two flushes from running at once, so subscribers receive states in queue order.
    /// </summary>
    private readonly Lock _notifyLock = new();

    private int _state = (int)PlaybackState.NoSession;
    private int _problem = (int)PlaybackProblem.None;
    private long _durationTicks;
    /// <summary>
    /// The value -1 means "none" here, in _seekTicks and in _rangeEndTicks.
    /// </summary>
    private long _damagedAtTicks = -1;
    /// <summary>
    /// The position reported while not playing, and the point that Play starts from.
    /// </summary>
    private long _stopTicks;
    /// <summary>
    /// Each SeekAsync and PlayRangeAsync increments this counter. A queued seek whose number is no
    /// longer the latest does nothing, and only the latest command clears _seekTicks.
    /// </summary>
    private long _seekSequence;
    private long _seekTicks = -1;
    private long _rangeEndTicks = -1;
    /// <summary>
    /// Set from 0 to 1 by the timer when it schedules FinishAsync, so at most one finish runs at a
    /// time.
    /// </summary>
    private int _finishing;
    private ITimer? _endTimer;
    private long _sessionId;

    // Пишутся командами под гейтом, читаются и вне его: таймером конца и свойствами
    private volatile IPlaybackOutput? _output;
    private volatile PlaybackClock? _clock;
    private volatile PlaybackRing? _ring;
    private volatile Feeder? _feeder;
    /// <summary>
    /// Kept alongside _output so DropOutputAsync can deactivate the pull and unhook the fault
    /// handler of the output it removes.
    /// </summary>
    private OutputPull? _outputPull;
    private Action<PlaybackOutputException>? _faultHandler;

    // Показания печатаются на закрытии сессии и по запросу; читаются и пишутся под одной блокировкой
    private readonly Lock _statsLock = new();
    /// <summary>
    /// Start and seek latencies in milliseconds. Add caps each list at its last 1024 entries.
    /// </summary>
    private readonly List<double> _startMs = [];
    private readonly List<double> _seekMs = [];
    private int _plays;
    private int _seeks;
    /// <summary>
    /// The underrun count saved at close, because the ring that counts live underruns is dropped
    /// then.
    /// </summary>
    private long _closedUnderruns;

    /// <summary>
    /// Raised from FlushNotifications on the thread that ran the command. The same state can be
    /// raised again when only Problem changed.
    /// </summary>
    public event Action<PlaybackState>? StateChanged;

    public CallAudioPlayer(Func<IPlaybackOutput> createOutput, TimeProvider timeProvider, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(createOutput);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _createOutput = createOutput;
        _time = timeProvider;
        _logger = loggerFactory.CreateLogger<CallAudioPlayer>();
    }

    public PlaybackState State => (PlaybackState)Volatile.Read(ref _state);
    public PlaybackProblem Problem => (PlaybackProblem)Volatile.Read(ref _problem);

    /// <summary>Где оборвался повреждённый звук; null, если звук цел</summary>
    public TimeSpan? DamagedAt
    {
        get
        {
            long value = Volatile.Read(ref _damagedAtTicks);
            // The sentinel -1 maps to null, meaning no damage.
            return value < 0 ? null : TimeSpan.FromTicks(value);
        }
    }
    public TimeSpan Duration => TimeSpan.FromTicks(Volatile.Read(ref _durationTicks));

    /// <summary>
    /// Где воспроизводится в эту секунду. Пока идёт переход, показывает
    /// заданную точку, а не отстающую по ней.
    /// </summary>
    public TimeSpan Position
    {
        get
        {
            // A pending seek target comes first, then the heard position while playing, then the
            // stop position. For example, SeekAsync to 30 s makes Position return 30 s before the
            // queued command has run.
            long seek = Volatile.Read(ref _seekTicks);
            if (seek >= 0)
            {
                return TimeSpan.FromTicks(seek);
            }

            if (State == PlaybackState.Playing && HeardPosition() is { } heard)
            {
                return heard;
            }

            return TimeSpan.FromTicks(Volatile.Read(ref _stopTicks));
        }
    }

    public PlaybackStatistics Statistics => BuildStatistics();

    /// <summary>Открывает только готовый к воспроизведению звук</summary>
    public Task OpenAsync(CallAudioInfo info, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Availability is checked synchronously, so an unplayable session throws to the caller
        // instead of returning a faulted task.
        if (info.Availability != CallAudioAvailability.Available)
        {
            throw new InvalidOperationException("Звук сессии недоступен для воспроизведения.");
        }

        return RunCommandAsync(() => OpenCoreAsync(info, cancellationToken), cancellationToken);
    }

    public Task PlayAsync() =>
        RunCommandAsync(PlayCoreAsync, CancellationToken.None);

    public Task PauseAsync() =>
        RunCommandAsync(PauseCoreAsync, CancellationToken.None);

    /// <summary>Позиция сразу показывает цель, сам переход идёт командой</summary>
    public Task SeekAsync(TimeSpan position)
    {
        // A closed or unopened player returns a faulted task at once without queuing. The command
        // checks the state again when it runs, because the state may change in between.
        Task? rejected = CheckOpenState();
        if (rejected is not null)
        {
            return rejected;
        }

        // The position is clamped before it is stored. With a Duration of 60 s, 75 s becomes 60 s
        // and −5 s becomes 0.
        long sequence = BeginSeek(ClampToDuration(position));
        TimeSpan target = TimeSpan.FromTicks(Volatile.Read(ref _seekTicks));
        return RunCommandAsync(() => SeekCoreAsync(target, sequence), CancellationToken.None);
    }

    /// <summary>
    /// Because Position shows a pending target, repeated skips add up. Two quick +10 s skips from
    /// 30 s aim at 40 s, then 50 s.
    /// </summary>
    public Task SkipAsync(TimeSpan delta) => SeekAsync(Position + delta);

    /// <summary>Обе границы прижимаются к длине звука</summary>
    public Task PlayRangeAsync(TimeSpan start, TimeSpan end)
    {
        Task? rejected = CheckOpenState();
        if (rejected is not null)
        {
            return rejected;
        }

        // Only each bound is clamped. With end at or before start, the first end tick sees heard ≥
        // end − 25 ms and pauses.
        start = ClampToDuration(start);
        end = ClampToDuration(end);
        long sequence = BeginSeek(start);
        return RunCommandAsync(() => PlayRangeCoreAsync(start, end, sequence), CancellationToken.None);
    }

    public Task CloseAsync() =>
        RunCommandAsync(CloseCoreAsync, CancellationToken.None);

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);

    /// <summary>
    /// Task.Run keeps the command off the caller's thread, and the token only cancels the wait for
    /// the gate and the queuing. The gate is released before notifications go out, and exceptions
    /// from the command fault the returned task.
    /// </summary>
    private Task RunCommandAsync(Func<Task> command, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await command().ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
                FlushNotifications();
            }
        }, cancellationToken);
    }

    private async Task OpenCoreAsync(CallAudioInfo info, CancellationToken cancellationToken)
    {
        long started = Stopwatch.GetTimestamp();
        // Any previous session is closed first, which also logs its summary, before the fields are
        // reset for the new one.
        await CloseResourcesAsync().ConfigureAwait(false);
        ResetForOpen(info);
        SetState(PlaybackState.Opening);

        CallAudioSource source;
        try
        {
            // Чтение и разбор идут в пуле потоков
            source = await Task.Run(() => CallAudioSource.Open(info), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the player goes to Closed and the cancellation is rethrown to the
            // caller.
            SetState(PlaybackState.Closed);
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Unreadable or invalid audio does not throw. The command completes normally with the
            // state Failed and the problem AudioDamaged.
            LogOpenFailed(_logger, _sessionId, ex.GetType().Name);
            Volatile.Write(ref _problem, (int)PlaybackProblem.AudioDamaged);
            SetState(PlaybackState.Failed);
            return;
        }

        // The ring must exist before the output opens, because OutputPull reads from it.
        AttachSource(source);

        try
        {
            // A failed output returns false without throwing. The session still becomes Ready with
            // Problem set, and StartAtAsync tries to open the output again on Play.
            await EnsureOutputAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await CloseResourcesAsync().ConfigureAwait(false);
            SetState(PlaybackState.Closed);
            throw;
        }

        // The timer starts only once the source and output are in place, and fires every 50 ms
        // until CloseResourcesAsync disposes it.
        _endTimer = _time.CreateTimer(OnEndTick, null, EndPollInterval, EndPollInterval);
        SetState(PlaybackState.Ready);
        LogReady(_logger, _sessionId, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, info.Tracks.Count, (long)info.Duration.TotalSeconds, info.Availability);
    }

    private async Task PlayCoreAsync()
    {
        EnsureOpenState();
        if (State is PlaybackState.Playing)
        {
            return;
        }

        long started = Stopwatch.GetTimestamp();
        // After Ended, playback starts again from zero; otherwise it resumes from the saved stop
        // position.
        TimeSpan position = State == PlaybackState.Ended ? TimeSpan.Zero : TimeSpan.FromTicks(Volatile.Read(ref _stopTicks));
        // Диапазон снимается любым Play
        Volatile.Write(ref _rangeEndTicks, -1);
        if (await StartAtAsync(position).ConfigureAwait(false))
        {
            RecordPlay(Stopwatch.GetElapsedTime(started));
        }
    }

    private async Task PauseCoreAsync()
    {
        if (State is not PlaybackState.Playing)
        {
            return;
        }

        // The audible position is taken before parking, so the pause keeps what was heard rather
        // than what had already been decoded ahead.
        TimeSpan heard = HeardPosition() ?? TimeSpan.FromTicks(Volatile.Read(ref _stopTicks));
        Volatile.Write(ref _rangeEndTicks, -1);
        // Подкачка встаёт раньше, чем вывод уходит на паузу
        await _feeder!.ParkAsync().ConfigureAwait(false);
        SetExpectData(false);
        PlaybackOutputException? error = await TryOutputAsync(output => output.PauseAsync()).ConfigureAwait(false);
        // The stop position is written before FailOutputAsync, as that method requires.
        Volatile.Write(ref _stopTicks, heard.Ticks);
        if (error is not null)
        {
            await FailOutputAsync(error).ConfigureAwait(false);
        }

        // The state becomes Paused even when the output failed to pause.
        SetState(PlaybackState.Paused);
    }

    private async Task SeekCoreAsync(TimeSpan target, long sequence)
    {
        try
        {
            EnsureOpenState();
            // A newer seek has replaced this one, so this command does no work. The finally block
            // still runs, but only the latest sequence clears the target.
            if (sequence != Volatile.Read(ref _seekSequence))
            {
                return;
            }

            long started = Stopwatch.GetTimestamp();
            Volatile.Write(ref _rangeEndTicks, -1);
            switch (State)
            {
                case PlaybackState.Playing:
                    await RestartAtAsync(target, play: true).ConfigureAwait(false);
                    break;
                case PlaybackState.Ended:
                    // After Ended, a seek moves to the target and becomes Paused, so the next Play
                    // resumes there instead of from zero.
                    Volatile.Write(ref _stopTicks, target.Ticks);
                    SetState(PlaybackState.Paused);
                    break;
                default:
                    Volatile.Write(ref _stopTicks, target.Ticks);
                    break;
            }

            // Seeks made while not playing are counted and timed as well.
            RecordSeek(Stopwatch.GetElapsedTime(started));
        }
        finally
        {
            EndSeek(sequence);
        }
    }

    private async Task PlayRangeCoreAsync(TimeSpan start, TimeSpan end, long sequence)
    {
        try
        {
            EnsureOpenState();
            long started = Stopwatch.GetTimestamp();
            // The range end is stored before starting, so the first timer tick already checks
            // against it. There is no sequence check here, so every range command runs.
            Volatile.Write(ref _rangeEndTicks, end.Ticks);
            if (await StartAtAsync(start).ConfigureAwait(false))
            {
                RecordPlay(Stopwatch.GetElapsedTime(started));
            }
            else
            {
                // Запуск не удался — диапазон снимается
                Volatile.Write(ref _rangeEndTicks, -1);
            }
        }
        finally
        {
            EndSeek(sequence);
        }
    }

    private async Task CloseCoreAsync()
    {
        await CloseResourcesAsync().ConfigureAwait(false);
        // A player that never opened stays in NoSession rather than reporting Closed.
        if (State is not PlaybackState.NoSession)
        {
            SetState(PlaybackState.Closed);
        }
    }

    private void OnEndTick(object? state)
    {
        // Runs on the timer thread without the gate, so only cheap volatile reads happen here.
        if (State is not PlaybackState.Playing || Volatile.Read(ref _finishing) != 0)
        {
            return;
        }

        if (Evaluate() is FinishKind.None)
        {
            return;
        }

        // The compare-exchange lets only the first tick that finds an end schedule FinishAsync.
        if (Interlocked.CompareExchange(ref _finishing, 1, 0) == 0)
        {
            _ = Task.Run(FinishAsync);
        }
    }

    private async Task FinishAsync()
    {
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The state is checked again under the gate, because a command may have paused,
                // seeked or closed since the tick.
                if (State is not PlaybackState.Playing)
                {
                    return;
                }

                FinishKind kind = Evaluate();
                if (kind is not FinishKind.None)
                {
                    await CompleteAsync(kind).ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
                FlushNotifications();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged because the task is fire-and-forget and nobody awaits it.
            LogCommandFailed(_logger, ex.GetType().Name);
        }
        finally
        {
            Volatile.Write(ref _finishing, 0);
        }
    }

    private FinishKind Evaluate()
    {
        if (HeardPosition() is not { } heard)
        {
            return FinishKind.None;
        }

        // Конец диапазона наступает чуть раньше его границы
        long end = Volatile.Read(ref _rangeEndTicks);
        // For example, a range ending at 12.000 s finishes once the heard position is at or past
        // 11.975 s.
        if (end >= 0 && heard.Ticks >= end - RangeLead.Ticks)
        {
            return FinishKind.RangeEnd;
        }

        // Подкачка дошла до конца, кольцо пусто и слышимое дошло до конца подкачки
        if (FeedFinished && AvailableInRing == 0 && heard.Ticks >= FeedEndTicks - TimeSpan.TicksPerMillisecond)
        {
            return FeedDamaged ? FinishKind.Damaged : FinishKind.Ended;
        }

        return FinishKind.None;
    }

    private async Task CompleteAsync(FinishKind kind)
    {
        // Captured before the feeder is parked, so a range end pauses where the audio was heard.
        TimeSpan heard = HeardPosition() ?? TimeSpan.Zero;
        Volatile.Write(ref _rangeEndTicks, -1);
        await _feeder!.ParkAsync().ConfigureAwait(false);
        SetExpectData(false);
        if (kind is FinishKind.RangeEnd)
        {
            // Конец диапазона — пауза на слышимой точке
            PlaybackOutputException? error = await TryOutputAsync(output => output.PauseAsync()).ConfigureAwait(false);
            Volatile.Write(ref _stopTicks, heard.Ticks);
            if (error is not null)
            {
                await FailOutputAsync(error).ConfigureAwait(false);
            }

            SetState(PlaybackState.Paused);
            return;
        }

        // Both the natural end and damage reset the output instead of pausing it.
        PlaybackOutputException? reset = await TryOutputAsync(output => output.ResetAsync()).ConfigureAwait(false);
        if (reset is not null)
        {
            await FailOutputAsync(reset).ConfigureAwait(false);
        }

        if (kind is FinishKind.Damaged)
        {
            // Остановка на месте обрыва, а не на длине файла
            long at = FeedEndTicks;
            // DamagedAt and the stop point both take the break position, and the state becomes
            // Paused so playback can resume.
            Volatile.Write(ref _stopTicks, at);
            Volatile.Write(ref _damagedAtTicks, at);
            Volatile.Write(ref _problem, (int)PlaybackProblem.AudioDamaged);
            SetState(PlaybackState.Paused);
        }
        else
        {
            // The stop point becomes the full length. Play after Ended restarts from zero.
            Volatile.Write(ref _stopTicks, Volatile.Read(ref _durationTicks));
            SetState(PlaybackState.Ended);
        }
    }

    private void EnsureOpenState()
    {
        var state = State;
        // Any state other than these four allows commands.
        if (state is PlaybackState.NoSession or PlaybackState.Opening or PlaybackState.Closed or PlaybackState.Failed)
        {
            throw new InvalidOperationException($"Команда недоступна в состоянии {State}.");
        }
    }

    /// <summary>
    /// Turns a rejected state into a faulted task for the synchronous parts of SeekAsync and
    /// PlayRangeAsync.
    /// </summary>
    private Task? CheckOpenState()
    {
        try
        {
            EnsureOpenState();
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return Task.FromException(ex);
        }
    }

    private TimeSpan ClampToDuration(TimeSpan position)
    {
        if (position < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        return position > Duration ? Duration : position;
    }

    private long BeginSeek(TimeSpan target)
    {
        // The target is stored first, so Position shows it as soon as this call returns.
        Volatile.Write(ref _seekTicks, target.Ticks);
        return Interlocked.Increment(ref _seekSequence);
    }

    private void EndSeek(long sequence)
    {
        // For example, if seek #3 finishes after #4 was issued, the target of #4 stays in place
        // until #4 ends.
        if (sequence == Volatile.Read(ref _seekSequence))
        {
            Volatile.Write(ref _seekTicks, -1);
        }
    }

    /// <summary>Дошёл ли поток до конца файла</summary>
    private bool FeedFinished => _feeder is { Done: true };
    private bool FeedDamaged => _feeder is { Damaged: true };
    /// <summary>
    /// Reads as false or zero when no feeder or ring exists, for example after close.
    /// </summary>
    private long FeedEndTicks => _feeder?.EndTicks ?? 0;
    private int AvailableInRing => _ring?.AvailableSamples ?? 0;
    internal int BufferedSamples => _ring?.AvailableSamples ?? 0;
    internal bool FeederDone => FeedFinished;

    /// <summary>Слышимая позиция по кадрам, отданным выводом; не дальше длины звука</summary>
    private TimeSpan? HeardPosition()
    {
        // The volatile fields are copied once, so a concurrent drop cannot null them between the
        // check and their use.
        var output = _output;
        var clock = _clock;
        if (output is null || clock is null)
        {
            return null;
        }

        // The position comes from the frames the output reports as rendered, and it is clamped so
        // it never runs past the length of the audio.
        TimeSpan position = clock.PositionAt(output.RenderedFrames);
        TimeSpan end = Duration;
        return position > end ? end : position;
    }

    #region вывод

    /// <summary>
    /// The duration stays zero until AttachSource sets it, and statistics start over for each
    /// session.
    /// </summary>
    private void ResetForOpen(CallAudioInfo info)
    {
        _sessionId = info.SessionId;
        Volatile.Write(ref _problem, (int)PlaybackProblem.None);
        Volatile.Write(ref _damagedAtTicks, -1);
        Volatile.Write(ref _durationTicks, 0);
        Volatile.Write(ref _stopTicks, 0);
        Volatile.Write(ref _seekTicks, -1);
        Volatile.Write(ref _rangeEndTicks, -1);
        using (_statsLock.EnterScope())
        {
            _plays = 0;
            _seeks = 0;
            _startMs.Clear();
            _seekMs.Clear();
            _closedUnderruns = 0;
        }
    }

    private void AttachSource(CallAudioSource source)
    {
        // Each session gets a new clock, and the ring is built on that clock. The Feeder thread
        // starts idle.
        var clock = new PlaybackClock();
        var ring = new PlaybackRing(clock);
        Volatile.Write(ref _durationTicks, source.Duration.Ticks);
        _clock = clock;
        _ring = ring;
        _feeder = new Feeder(source, ring, clock, _logger, _sessionId);
    }

    /// <summary>
    /// Открывает вывод, если он ещё не открыт; при сбое выставляет проблему и возвращает false
    /// </summary>
    private async Task<bool> EnsureOutputAsync(CancellationToken cancellationToken)
    {
        if (_output is not null)
        {
            return true;
        }

        long started = Stopwatch.GetTimestamp();
        IPlaybackOutput? output = null;
        Action<PlaybackOutputException>? handler = null;
        OutputPull? pull = null;
        try
        {
            // The player's fields take the output only after OpenAsync succeeds. A partly made
            // output is disposed on either failure path.
            IPlaybackOutput created = _createOutput();
            output = created;
            pull = new OutputPull(_ring!);
            // The handler captures this exact instance, so HandleFaultAsync can ignore faults from
            // an output that has since been replaced.
            handler = error => OnOutputFaulted(created, error);
            created.Faulted += handler;
            await created.OpenAsync(pull.Read, cancellationToken).ConfigureAwait(false);
            _outputPull = pull;
            _faultHandler = handler;
            _output = created;
            LogOutputOpened(_logger, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return true;
        }
        catch (OperationCanceledException)
        {
            await DisposeOutputAsync(output, handler, pull).ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await DisposeOutputAsync(output, handler, pull).ConfigureAwait(false);
            // The problem comes from a PlaybackOutputException; any other failure counts as
            // OutputFailed.
            var problem = ex is PlaybackOutputException outputError ? outputError.Problem : PlaybackProblem.OutputFailed;
            LogOutputStopped(_logger, problem, ex.InnerException?.HResult ?? ex.HResult);
            SetProblem(problem);
            return false;
        }
    }

    private async Task<PlaybackOutputException?> TryOutputAsync(Func<IPlaybackOutput, Task> action)
    {
        // When no output is open, OutputFailed is returned instead of thrown. Cancellation is
        // still thrown to the caller.
        var output = _output;
        if (output is null)
        {
            return new PlaybackOutputException(PlaybackProblem.OutputFailed, "Вывод не открыт.", null);
        }

        try
        {
            await action(output).ConfigureAwait(false);
            return null;
        }
        catch (PlaybackOutputException error)
        {
            return error;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new PlaybackOutputException(PlaybackProblem.OutputFailed, "Сбой вывода звука.", ex);
        }
    }

    /// <summary>Вызывающий уже записал позицию остановки</summary>
    private async Task FailOutputAsync(PlaybackOutputException error)
    {
        LogOutputStopped(_logger, error.Problem, error.InnerException?.HResult ?? error.HResult);
        // The output is dropped before the problem is set, and SetProblem publishes the current
        // state again.
        await DropOutputAsync().ConfigureAwait(false);
        SetProblem(error.Problem);
    }

    /// <summary>
    /// Снимает вывод с плеера и освобождает его
    /// </summary>
    private async Task DropOutputAsync()
    {
        var output = _output;
        var handler = _faultHandler;
        var pull = _outputPull;
        // The fields are cleared before disposal, so the timer and properties stop using this
        // output right away.
        _output = null;
        _faultHandler = null;
        _outputPull = null;
        await DisposeOutputAsync(output, handler, pull).ConfigureAwait(false);
    }

    private async Task DisposeOutputAsync(IPlaybackOutput? output, Action<PlaybackOutputException>? handler, OutputPull? pull)
    {
        if (output is null)
        {
            return;
        }

        // Снятый вывод больше не читает кольцо
        pull?.Deactivate();
        if (handler is not null)
        {
            output.Faulted -= handler;
        }

        try
        {
            // The wait uses the injected TimeProvider, so the timeout follows the player's clock.
            await output.DisposeAsync().AsTask().WaitAsync(OutputDisposeTimeout, _time).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            LogOutputDisposeTimeout(_logger, (int)OutputDisposeTimeout.TotalSeconds);
        }
        catch (Exception ex)
        {
            // Сбой освобождения только пишется в журнал
            LogOutputDisposeFailed(_logger, ex.GetType().Name);
        }
    }

    private void OnOutputFaulted(IPlaybackOutput output, PlaybackOutputException error) =>
        _ = Task.Run(() => HandleFaultAsync(output, error));

    /// <summary>
    /// Сбой, пришедший от вывода: подкачка встаёт, вывод снимается, воспроизведение уходит на паузу.
    /// </summary>
    private async Task HandleFaultAsync(IPlaybackOutput output, PlaybackOutputException error)
    {
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Устаревшее донесение: вывод уже заменён (другой путь успел первым)
                if (!ReferenceEquals(_output, output))
                {
                    return;
                }

                // While playing, the heard position is kept; otherwise the saved stop position
                // stays.
                TimeSpan position = State is PlaybackState.Playing
                    ? HeardPosition() ?? TimeSpan.Zero
                    : TimeSpan.FromTicks(Volatile.Read(ref _stopTicks));
                Volatile.Write(ref _rangeEndTicks, -1);
                if (_feeder is { } feeder)
                {
                    await feeder.ParkAsync().ConfigureAwait(false);
                }
                SetExpectData(false);
                Volatile.Write(ref _stopTicks, position.Ticks);
                await FailOutputAsync(error).ConfigureAwait(false);
                // Only Playing or Ended become Paused. Ready and Paused keep their state with the
                // problem set.
                if (State is PlaybackState.Playing or PlaybackState.Ended)
                {
                    SetState(PlaybackState.Paused);
                }
            }
            finally
            {
                _gate.Release();
                FlushNotifications();
            }
        }
        catch (Exception ex)
        {
            LogCommandFailed(_logger, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Запуск с точки. Если вывод не открылся, точка остаётся позицией остановки.
    /// </summary>
    private async Task<bool> StartAtAsync(TimeSpan position)
    {
        // This opens the output again if a fault or failed open left none. On failure, Ended
        // becomes Paused so the target is kept.
        if (!await EnsureOutputAsync(CancellationToken.None).ConfigureAwait(false))
        {
            Volatile.Write(ref _stopTicks, position.Ticks);
            if (State is PlaybackState.Ended)
            {
                SetState(PlaybackState.Paused);
            }

            return false;
        }

        return await RestartAtAsync(position, play: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Останавливает подкачку, сбрасывает вывод, наполняет кольцо с новой точки
    /// и снова запускает подкачку и вывод.
    /// </summary>
    private async Task<bool> RestartAtAsync(TimeSpan target, bool play)
    {
        var feeder = _feeder!;

        // The feeder is parked before the reset, so no block lands in the ring while it is cleared
        // and refilled.
        await feeder.ParkAsync().ConfigureAwait(false);
        SetExpectData(false);
        PlaybackOutputException? rejected = await TryOutputAsync(output => output.ResetAsync()).ConfigureAwait(false);
        if (rejected is null)
        {
            // Prepare decodes synchronously until the ring holds PrimeSamples, so it runs on the
            // pool instead of the command's thread.
            await Task.Run(() => feeder.Prepare(target)).ConfigureAwait(false);
            if (play)
            {
                // The ring is marked as expecting data before the feeder resumes and the output
                // starts.
                SetExpectData(true);
                feeder.Resume();
                rejected = await TryOutputAsync(output => output.StartAsync()).ConfigureAwait(false);
            }
            else
            {
                feeder.Resume();
            }
        }

        if (rejected is not null)
        {
            // Any failed step parks the feeder again, keeps the target as the stop point, drops
            // the output and pauses.
            await feeder.ParkAsync().ConfigureAwait(false);
            SetExpectData(false);
            Volatile.Write(ref _stopTicks, target.Ticks);
            await FailOutputAsync(rejected).ConfigureAwait(false);
            if (State is PlaybackState.Playing or PlaybackState.Ended)
            {
                SetState(PlaybackState.Paused);
            }

            return false;
        }

        Volatile.Write(ref _stopTicks, target.Ticks);
        // A new read starts at the target, so any earlier break point no longer applies.
        Volatile.Write(ref _damagedAtTicks, -1);
        if (play)
        {
            // Снятие прежней проблемы сообщается и без смены состояния
            bool wasProblem = Problem is not PlaybackProblem.None;
            // A successful start clears any earlier problem. If the state was already Playing,
            // Publish still tells subscribers about the change.
            Volatile.Write(ref _problem, (int)PlaybackProblem.None);
            if (State is not PlaybackState.Playing)
            {
                SetState(PlaybackState.Playing);
            }
            else if (wasProblem)
            {
                Publish();
            }
        }

        return true;
    }

    /// <summary>Ждёт ли кольцо данных от подкачки</summary>
    private void SetExpectData(bool value)
    {
        if (_ring is { } ring)
        {
            ring.ExpectData = value;
        }
    }

    private async Task CloseResourcesAsync()
    {
        // The timer goes first, so no end tick starts a finish during teardown.
        _endTimer?.Dispose();
        _endTimer = null;
        bool wasOpen = _feeder is not null;
        await DropOutputAsync().ConfigureAwait(false);
        if (_feeder is { } feeder)
        {
            // On timeout the feeder is abandoned. Its thread disposes the source whenever it does
            // exit.
            if (!await feeder.StopAsync().ConfigureAwait(false))
            {
                LogFeederStopTimeout(_logger, _sessionId);
            }

            _feeder = null;
        }

        if (wasOpen)
        {
            // Statistics are built while the ring still exists, so they include its live underrun
            // count, which is then saved for later reads.
            PlaybackStatistics final = BuildStatistics();
            using (_statsLock.EnterScope())
            {
                _closedUnderruns = final.UnderrunFrames;
            }
            LogSummary(_logger, _sessionId, final.Plays, final.Seeks, final.UnderrunFrames, FormatMs(final.StartP95), FormatMs(final.SeekP95));
        }

        _ring = null;
        _clock = null;
        Volatile.Write(ref _seekTicks, -1);
        Volatile.Write(ref _rangeEndTicks, -1);
    }

    /// <summary>Чтение кольца потоком вывода; снятый вывод получает тишину</summary>
    private sealed class OutputPull
    {
        private readonly PlaybackRing _ring;
        private volatile bool _active;

        public OutputPull(PlaybackRing ring)
        {
            _ring = ring;
            _active = true;
        }

        public void Deactivate() => _active = false;

        /// <summary>
        /// When inactive, it returns the full requested length as zeros, so the output keeps
        /// playing silence.
        /// </summary>
        public int Read(Span<float> destination)
        {
            if (_active)
            {
                return _ring.Read(destination);
            }

            destination.Clear();
            return destination.Length;
        }
    }

    #endregion

    #region события

    private void SetState(PlaybackState state)
    {
        // A repeated state is not queued, so subscribers see only real changes; SetProblem uses
        // Publish for those.
        if (State == state)
        {
            return;
        }

        Volatile.Write(ref _state, (int)state);
        // Only queued here; delivery happens in FlushNotifications after the gate is released.
        _pending.Enqueue(state);
    }

    private void SetProblem(PlaybackProblem problem)
    {
        if (Problem == problem)
        {
            return;
        }

        Volatile.Write(ref _problem, (int)problem);
        Publish();
    }

    /// <summary>Без смены состояния событие всё равно идёт: смена проблемы сообщается тем же состоянием</summary>
    private void Publish() => _pending.Enqueue(State);

    /// <summary>
    /// События уходят подписчикам после освобождения гейта, в порядке смен.
    /// </summary>
    private void FlushNotifications()
    {
        using (_notifyLock.EnterScope())
        {
            while (_pending.TryDequeue(out var state))
            {
                // The event is read for each item, so subscriptions made during delivery apply to
                // the states that follow.
                var subscribers = StateChanged;
                if (subscribers is null)
                {
                    continue;
                }

                // Исключение подписчика не прерывает рассылку и команду
                try
                {
                    subscribers(state);
                }
                catch (Exception ex)
                {
                    LogHandlerFailed(_logger, ex.GetType().Name);
                }
            }
        }
    }

    #endregion

    #region статистика

    private void RecordPlay(TimeSpan elapsed) { using (_statsLock.EnterScope()) { _plays++; Add(_startMs, elapsed.TotalMilliseconds); } }
    private void RecordSeek(TimeSpan elapsed) { using (_statsLock.EnterScope()) { _seeks++; Add(_seekMs, elapsed.TotalMilliseconds); } }

    /// <summary>Недогрузки берутся из живого кольца, а после закрытия — сохранённые</summary>
    private PlaybackStatistics BuildStatistics()
    {
        // After close the ring is gone and live reads 0, so the count saved at close is used.
        long live = _ring?.UnderrunFrames ?? 0;
        PlaybackStatistics snapshot;
        using (_statsLock.EnterScope())
        {
            snapshot = new PlaybackStatistics(_plays, _seeks, live > 0 ? live : _closedUnderruns, P95(_startMs), P95(_seekMs));
        }

        return snapshot;
    }

    private static void Add(List<double> list, double value)
    {
        // Keeps a rolling window: the 1025th value pushes out the oldest one.
        if (list.Count >= 1024)
        {
            list.RemoveAt(0);
        }

        list.Add(value);
    }

    private static TimeSpan? P95(List<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var sorted = values.ToArray();
        Array.Sort(sorted);
        // Nearest rank: with 20 values the index is ceil(19) − 1 = 18, the 19th smallest; with one
        // value the index is 0.
        return TimeSpan.FromMilliseconds(sorted[(int)Math.Ceiling(sorted.Length * 0.95) - 1]);
    }

    private static string FormatMs(TimeSpan? value) =>
        value is { } span ? span.TotalMilliseconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) : "-";

    #endregion

    #region журнал

    /// <summary>
    /// The logging methods are source-generated partial methods built from these attributes.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Протокол сессии #{SessionId}: плеер готов за {ReadyMs} мс, дорожек {Tracks}, звук {DurationS} с, доступность {Availability}")]
    private static partial void LogReady(ILogger logger, long sessionId, long readyMs, int tracks, long durationS, CallAudioAvailability availability);

    [LoggerMessage(Level = LogLevel.Information, Message = "Плеер сессии #{SessionId}: запусков {Plays}, переходов {Seeks}, недогрузок {Underruns}, старт p95 {StartP95Ms} мс, переход p95 {SeekP95Ms} мс")]
    private static partial void LogSummary(ILogger logger, long sessionId, int plays, int seeks, long underruns, string startP95Ms, string seekP95Ms);

    [LoggerMessage(Level = LogLevel.Information, Message = "Вывод звука: открыт за {OpenMs} мс")]
    private static partial void LogOutputOpened(ILogger logger, long openMs);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Вывод звука остановлен: {Problem} ({HResult})")]
    private static partial void LogOutputStopped(ILogger logger, PlaybackProblem problem, int hResult);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Вывод звука не освободился за {Seconds} с")]
    private static partial void LogOutputDisposeTimeout(ILogger logger, int seconds);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Освобождение вывода звука не удалось ({ErrorType})")]
    private static partial void LogOutputDisposeFailed(ILogger logger, string errorType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Протокол сессии #{SessionId}: звук не открылся ({ErrorType})")]
    private static partial void LogOpenFailed(ILogger logger, long sessionId, string errorType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Протокол сессии #{SessionId}: звук повреждён, подкачка остановлена ({ErrorType})")]
    private static partial void LogAudioDamaged(ILogger logger, long sessionId, string errorType);

    [LoggerMessage(Level = LogLevel.Error, Message = "Протокол сессии #{SessionId}: поток подкачки остановлен ({ErrorType})")]
    private static partial void LogFeederStopped(ILogger logger, long sessionId, string errorType);

    /// <summary>
    /// The "1 s" in the text matches FeederStopTimeout.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Протокол сессии #{SessionId}: поток подкачки не завершился за 1 с, файлы закроются при его выходе")]
    private static partial void LogFeederStopTimeout(ILogger logger, long sessionId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Команда плеера не выполнена ({ErrorType})")]
    private static partial void LogCommandFailed(ILogger logger, string errorType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Обработчик состояния плеера бросил исключение ({ErrorType})")]
    private static partial void LogHandlerFailed(ILogger logger, string errorType);

    #endregion
}
