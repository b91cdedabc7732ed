/*
 * Connects one or two audio sources to the speech engine and turns everything the pipeline
 * produces into one ordered stream of transcript events. StartAsync leases the engine and builds
 * one channel worker per source. It then starts the shared recognition worker, the channel workers
 * and a periodic timer, and finally starts the sources in order. Every stop path goes through
 * BeginStop, which creates one shared teardown task: an explicit StopAsync, a pipeline fault, a
 * failed start, all sources ending, or disposal. Teardown stops the sources, drains the channel
 * queues and then the recognizer within a drain timeout, and frees native objects. Last,
 * FinishLocked closes the event channel and completes Completion. State moves only forward under
 * _gate, and no event is written after the channel is closed.
 */
using System.Threading.Channels;
using torraVik.Core.Audio;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Transcription;

/// <summary>
/// Сессия транскрибации: аудиоисточники канала → каналные воркеры (VAD, таймлайн,
/// feature gate, дампы) → очередь сегментов → распознавание → события
/// <see cref="TranscriptEvent"/>.
/// Одноразовая: повторный <see cref="StartAsync"/> запрещён.
/// </summary>
public sealed partial class TranscriptionSession : IAsyncDisposable, ISessionHost
{
    private readonly Speech.ISpeechEngine _engine;
    private readonly IAudioSource[] _sources;
    private readonly TranscriptionSessionOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly Func<string, Stream> _openDumpStream;
    private readonly Func<string, Stream> _openStoredAudioStream;
    private readonly WarningRateLimiter _warnings;
    private readonly bool _live;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// FinishLocked while _gate is held.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set when StartAsync settles, whether it succeeded or failed; StopAsync waits on it so that
    /// teardown never races a start still in progress.
    /// </summary>
    private readonly TaskCompletionSource _startFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards state transitions, _eventsClosed, every event write, _stopTask and the drain-grace
    /// fields.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Unbounded, so TryWrite under _gate never blocks and succeeds until the writer is completed.
    /// Several threads write to it: the timer, the channel workers, the recognition worker and the
    /// stop path.
    /// </summary>
    private readonly Channel<TranscriptEvent> _events = Channel.CreateUnbounded<TranscriptEvent>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    /// <summary>
    /// Cancelled on a pipeline fault or a failed start. It is the token the recognition worker and
    /// channel workers were started with.
    /// </summary>
    private readonly CancellationTokenSource _abortCts = new();
    /// <summary>
    /// Cancelled when the drain must be cut short: StopAsync's token fires, the drain timeout
    /// expires, or the session is disposed. While FinishWorkersAsync runs, cancelling it calls the
    /// recognition worker's AbortDrain.
    /// </summary>
    private readonly CancellationTokenSource _drainCts = new();
    private readonly Lock _disposeGate = new();
    /// <summary>
    /// Held from start until FinalizeNativeObjects, which disposes it after the workers.
    /// </summary>
    private IDisposable? _engineLease;
    /// <summary>
    /// Stays empty until every worker has been created. GetMetrics uses the empty case to report
    /// placeholder channel metrics.
    /// </summary>
    private ChannelWorker[] _channelWorkers = [];
    private SttWorker? _stt;
    private ITimer? _timer;
    /// <summary>
    /// Live sessions anchor audio time at the current clock; Virtual sessions start their timeline
    /// at 0.
    /// </summary>
    private long _origin100ns;
    /// <summary>
    /// Number of sources whose StartAsync was entered. It is raised before the await, so a source
    /// that throws while starting is still stopped during teardown.
    /// </summary>
    private int _startedSources;
    /// <summary>
    /// Holds a SessionState as an int so State can be read lock-free through Volatile.
    /// </summary>
    private int _stateValue;
    private bool _eventsClosed;
    private int _eventsRead;
    private long _startTimestamp;
    private long _endTimestamp;
    private bool _hasStart;
    private bool _hasEnd;
    /// <summary>
    /// Set to 1 while a timer tick runs, so overlapping ticks are skipped.
    /// </summary>
    private int _timerBusy;
    private int _completedSources;
    /// <summary>
    /// Drop totals already reported in a warning; the difference from the worker's current totals
    /// gives the drops that are still unreported.
    /// </summary>
    private long _reportedDroppedSegments;
    private long _reportedDroppedSamples;
    /// <summary>
    /// The first fault wins; later faults are only logged.
    /// </summary>
    private Exception? _fault;
    /// <summary>
    /// The single teardown task. Every stop request returns this same task.
    /// </summary>
    private Task? _stopTask;
    /// <summary>
    /// Created by FinishWorkersAsync for the drain. ArmDrainTimeout can still reach it to replace
    /// an infinite grace with the normal timeout.
    /// </summary>
    private CancellationTokenSource? _drainTimeoutCts;
    /// <summary>
    /// Бесконечный грейс дренажа: сессия Virtual, остановившаяся по концу входа всех источников.
    /// Снимается вызовом <see cref="StopAsync"/>, после чего действует обычный
    /// <c>StopDrainTimeout</c>.
    /// </summary>
    private bool _drainUnbounded;
    /// <summary>
    /// Memoized so that repeated DisposeAsync calls share one teardown.
    /// </summary>
    private Task? _disposeTask;

    /// <summary>Создаёт сессию, читающий аудио из <paramref name="sources"/>; пустой список — запрещён. Дампы каналов пишутся в <paramref name="options"/><c>.AudioDumpDirectory</c>, когда эта задана.</summary>
    /// <exception cref="ArgumentNullException">Один из аргументов равен <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="sources"/> пуст, содержит <c>null</c>, дублирует <c>Channel</c> или миксует <c>Live</c> с <c>Virtual</c>.</exception>
    public TranscriptionSession(
        Speech.ISpeechEngine engine,
        IReadOnlyList<IAudioSource> sources,
        TranscriptionSessionOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
        : this(engine, sources, options, timeProvider, loggerFactory, null, null)
    {
    }

    /// <summary>
    /// Lets callers inject the stream openers for dumps and stored audio; a null opener falls back
    /// to creating the real file.
    /// </summary>
    internal TranscriptionSession(
        Speech.ISpeechEngine engine,
        IReadOnlyList<IAudioSource> sources,
        TranscriptionSessionOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        Func<string, Stream>? openDumpStream,
        Func<string, Stream>? openStoredAudioStream = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        // Validation runs before any field is set, so a rejected session never holds a partial
        // configuration.
        ValidateSources(sources);
        ValidateOptions(options);
        _engine = engine;
        // Copied so that later changes to the caller's list cannot shift indices, which must line
        // up with _channelWorkers.
        _sources = sources.ToArray();
        _options = options;
        _timeProvider = timeProvider;
        _logger = loggerFactory.CreateLogger<TranscriptionSession>();
        _openDumpStream = openDumpStream ?? OpenDumpFile;
        _openStoredAudioStream = openStoredAudioStream ?? OpenStoredAudioFile;
        _warnings = new WarningRateLimiter(timeProvider, options.WarningRateLimit);
        // ValidateSources guarantees that every source shares one Timing, so the first source
        // decides Live versus Virtual for the whole session.
        _live = sources[0].Timing == AudioSourceTiming.Live;
    }

    /// <summary>Текущий статус жизни. Читается без блокировок.</summary>
    public SessionState State => (SessionState)Volatile.Read(ref _stateValue);

    /// <summary>
    /// Завершается, когда буферизованные <see cref="TranscriptEvent"/> уже переданы
    /// <see cref="ReadEventsAsync"/>: сессия успешно остановлена или уничтожена без
    /// <see cref="StopAsync"/>. Сбой конвейера переводит задачу в faulted.
    /// </summary>
    public Task Completion => _completion.Task;

    /// <summary>
    /// Запускает конвейер: захват каждого источника и фоновый поток распознавания.
    /// Источники стартуют последовательно, входящие в очередь аудио копится до этого.
    /// На уже <c>Stopping</c>/<c>Stopped</c> сессии — <see cref="InvalidOperationException"/>.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Runs outside the try block, so a second StartAsync throws without tearing down a session
        // that is already running.
        BeginStart();
        try
        {
            AcquireEngineAndCreateWorkers();
            StartWorkers();
            await StartSourcesAsync(cancellationToken).ConfigureAwait(false);
            CompleteStart();
        }
        catch (Exception ex)
        {
            // Records the fault and waits for the full teardown, so the exception reaches the
            // caller only after cleanup and after Completion has faulted.
            await FailStartAsync(ex).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Releases a StopAsync that is waiting for the start to settle, whether the start
            // succeeded or failed.
            _startFinished.TrySetResult();
        }

        // A source that finished during Starting raised _completedSources, but its MaybeAutoStop
        // did nothing because the state was not yet Running. This call catches that case. It is
        // reached only after a successful start.
        MaybeAutoStop();
    }

    private void BeginStart()
    {
        lock (_gate)
        {
            // The check happens under _gate, so two concurrent StartAsync calls cannot both pass.
            if (State != SessionState.Created)
            {
                throw new InvalidOperationException("Сессия одноразовая: StartAsync уже вызывался " +
                    "или сессия остановлена.");
            }

            // From this point GetElapsed counts from this timestamp instead of returning zero.
            _startTimestamp = _timeProvider.GetTimestamp();
            _hasStart = true;
            SetStateLocked(SessionState.Starting, null);
        }
    }

    private void AcquireEngineAndCreateWorkers()
    {
        // The lease is taken before any worker exists. If a later step throws, FailStartAsync
        // leads to FinalizeNativeObjects, which disposes it.
        _engineLease = _engine.AcquireSession();
        _origin100ns = _live ? AudioTimestamp.Now(_timeProvider) : 0;
        var workers = new List<ChannelWorker>(_sources.Length);
        // If any worker fails to build, the workers already built are disposed here.
        // _channelWorkers then stays empty, so teardown does not dispose them a second time.
        try
        {
            foreach (var source in _sources)
                workers.Add(CreateWorker(source));
        }
        catch
        {
            foreach (var worker in workers)
                worker.Dispose();
            throw;
        }

        // Published only once all workers exist, so the timer, GetMetrics and teardown never see a
        // partial set.
        _channelWorkers = [.. workers];
    }

    private ChannelWorker CreateWorker(IAudioSource source)
    {
        // The VAD is created first. The catch below disposes it if creating the dump, the stored
        // audio or the worker throws.
        var vad = _engine.CreateVoiceActivityDetector(_options.Vad);
        ChannelAudioDump? dump = null;
        OggOpusWriter? stored = null;
        try
        {
            dump = TryCreateDump(source.Channel);
            stored = TryCreateStoredAudio(source.Channel);
            return new ChannelWorker(
                source.Channel, source.Timing, this, vad, _options, _timeProvider, _origin100ns,
                dump, stored);
        }
        catch
        {
            vad.Dispose();
            dump?.Dispose();
            stored?.Dispose();
            throw;
        }
    }

    private void StartWorkers()
    {
        // A single recognition worker serves every channel. Its callbacks publish utterances,
        // report faults and report per-utterance audio failures as warnings.
        _stt = new SttWorker(
            _engine.Recognizer,
            _options.Queues.SttQueueCapacity,
            _timeProvider,
            _origin100ns,
            _live,
            PublishUtterance,
            ((ISessionHost)this).Fault,
            _options.UtteranceAudio,
            OnUtteranceAudioFailed,
            _abortCts.Token);
        _stt.Start();
        foreach (var worker in _channelWorkers)
            worker.Start(_abortCts.Token);
        var period = _options.Timeline.IdleTimerPeriod;
        // The first tick comes after one period and the timer then repeats at that period;
        // ValidateOptions requires the period to be positive.
        _timer = _timeProvider.CreateTimer(OnTimer, null, period, period);
    }

    private async Task StartSourcesAsync(CancellationToken cancellationToken)
    {
        for (var i = 0; i < _sources.Length; i++)
        {
            _startedSources = i + 1;
            // Worker i was built from source i, so each source feeds its own channel worker.
            await _sources[i].StartAsync(_channelWorkers[i], cancellationToken).ConfigureAwait(false);
        }
    }

    private void CompleteStart()
    {
        // While the state is Starting, ISessionHost.Fault does not begin a stop, so a fault raised
        // during startup is surfaced here. Throwing sends it to FailStartAsync.
        var startupFault = Volatile.Read(ref _fault);
        if (startupFault is not null)
            throw new InvalidOperationException("Сбой конвейера во время запуска сессии.", startupFault);

        lock (_gate)
            SetStateLocked(SessionState.Running, null);
    }

    private async Task FailStartAsync(Exception ex)
    {
        // Keeps a fault recorded earlier, such as the startup fault that CompleteStart wraps.
        Interlocked.CompareExchange(ref _fault, ex, null);
        LogStartFailed(_logger, ex);
        // Workers are cancelled before teardown, so the drain does not wait for work from a start
        // that failed.
        await _abortCts.CancelAsync().ConfigureAwait(false);
        // Teardown sees the recorded fault, skips the Stopping state and finishes as Faulted.
        await BeginStop(null).ConfigureAwait(false);
    }

    private ChannelAudioDump? TryCreateDump(AudioChannelKind channel)
    {
        var directory = _options.AudioDumpDirectory;
        // A null or empty directory turns dumps off for every channel.
        if (string.IsNullOrEmpty(directory)) return null;
        try
        {
            Directory.CreateDirectory(directory);
            // The Microphone channel writes mic.wav and every other channel writes loopback.wav.
            var name = channel == AudioChannelKind.Microphone ? "mic.wav" : "loopback.wav";
            return new ChannelAudioDump(Path.Combine(directory, name), _openDumpStream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            PublishWarning(PipelineWarningCode.OutputWriteFailed, channel,
                $"Не удалось создать файл дампа аудио: {ex.Message}");
            return null;
        }
    }

    private OggOpusWriter? TryCreateStoredAudio(AudioChannelKind channel)
    {
        var directory = _options.StoredAudioDirectory;
        if (string.IsNullOrEmpty(directory)) return null;
        try
        {
            Directory.CreateDirectory(directory);
            return new OggOpusWriter(
                Path.Combine(directory, StoredAudioFormat.FileName(channel)),
                _openStoredAudioStream);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            PublishWarning(PipelineWarningCode.StoredAudioFailed, channel,
                $"Звук канала не записывается: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// CreateNew throws IOException if the file already exists. The dump opener below uses Create,
    /// which truncates an existing file instead.
    /// </summary>
    private static FileStream OpenStoredAudioFile(string path) =>
        new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize: 4096);

    private static FileStream OpenDumpFile(string path) =>
        new(path, FileMode.Create, FileAccess.Write, FileShare.Read);

    internal static void ValidateSources(IReadOnlyList<IAudioSource> sources)
    {
        // One or two sources are allowed. Channels must be distinct and all sources must share one
        // Timing, so there is at most one source per channel.
        if (sources.Count is 0 or > 2)
            throw new ArgumentException("Сессии нужен 1 или 2 источника.", nameof(sources));
        if (sources.Any(static source => source is null))
            throw new ArgumentException("Источник не может быть null.", nameof(sources));
        if (sources.Select(static source => source.Channel).Distinct().Count() != sources.Count)
            throw new ArgumentException("Каналы источников должны различаться.", nameof(sources));
        if (sources.Select(static source => source.Timing).Distinct().Count() != 1)
        {
            throw new ArgumentException(
                "Все источники сессии должны иметь одинаковый Timing (Live или Virtual).",
                nameof(sources));
        }
    }

    private static void ValidateOptions(TranscriptionSessionOptions options)
    {
        // Both queue capacities must be at least 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Queues.CaptureQueueCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Queues.SttQueueCapacity, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(
            options.Timeline.IdleTimerPeriod, TimeSpan.Zero);
    }
    /// <summary>Поток событий сессии порядка публикации, одноразовый: второй вызов — <see cref="InvalidOperationException"/>.</summary>
    public IAsyncEnumerable<TranscriptEvent> ReadEventsAsync(CancellationToken cancellationToken)
    {
        // Enforces the SingleReader promise given to the channel: only the first caller gets the
        // stream.
        if (Interlocked.Exchange(ref _eventsRead, 1) != 0)
            throw new InvalidOperationException("Поток событий сессии читает один потребитель.");
        // The sequence ends once FinishLocked completes the writer and the buffered events have
        // been read.
        return _events.Reader.ReadAllAsync(cancellationToken);
    }

    /// <summary>Потокобезопасный снимок метрик каналов, очередей и распознавания.</summary>
    public SessionMetrics GetMetrics()
    {
        // Volatile reads, because metrics may be requested from any thread while StartAsync is
        // still assigning these fields.
        var stt = Volatile.Read(ref _stt);
        var workers = Volatile.Read(ref _channelWorkers);
        // Before the workers exist, each source is reported as Starting with fixed placeholder
        // values.
        var channels = workers.Length != 0
            ? workers.Select(static worker => worker.Snapshot()).ToArray()
            : _sources.Select(static source => new ChannelMetrics(
                source.Channel, new AudioSourceStatus(AudioSourceState.Starting), TimeSpan.Zero,
                0, 0, 0, 0, -120.0, 0, 0)).ToArray();
        // Without a recognition worker the latency percentiles stay null.
        var latency = stt?.Latency.Snapshot();
        return new SessionMetrics(
            State,
            GetElapsed(),
            channels,
            stt?.QueueLength ?? 0,
            stt?.QueuedAudio ?? TimeSpan.Zero,
            stt?.RealTimeFactor ?? 0,
            stt?.UtterancesPublished ?? 0,
            stt?.EmptyResults ?? 0,
            stt?.DroppedSegments ?? 0,
            latency?.P50,
            latency?.P95,
            latency?.Max);
    }

    bool ISessionHost.AcceptsAudio
    {
        get
        {
            var state = State;
            // Audio is accepted only while Starting or Running; once teardown begins, workers are
            // told to stop taking audio.
            return state is SessionState.Starting or SessionState.Running;
        }
    }

    void ISessionHost.PublishStatus(AudioChannelKind channel, AudioSourceStatus status)
    {
        lock (_gate)
        {
            // After the final transition no event may follow the closing state change, so late
            // status reports are dropped.
            if (_eventsClosed) return;
            _events.Writer.TryWrite(new ChannelStatusChanged(GetElapsed(), channel, status));
        }
    }

    bool ISessionHost.PublishWarning(PipelineWarningCode code, AudioChannelKind? channel, string message) =>
        PublishWarning(code, channel, message);

    /// <summary>
    /// The recognition worker is created in StartWorkers before any channel worker starts, which is
    /// why the null-forgiving operator is used here.
    /// </summary>
    void ISessionHost.EnqueueSegment(SpeechSegment segment) => _stt!.Enqueue(segment);

    ValueTask ISessionHost.EnqueueSegmentAsync(SpeechSegment segment, CancellationToken cancellationToken) =>
        _stt!.EnqueueAsync(segment, cancellationToken);

    void ISessionHost.OnChannelCompleted(AudioChannelKind channel, Exception? error)
    {
        LogChannelCompleted(_logger, channel, error is null ? "ok" : error.GetType().Name);
        // When this count reaches the number of sources, MaybeAutoStop can begin a stop.
        Interlocked.Increment(ref _completedSources);
        MaybeAutoStop();
    }

    void ISessionHost.Fault(Exception exception)
    {
        // Only the first fault cancels the workers and begins a stop; later faults return here
        // without being logged.
        if (Interlocked.CompareExchange(ref _fault, exception, null) is not null) return;
        LogFaulted(_logger, exception);
        // The cancel and the stop run on the thread pool, so cancellation callbacks do not run
        // inline on the thread of the faulting worker.
        _ = Task.Run(() =>
        {
            // The session may already have been disposed, which has disposed _abortCts.
            try { _abortCts.Cancel(); }
            catch (ObjectDisposedException) { }
            // A stop is begun only from Running. During Starting, CompleteStart picks the fault
            // up. During Stopping, the teardown already running reads _fault when it finishes.
            if (State == SessionState.Running) _ = BeginStop(null);
        });
    }

    private bool PublishWarning(PipelineWarningCode code, AudioChannelKind? channel, string message)
    {
        // The rate limiter runs before the lock. A false result means the warning was suppressed
        // or the stream was closed, and ReportSttBacklogIfAny relies on it so that unreported
        // drops roll over to a later warning.
        if (!_warnings.TryAcquire(code, channel)) return false;
        lock (_gate)
        {
            if (_eventsClosed) return false;
            _events.Writer.TryWrite(new PipelineWarning(GetElapsed(), code, channel, message));
        }

        // Logging happens outside _gate and only for warnings that were actually published.
        LogWarning(_logger, code, channel);
        return true;
    }

    private void OnUtteranceAudioFailed(AudioChannelKind channel, string message) =>
        PublishWarning(PipelineWarningCode.DiarizationAudioFailed, channel, message);

    private void PublishUtterance(Utterance utterance)
    {
        lock (_gate)
        {
            if (_eventsClosed) return;
            _events.Writer.TryWrite(
                new UtteranceRecognized(GetElapsed(), utterance));
        }
    }
    /// <summary>Переводит автомат состояний: только вперёд. Под <c>_gate</c>.</summary>
    private void SetStateLocked(SessionState state, string? reason)
    {
        // The write is volatile so that lock-free readers of State see the new value.
        Volatile.Write(ref _stateValue, (int)state);
        // After the stream is closed the transition is still stored and logged, but no event is
        // written.
        if (!_eventsClosed)
        {
            _events.Writer.TryWrite(new SessionStateChanged(GetElapsed(), state, reason));
        }

        LogStateChanged(_logger, state);
    }

    /// <summary>Финальный переход, один раз: публикует результат ожиданию остановки и закрывает поток событий после буферизованных. Под <c>_gate</c>.</summary>
    private void FinishLocked(Exception? fault, string? reason)
    {
        // Makes the final transition happen only once, even if it is reached from both StopAsync's
        // early path and teardown.
        if (_eventsClosed) return;
        // The end time is frozen only for a session that was started, so a session stopped
        // straight from Created reports zero elapsed.
        if (_hasStart)
        {
            _endTimestamp = _timeProvider.GetTimestamp();
            _hasEnd = true;
        }
        // For a faulted session the fault's message replaces the stop reason.
        SetStateLocked(fault is null ? SessionState.Stopped : SessionState.Faulted,
            fault is null ? reason : fault.Message);
        _eventsClosed = true;
        // TryComplete still lets the reader drain the events already buffered before its
        // enumeration ends.
        _events.Writer.TryComplete();
        if (fault is null) _completion.TrySetResult();
        else _completion.TrySetException(fault);
    }

    /// <summary>Длительность сессии: замороженный итог после остановки. Под <c>_gate</c> или из таймера.</summary>
    private TimeSpan GetElapsed()
    {
        if (!_hasStart) return TimeSpan.Zero;
        // Once the session has stopped, elapsed time is fixed: a start at t0 and an end at t0+5 s
        // give 5 s however late it is read.
        return _hasEnd
            ? _timeProvider.GetElapsedTime(_startTimestamp, _endTimestamp)
            : _timeProvider.GetElapsedTime(_startTimestamp);
    }

    private void OnTimer(object? state)
    {
        // If a previous tick is still running this one is skipped; ticks are never queued.
        if (Interlocked.CompareExchange(ref _timerBusy, 1, 0) != 0) return;
        try
        {
            // The session stops ticking work as soon as teardown begins, even before the timer is
            // disposed.
            if (!((ISessionHost)this).AcceptsAudio) return;
            var now = AudioTimestamp.Now(_timeProvider);
            foreach (var worker in _channelWorkers)
            {
                // Each tick passes the current audio time to every channel worker and then flushes
                // that worker's overflow warning.
                worker.OnTimerTick(now, _options.Timeline);
                worker.ReportOverflowIfAny();
            }

            ReportSttBacklogIfAny();
        }
        catch (Exception ex)
        {
            // A failed tick is logged and the timer keeps running; it does not fault the session.
            LogTimerFailed(_logger, ex);
        }
        finally
        {
            Volatile.Write(ref _timerBusy, 0);
        }
    }

    private void ReportSttBacklogIfAny()
    {
        var stt = _stt;
        if (stt is null) return;
        var dropped = stt.DroppedSegments;
        var droppedSamples = stt.DroppedSamples;
        // If the worker has dropped 7 segments and 4 were already reported, this warning reports
        // 3. The audio length comes from the same difference in dropped samples.
        var newSegments = dropped - _reportedDroppedSegments;
        if (newSegments <= 0) return;
        var lag = AudioTimestamp.ToTime(droppedSamples - _reportedDroppedSamples);
        if (PublishWarning(PipelineWarningCode.SttBacklogDropped, null,
            $"Распознавание не успевает: отброшено фрагментов — {newSegments} " +
            $"({lag.TotalSeconds:F1} с аудио)."))
        {
            // The reported totals advance only when the warning gets through, so drops hidden by
            // the rate limiter are counted in the next warning that is published.
            _reportedDroppedSegments = dropped;
            _reportedDroppedSamples = droppedSamples;
        }
    }

    private void MaybeAutoStop()
    {
        // A stop begins only when every source has completed and the session is Running. Before
        // Running, StartAsync makes the same check after it finishes.
        if (Volatile.Read(ref _completedSources) == _sources.Length &&
            State == SessionState.Running)
        {
            // endOfInput gives Virtual sessions an unbounded drain, so input that ended on its own
            // is fully recognized.
            _ = BeginStop("Все источники завершили работу.", endOfInput: true);
        }
    }

    // Сигнатуры CA1848-обёрток — как у методов класса.
    [LoggerMessage(Level = LogLevel.Information, Message = "Сессия: состояние {State}")]
    private static partial void LogStateChanged(ILogger logger, SessionState state);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Предупреждение конвейера {Code} (канал {Channel})")]
    private static partial void LogWarning(ILogger logger, PipelineWarningCode code, AudioChannelKind? channel);

    [LoggerMessage(Level = LogLevel.Error, Message = "Сбой сессии")]
    private static partial void LogFaulted(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Не удалось запустить сессию")]
    private static partial void LogStartFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Источник {Channel} не остановился штатно")]
    private static partial void LogSourceStopFailed(ILogger logger, AudioChannelKind channel, Exception exception);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Источник {Channel} завершил работу: {Outcome}")]
    private static partial void LogChannelCompleted(ILogger logger, AudioChannelKind channel, string outcome);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Сбой таймера сессии")]
    private static partial void LogTimerFailed(ILogger logger, Exception exception);

    /// <summary>Останавливает источник, дренирует конвейер, освобождает нативное.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // A session that was never started finishes at once as Stopped. Setting _stopTask
            // makes any later BeginStop return a completed task.
            if (State == SessionState.Created)
            {
                _stopTask = Task.CompletedTask;
                FinishLocked(null, null);
                return;
            }
        }

        // Waits for an in-flight start to settle; a failed start will already have begun the
        // teardown that BeginStop then joins.
        if (State == SessionState.Starting)
            await _startFinished.Task.ConfigureAwait(false);

        // Cancelling the token does not cancel the stop. It cuts the drain short, so queued
        // segments may go unrecognized.
        using var registration = cancellationToken.Register(static state => ((TranscriptionSession)state!).AbortDrain(), this);
        // An explicit stop replaces the unbounded end-of-input grace with StopDrainTimeout.
        ArmDrainTimeout();
        // Joins the shared teardown task if a fault, an auto-stop or a failed start has already
        // created it.
        await BeginStop(null).ConfigureAwait(false);
    }

    /// <summary>Идемпотентное освобождение: прерывает дренаж и ждёт полной остановки конвейера.</summary>
    public ValueTask DisposeAsync()
    {
        // The first call starts the core disposal and every later call returns the same task.
        lock (_disposeGate) _disposeTask ??= DisposeCoreAsync();
        return new ValueTask(_disposeTask);
    }

    private async Task DisposeCoreAsync()
    {
        // The token is already cancelled, so StopAsync's Register runs AbortDrain at once and
        // disposal does not wait for queued speech to be recognized.
        using var cancelled = new CancellationTokenSource();
        await cancelled.CancelAsync().ConfigureAwait(false);
        await StopAsync(cancelled.Token).ConfigureAwait(false);
        // These sources are disposed only after teardown has finished with them; late callbacks
        // catch ObjectDisposedException.
        _abortCts.Dispose();
        _drainCts.Dispose();
    }

    /// <summary>Снимает бесконечность грейса: взводит обычный конечный <see cref="CancellationTokenSource.CancelAfter(TimeSpan)"/>.</summary>
    private void ArmDrainTimeout()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            // Does nothing unless the grace is currently unbounded, so repeated StopAsync calls do
            // not restart the timeout.
            if (!_drainUnbounded) return;
            _drainUnbounded = false;
            // If the drain has not started yet this is null. FinishWorkersAsync then reads the
            // cleared flag under _gate and uses the finite timeout directly.
            cts = _drainTimeoutCts;
        }
        // The timeout counts from now. A drain that has already finished has disposed its source,
        // hence the catch.
        try { cts?.CancelAfter(_options.StopDrainTimeout); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Аварийное прерывание дренажа: срабатывает источник грейса и распознавателя.</summary>
    private void AbortDrain()
    {
        // Cancelling _drainCts calls the recognition worker's AbortDrain through the registration
        // made in FinishWorkersAsync.
        try { _drainCts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private Task BeginStop(string? reason, bool endOfInput = false)
    {
        lock (_gate)
        {
            if (_stopTask is null)
            {
                // The unbounded grace applies only to a Virtual session whose input has ended;
                // Live sessions and every other stop get the finite timeout.
                _drainUnbounded = endOfInput && !_live;
                // Teardown runs on the thread pool, so the caller does not run it inline while
                // holding _gate.
                _stopTask = Task.Run(() => TeardownAsync(reason));
            }

            return _stopTask;
        }
    }

    private async Task TeardownAsync(string? reason)
    {
        // Taken before teardown; a fault recorded later is picked up by FinalizeNativeObjects.
        var fault = Volatile.Read(ref _fault);
        try
        {
            // The session passes through Stopping only on a clean stop from Running. A faulted or
            // failed start goes straight to Faulted.
            if (fault is null && State == SessionState.Running)
            {
                lock (_gate)
                    SetStateLocked(SessionState.Stopping, reason);
            }

            // Sources stop first so no new audio arrives, then the timer stops ticking, and only
            // then are the queues drained.
            await StopSourcesAsync().ConfigureAwait(false);
            await DisposeTimerAsync().ConfigureAwait(false);
            await FinishWorkersAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A teardown failure becomes the session's fault unless an earlier fault is already
            // recorded.
            fault ??= ex;
            Interlocked.CompareExchange(ref _fault, ex, null);
            LogFaulted(_logger, ex);
        }
        finally
        {
            // Native objects are freed even when stopping or draining threw.
            fault = FinalizeNativeObjects(fault);
        }

        lock (_gate)
            FinishLocked(fault, reason);
    }

    private async Task StopSourcesAsync()
    {
        // Only sources whose StartAsync was entered are stopped; the count is read volatile
        // because a failed start may have stopped early.
        for (var i = 0; i < Volatile.Read(ref _startedSources); i++)
        {
            try
            {
                // Stopping a source cannot be cancelled. A source that fails to stop is logged and
                // the loop moves on to the next one.
                await _sources[i].StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogSourceStopFailed(_logger, _sources[i].Channel, ex);
            }
        }
    }

    private async Task DisposeTimerAsync()
    {
        if (_timer is { } timer)
            await timer.DisposeAsync().ConfigureAwait(false);
    }

    private async Task FinishWorkersAsync()
    {
        var stt = _stt;
        CancellationTokenSource drainTimeout;
        lock (_gate)
        {
            // An unbounded end-of-input grace uses an infinite timeout until ArmDrainTimeout
            // shortens it.
            var timeout = _drainUnbounded ? Timeout.InfiniteTimeSpan : _options.StopDrainTimeout;
            drainTimeout = _drainTimeoutCts = new CancellationTokenSource(timeout, _timeProvider);
        }

        using (drainTimeout)
        {
            // The chain runs timeout expiry, then AbortDrain, then _drainCts, then the recognition
            // worker's AbortDrain.
            using var timeoutRegistration = drainTimeout.Token.Register(
                static state => ((TranscriptionSession)state!).AbortDrain(), this);
            // With no recognition worker the default registration is used, and disposing it does
            // nothing.
            using var sttRegistration = stt is not null
                ? _drainCts.Token.Register(static state => ((SttWorker)state!).AbortDrain(), stt)
                : default;

            // Channel queues are completed and awaited before the recognizer is completed, because
            // channel workers can still enqueue their last segments until they finish.
            foreach (var worker in _channelWorkers) worker.CompleteQueue();
            await Task.WhenAll(_channelWorkers.Select(static worker => worker.Finished)).ConfigureAwait(false);

            if (stt is null) return;
            stt.Complete();
            await stt.Finished.ConfigureAwait(false);
        }
    }

    private Exception? FinalizeNativeObjects(Exception? fault)
    {
        try
        {
            foreach (var worker in _channelWorkers) worker.Dispose();
            // The final warnings are published only on a clean stop; a faulted session skips them.
            if (fault is null && Volatile.Read(ref _fault) is null)
                FlushFinalWarnings();
            // The engine lease is released last, after every worker that uses it has been
            // disposed.
            _engineLease?.Dispose();
        }
        catch (Exception ex)
        {
            LogFaulted(_logger, ex);
            // An earlier fault takes precedence over a failure that happens while freeing.
            return fault ?? ex;
        }

        // Picks up a fault reported by a worker while teardown was running, so the session
        // finishes Faulted.
        return fault ?? Volatile.Read(ref _fault);
    }

    /// <summary>Предупреждения, томившиеся в лимитере (повторы за N секунд), и усечённый грейс.</summary>
    private void FlushFinalWarnings()
    {
        // Flushes drop counts that the rate limiter held back during the session, then reports the
        // segments left unrecognized when the drain was cut short.
        foreach (var worker in _channelWorkers) worker.ReportOverflowIfAny();
        ReportSttBacklogIfAny();
        var aborted = _stt?.AbortedSegments ?? 0;
        if (aborted > 0)
        {
            PublishWarning(PipelineWarningCode.StopDrainIncomplete, null,
                $"Остановка до конца распознавания: не обработано фрагментов — {aborted}.");
        }
    }
}
