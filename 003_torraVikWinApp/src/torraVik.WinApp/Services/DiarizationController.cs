/*
 * Queues speaker-diarization runs per session and runs them one at a time on a background loop
 * that hands each run to an external worker runner. User requests (every kind but Background) wait
 * in a FIFO queue that is served before background entries, and background entries run only while
 * no hold bit is set. Per-session state lives in a dictionary, and each change is also queued for
 * UI subscribers. Enqueue, cancel and hold calls change shared state under one lock. The loop
 * takes the next session under that lock, waits for a heavy-work slot, runs the worker outside the
 * lock, then records the outcome under the lock again.
 */
using Microsoft.Data.Sqlite;

using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Контроллер очереди разметки. Мутирующие обращения к состоянию сериализует один <see cref="_gate"/>.
/// </summary>
public sealed class DiarizationController : IAsyncDisposable
{
    /// <summary>
    /// Lock object for every mutable field below; EnterGate and the plain lock statements both take
    /// this same monitor.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last known state per session id; entries are only added or overwritten, through Set.
    /// </summary>
    private readonly Dictionary<long, DiarizationRunState> _states = [];
    /// <summary>
    /// User-requested runs in arrival order, always taken before any background entry.
    /// </summary>
    private readonly Queue<long> _urgent = [];
    /// <summary>
    /// A list rather than a queue so a queued id can be removed from the middle and an interrupted
    /// run can be put back at index 0.
    /// </summary>
    private readonly List<long> _background = [];
    private readonly IDiarizationWorkerRunner _runner;
    private readonly string _storeRoot;
    private readonly string _modelsRoot;
    private readonly UiEventQueue _ui;
    private readonly ILogger<DiarizationController> _logger;
    /// <summary>
    /// The fields from here to _currentRequeue describe the run the loop currently owns; they are
    /// set together when a session is taken and cleared when its result is stored.
    /// </summary>
    private CancellationTokenSource? _currentCancel;
    private Task _loop = Task.CompletedTask;
    private long? _currentId;
    /// <summary>
    /// Set by a cancel or a hold; after the worker returns it decides whether a Killed outcome
    /// counts as Interrupted or Failed.
    /// </summary>
    private bool _currentCancelRequested;
    private DiarizationRequestKind _currentRequest;
    private int? _currentSpeakers;
    private SpeakerNamePolicy _currentSpeakerNames;
    private DiarizationChannelTarget _currentChannel = DiarizationChannelTarget.Loopback;
    /// <summary>
    /// True only when a hold interrupted a background run, which tells the loop to put the session
    /// back at the head of the background list.
    /// </summary>
    private bool _currentRequeue;
    /// <summary>
    /// Bit mask with bit (1 &lt;&lt; hold value) for each active BackgroundHold; any set bit blocks
    /// background runs but not urgent ones.
    /// </summary>
    private int _holds;
    private readonly HeavyWorkGate _slot;
    /// <summary>
    /// Prevents a second loop from starting; only the loop clears it, in the same locked step where
    /// it finds nothing left to run.
    /// </summary>
    private bool _loopRunning;
    /// <summary>
    /// Completed once the current run's result is stored, so CancelAsync can wait for that run
    /// alone rather than the whole loop.
    /// </summary>
    private TaskCompletionSource? _currentDone;
    private bool _disposed;
    private bool _exiting;
    /// <summary>
    /// Upper bound on how long the cancel methods wait; after it they return even if the run has
    /// not finished.
    /// </summary>
    public static readonly TimeSpan CancelAllTimeout = TimeSpan.FromSeconds(6);

    public DiarizationController(
        IDiarizationWorkerRunner runner,
        string storeRoot,
        string modelsRoot,
        UiPoster post,
        ILogger<DiarizationController> logger,
        HeavyWorkGate? gate = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _storeRoot = storeRoot;
        _modelsRoot = modelsRoot;
        _ui = new UiEventQueue(post, logger);
        _logger = logger;
        // Without a gate argument the controller builds its own HeavyWorkGate with a no-op logger.
        _slot = gate ?? new HeavyWorkGate(post, Microsoft.Extensions.Logging.Abstractions.NullLogger<HeavyWorkGate>.Instance);
    }

    /// <summary>
    /// Все мутирующие обращения к состоянию контроллера: таймерный/UI вход (Enqueue,
    /// Cancel*, SetRecordingActive) и рабочий цикл. В том числе формирование аргументов и
    /// чтение текущей параметризации после ConfigureAwait(false) рабочего цикла — иначе
    /// смена параметров на UI во время формирования дала бы смешение старых и новых значений.
    /// </summary>
    private GateScope EnterGate() => new(_gate, _ui);

    /// <summary>
    /// Monitor.IsEntered is per thread, so this is true only while the calling thread itself holds
    /// the lock.
    /// </summary>
    internal bool GateHeldByCurrentThread => Monitor.IsEntered(_gate);

    /// <summary>
    /// true после начала выхода. Читается под gate.
    /// </summary>
    public bool IsExiting { get { lock (_gate) return _exiting; } }

    /// <summary>
    /// Nothing resets this flag; once set, Enqueue ignores requests, no new loop starts and
    /// interrupted background runs are not requeued.
    /// </summary>
    public void BeginExit() { lock (_gate) _exiting = true; }

    /// <summary>
    /// Counts background entries even while holds block them, unlike HasRunnableWork, which ignores
    /// held background entries.
    /// </summary>
    public bool IsBusy { get { lock (_gate) return _currentId.HasValue || _urgent.Count > 0 || _background.Count > 0; } }
    public bool HasRunnableWork { get { lock (_gate) return _currentId.HasValue || HasRunnableLocked(); } }
    public bool IsBusyWithUserRuns { get { lock (_gate) return _urgent.Count > 0 || (_currentId.HasValue && IsUrgent(_currentRequest)); } }

    /// <summary>
    /// Активные или ожидающие пользовательские запуски есть, и все они — разметка заново.
    /// </summary>
    public bool UserRunsAreRedoOnly
    {
        // Stops at the first active or queued user run that is not Redo; the seen flag makes the
        // case with no user runs return false. Example: a current Redo plus a queued
        // AfterRecording gives false.
        get
        {
            lock (_gate)
            {
                var seen = false;
                if (_currentId.HasValue && IsUrgent(_currentRequest))
                {
                    if (_currentRequest != DiarizationRequestKind.Redo) return false;
                    seen = true;
                }
                foreach (var id in _urgent)
                {
                    if (RequestOf(id) != DiarizationRequestKind.Redo) return false;
                    seen = true;
                }
                return seen;
            }
        }
    }

    public bool RedoRunsResetNames
    {
        get
        {
            lock (_gate)
            {
                // A current background run cannot match here, because Redo is always urgent.
                if (_currentId.HasValue
                    && _currentRequest == DiarizationRequestKind.Redo
                    && _currentSpeakerNames == SpeakerNamePolicy.Reset)
                    return true;
                return _urgent.Any(id => RequestOf(id) == DiarizationRequestKind.Redo
                    && SpeakerNamesOf(id) == SpeakerNamePolicy.Reset);
            }
        }
    }

    public int? CurrentPercent
    {
        get
        {
            // Null when idle, or when the current state has no percent, which only Embeddings
            // progress supplies.
            lock (_gate) return _currentId.HasValue
                && _states.TryGetValue(_currentId.Value, out var s) ? s.Percent : null;
        }
    }

    public DiarizationRunState GetState(long sessionId)
    {
        // An unknown session gives the default value of DiarizationRunState.
        lock (_gate)
            return _states.GetValueOrDefault(sessionId);
    }

    /// <summary>
    /// Raised through the UI event queue rather than inline on the thread that changed the state.
    /// </summary>
    public event Action<long, DiarizationRunState>? StateChanged;

    public void Enqueue(long sessionId, DiarizationRequestKind kind = DiarizationRequestKind.AfterRecording,
        int? speakers = null, SpeakerNamePolicy speakerNames = SpeakerNamePolicy.Keep,
        DiarizationChannelTarget channel = DiarizationChannelTarget.Loopback)
    {
        // These checks run before the lock, so invalid arguments throw even after exit or
        // disposal.
        if (speakers is not null && kind != DiarizationRequestKind.Redo)
            throw new ArgumentException("Число собеседников задаётся только для разметки заново.", nameof(speakers));
        if (speakerNames != SpeakerNamePolicy.Keep && kind != DiarizationRequestKind.Redo)
            throw new ArgumentException("Сброс имён задаётся только для разметки заново.", nameof(speakerNames));
        // A null count passes this pattern; only a given count outside 1 to 32 throws.
        if (speakers is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(speakers), speakers,
                $"Число собеседников должно быть в диапазоне 1…{32}.");
        using (EnterGate())
        {
            // A post-exit/disposed controller must not leave an unsupervised pending start.
            if (_disposed || _exiting) return;
            if (_states.TryGetValue(sessionId, out var old))
            {
                // A running or current session is never queued a second time.
                if (old.Kind == DiarizationRunKind.Running || _currentId == sessionId) return;
                if (old.Kind == DiarizationRunKind.Queued)
                {
                    // An already queued session is only upgraded, from background to urgent; any
                    // other repeat request is dropped along with its parameters. Example: session
                    // 5 queued as Background, then Enqueue(5, Redo, speakers: 3) moves 5 to the
                    // urgent queue with 3 speakers.
                    var currentUrgent = IsUrgent(kind);
                    var oldUrgent = IsUrgent(old.Request);
                    if (currentUrgent && !oldUrgent)
                    {
                        _background.Remove(sessionId);
                        _urgent.Enqueue(sessionId);
                        Set(sessionId, old with
                        {
                            Request = kind,
                            Speakers = speakers,
                            SpeakerNames = speakerNames,
                            Channel = channel
                        });
                        LogRedoRequested(sessionId, kind, speakers, speakerNames, channel);
                        StartLoopIfRunnableLocked();
                    }
                    return;
                }
            }
            // Reached for new sessions and for sessions whose last run finished, failed or was
            // interrupted, which get a fresh Queued state.
            if (IsUrgent(kind)) _urgent.Enqueue(sessionId);
            else _background.Add(sessionId);
            Set(sessionId, new DiarizationRunState(DiarizationRunKind.Queued) { Request = kind, Speakers = speakers, SpeakerNames = speakerNames, Channel = channel });
            LogRedoRequested(sessionId, kind, speakers, speakerNames, channel);
            StartLoopIfRunnableLocked();
        }
    }

    /// <summary>
    /// Writes a log line only for Scan and Redo requests; the channel is named only when it is not
    /// Loopback.
    /// </summary>
    private void LogRedoRequested(
        long sessionId,
        DiarizationRequestKind kind,
        int? speakers,
        SpeakerNamePolicy speakerNames,
        DiarizationChannelTarget channel)
    {
        if (kind == DiarizationRequestKind.Scan)
        {
            _logger.LogInformation(
                "Разметка сессии #{SessionId}: поиск спорных моментов",
                sessionId);
            return;
        }
        if (kind != DiarizationRequestKind.Redo)
        {
            return;
        }

        var namesTail = speakerNames == SpeakerNamePolicy.Reset
            ? ", имена сбрасываются"
            : string.Empty;
        var channelTail = channel == DiarizationChannelTarget.Loopback
            ? string.Empty
            : $", канал {channel}";
        if (speakers is not null)
        {
            _logger.LogInformation(
                "Разметка сессии #{SessionId}: заново, число собеседников {Speakers}{NamesTail}{ChannelTail}",
                sessionId,
                speakers.Value,
                namesTail,
                channelTail);
        }
        else
        {
            _logger.LogInformation(
                "Разметка сессии #{SessionId}: заново, число собеседников авто{NamesTail}{ChannelTail}",
                sessionId,
                namesTail,
                channelTail);
        }
    }

    public void SetRecordingActive(bool active) =>
        SetBackgroundHold(BackgroundHold.Recording, active);

    /// <summary>
    /// Setting an already set bit or clearing an already clear one returns at once. Clearing the
    /// last hold may start the loop; setting a hold while a background run is current cancels that
    /// run and marks it for requeue.
    /// </summary>
    public void SetBackgroundHold(BackgroundHold hold, bool active)
    {
        CancellationTokenSource? cancel = null;
        lock (_gate)
        {
            var mask = 1 << (int)hold;
            // Compares the current bit with the requested value. Example: hold value 2 gives mask
            // 4; if bit 4 is already set and active is true, nothing changes.
            if (((_holds & mask) != 0) == active) return;
            _holds = active ? _holds | mask : _holds & ~mask;
            if (!active && _holds == 0) StartLoopIfRunnableLocked();
            else if (active && _currentId.HasValue
                && _currentRequest == DiarizationRequestKind.Background
                && !_currentCancelRequested)
            {
                _currentCancelRequested = true; _currentRequeue = true; cancel = _currentCancel;
                _logger.LogInformation("Разметка сессии #{SessionId}: фоновая прервана удержанием {Hold}", _currentId, hold);
            }
        }
        // The returned task is not awaited, so this method returns without waiting for the run to
        // stop.
        if (cancel is not null) cancel.CancelOutsideGateAsync(_logger);
    }

    /// <summary>
    /// A current session is cancelled without requeue and then awaited for up to CancelAllTimeout;
    /// a queued session is dropped and marked Interrupted; any other session is left as it is.
    /// </summary>
    public async Task CancelAsync(long sessionId)
    {
        Task? wait = null;
        CancellationTokenSource? cancel = null;
        using (EnterGate())
        {
            if (_currentId == sessionId)
            {
                _currentCancelRequested = true;
                _currentRequeue = false;
                cancel = _currentCancel;
                wait = _currentDone?.Task;
            }
            else if (RemoveFromQueues(sessionId))
                Set(sessionId, new DiarizationRunState(DiarizationRunKind.Interrupted) { Request = RequestOf(sessionId), Speakers = SpeakersOf(sessionId), SpeakerNames = SpeakerNamesOf(sessionId), Channel = ChannelOf(sessionId) });
        }
        // Cancellation runs after the lock is released, so code registered on the token does not
        // run while the lock is held.
        if (cancel is not null) await cancel.CancelOutsideGateAsync(_logger).ConfigureAwait(false);
        if (wait is not null) await WaitQuietlyAsync(wait, CancelAllTimeout).ConfigureAwait(false);
    }

    public async Task CancelAllAsync()
    {
        CancellationTokenSource? cancel = null;
        Task wait;
        using (EnterGate())
        {
            // Every queued session keeps its request parameters in its Interrupted state before
            // both queues are emptied.
            foreach (var id in _urgent.Concat(_background)) Set(id, new DiarizationRunState(DiarizationRunKind.Interrupted) { Request = RequestOf(id), Speakers = SpeakersOf(id), SpeakerNames = SpeakerNamesOf(id), Channel = ChannelOf(id) });
            _urgent.Clear(); _background.Clear();
            if (_currentId.HasValue)
            {
                _currentCancelRequested = true;
                _currentRequeue = false;
                cancel = _currentCancel;
            }
            // The loop task is captured under the lock; with the queues empty, the loop stops
            // after storing the current result.
            wait = _loop;
        }
        if (cancel is not null)
            await cancel.CancelOutsideGateAsync(_logger).ConfigureAwait(false);
        await WaitQuietlyAsync(wait, CancelAllTimeout).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Both flags are set before cancelling, so the loop does not requeue the interrupted run
        // and no new loop can start while the wait is running.
        BeginExit();
        lock (_gate) _disposed = true;
        await CancelAllAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// AfterRecording, Redo and Scan are all urgent; only Background is not.
    /// </summary>
    private static bool IsUrgent(DiarizationRequestKind kind) => kind != DiarizationRequestKind.Background;

    /// <summary>
    /// These fallbacks match the Enqueue defaults and apply when a session has no stored state.
    /// </summary>
    private DiarizationRequestKind RequestOf(long sessionId) => _states.TryGetValue(sessionId, out var state) ? state.Request : DiarizationRequestKind.AfterRecording;
    private int? SpeakersOf(long sessionId) => _states.TryGetValue(sessionId, out var state) ? state.Speakers : null;
    private SpeakerNamePolicy SpeakerNamesOf(long sessionId) => _states.TryGetValue(sessionId, out var state) ? state.SpeakerNames : SpeakerNamePolicy.Keep;
    private DiarizationChannelTarget ChannelOf(long sessionId) => _states.TryGetValue(sessionId, out var state) ? state.Channel : DiarizationChannelTarget.Loopback;

    /// <summary>
    /// Urgent ids are taken first, even while holds are set; background ids are taken from index 0
    /// only when no hold bit is set.
    /// </summary>
    private bool TryTakeNextLocked(out long sessionId)
    {
        if (_urgent.TryDequeue(out sessionId)) return true;
        if (_holds == 0 && _background.Count > 0)
        {
            sessionId = _background[0]; _background.RemoveAt(0); return true;
        }
        sessionId = 0; return false;
    }

    private bool HasRunnableLocked() => _urgent.Count > 0 || (_holds == 0 && _background.Count > 0);

    private void StartLoopIfRunnableLocked()
    {
        // Keeps at most one loop alive and starts nothing after exit, after disposal, or when only
        // held background work is queued.
        if (_loopRunning || _disposed || _exiting || !HasRunnableLocked()) return;
        _loopRunning = true;
        _loop = Task.Run(RunQueueAsync);
    }

    private async Task RunQueueAsync()
    {
        // Each pass gets a new token source, so cancelling one run cannot affect the next.
        while (true)
        {
            var cancel = new CancellationTokenSource();
            try
            {
                long sessionId;
                DiarizationRequestKind kind;
                int? speakers;
                SpeakerNamePolicy speakerNames;
                DiarizationChannelTarget channel;
                using (EnterGate())
                {
                    // Finding nothing to run and clearing _loopRunning happen in one locked step,
                    // so an Enqueue cannot slip in between and be left without a loop.
                    if (!TryTakeNextLocked(out sessionId)) { _currentId = null; _currentCancel = null; _loopRunning = false; break; }

                    kind = RequestOf(sessionId);
                    speakers = SpeakersOf(sessionId);
                    speakerNames = SpeakerNamesOf(sessionId);
                    channel = ChannelOf(sessionId);
                    _currentId = sessionId;
                    _currentRequest = kind;
                    _currentSpeakers = speakers;
                    _currentSpeakerNames = speakerNames;
                    _currentChannel = channel;
                    _currentCancel = cancel;
                    // Continuations run asynchronously because TrySetResult is called while the
                    // lock is held, and waiters must not resume inline inside it.
                    _currentDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _currentCancelRequested = false;
                    _currentRequeue = false;
                }
                DiarizationRunState result;
                // Any exception from the slot wait or the runner becomes a Failed state with a
                // StartFailed error instead of ending the loop.
                try { result = await RunOneAsync(sessionId, kind, speakers, speakerNames, channel, cancel.Token).ConfigureAwait(false); }
                catch (Exception e)
                {
                    _logger.LogError(e, "Сбой запуска разметки сессии #{SessionId}", sessionId);
                    result = new DiarizationRunState(DiarizationRunKind.Failed, Problem: UiText.Get("CallView_Diarization_Reason_WorkerFailed"))
                    {
                        Outcome = DiarizationWorkerOutcomeKind.Failed,
                        Error = DiarizationWorkerError.StartFailed
                    };
                }
                // Stamps the request parameters onto every result, because RunOneAsync can return
                // a bare Interrupted state without them.
                result = result with { Request = kind, Speakers = speakers, SpeakerNames = speakerNames, Channel = channel };
                using (EnterGate())
                {
                    // The current id is cleared before the result is stored, so late progress
                    // messages for this session are dropped in OnMessage.
                    _currentCancel = null; _currentId = null;
                    var done = _currentDone;
                    Set(sessionId, result);
                    // Only a hold-triggered interruption is requeued, at the head of the
                    // background list. Background requests never carry a speaker count or a name
                    // reset, so the new Queued state keeps just the kind and channel.
                    if (_currentRequeue && result.Kind == DiarizationRunKind.Interrupted && !_exiting && !_disposed)
                    {
                        _background.Insert(0, sessionId);
                        Set(sessionId, new DiarizationRunState(DiarizationRunKind.Queued) { Request = kind, Channel = channel });
                    }
                    _currentRequeue = false;
                    // Called after the result is stored, so a CancelAsync caller sees the final
                    // state once its wait ends.
                    done?.TrySetResult();
                }
            }
            finally { cancel.Dispose(); }
        }
    }

    /// <summary>
    /// The state changes to Running only after a heavy-work slot is granted; cancelling while
    /// waiting for a slot returns a bare Interrupted state. The slot is held until the worker run
    /// ends.
    /// </summary>
    private async Task<DiarizationRunState> RunOneAsync(long sessionId, DiarizationRequestKind kind, int? speakers, SpeakerNamePolicy speakerNames, DiarizationChannelTarget channel, CancellationToken cancellationToken)
    {
        IDisposable slot;
        try
        {
            slot = await _slot.EnterDiarizationAsync(
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new DiarizationRunState(DiarizationRunKind.Interrupted);
        }
        using (slot)
        {
            using (EnterGate())
                Set(sessionId, new DiarizationRunState(DiarizationRunKind.Running) { Request = kind, Speakers = speakers, SpeakerNames = speakerNames, Channel = channel });
            return await RunWorkerAsync(sessionId, kind, speakers, speakerNames, channel, cancellationToken).ConfigureAwait(false);
        }
    }
    private async Task<DiarizationRunState> RunWorkerAsync(
        long sessionId,
        DiarizationRequestKind kind,
        int? speakers,
        SpeakerNamePolicy speakerNames,
        DiarizationChannelTarget channel,
        CancellationToken cancellationToken)
    {
        // Разметка после записи берёт признак mic_diarization сессии.
        if (kind == DiarizationRequestKind.AfterRecording
            && channel == DiarizationChannelTarget.Loopback
            && IsSessionMicDiarizationEnabled(sessionId))
        {
            channel = DiarizationChannelTarget.Microphone;
        }
        var request = new DiarizationWorkerRequest(
            _storeRoot,
            sessionId,
            _modelsRoot,
            Speakers: speakers,
            SpeakerNames: speakerNames,
            ScanOverlaps: kind == DiarizationRequestKind.Scan,
            Channel: channel);
        // Reports reach OnMessage directly on the reporting thread, unlike Progress<T>, which
        // posts to a captured context.
        var progress = new DirectProgress(message => OnMessage(sessionId, message));
        _logger.LogInformation(
            "Разметка сессии #{SessionId}: запуск исполнителя",
            sessionId);
        var outcome = await _runner.RunAsync(
                request,
                progress,
                cancellationToken)
            .ConfigureAwait(false);
        // Replaces the token with a snapshot of whether this controller asked for cancellation, so
        // a Killed worker counts as Interrupted only after a cancel or hold.
        lock (_gate) cancellationToken = _currentCancelRequested
            ? new CancellationToken(canceled: true)
            : CancellationToken.None;
        _logger.LogInformation(
            "Разметка сессии #{SessionId}: исход {Kind}, код выхода {ExitCode}",
            sessionId,
            outcome.Kind,
            outcome.ExitCode);
        // Completed keeps the worker result; Crashed, StartFailed and any other failure map to
        // Failed with a localized reason, and only StartFailed is marked as not started.
        var finished = outcome.Kind == DiarizationWorkerOutcomeKind.Completed
            ? new DiarizationRunState(
                DiarizationRunKind.Finished,
                Result: outcome.Result)
            : outcome.Kind == DiarizationWorkerOutcomeKind.Interrupted
            ? new DiarizationRunState(DiarizationRunKind.Interrupted)
            : outcome.Kind == DiarizationWorkerOutcomeKind.Killed
                ? (cancellationToken.IsCancellationRequested ? new DiarizationRunState(DiarizationRunKind.Interrupted) : Failed("CallView_Diarization_Reason_Killed"))
            : outcome.Kind == DiarizationWorkerOutcomeKind.Crashed
                ? Failed("CallView_Diarization_Reason_Crashed")
            : outcome.Kind == DiarizationWorkerOutcomeKind.StartFailed
                ? Failed("CallView_Diarization_Reason_StartFailed", notStarted: true)
                : Failed(FailureKey(outcome.Failure));
        return finished with { Outcome = outcome.Kind, Error = outcome.Failure?.Error, Channel = channel };
    }

    /// <summary>
    /// Opens the store database read-only; a missing file, a missing row, a NULL value or any error
    /// gives false.
    /// </summary>
    private bool IsSessionMicDiarizationEnabled(long sessionId)
    {
        try
        {
            var databasePath = Path.Combine(_storeRoot, "torraVik.db");
            if (!File.Exists(databasePath)) return false;
            using var connection = new SqliteConnection(
                "Data Source=" + databasePath + ";Mode=ReadOnly");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT mic_diarization FROM sessions WHERE id = $id";
            command.Parameters.AddWithValue("$id", sessionId);
            // SQLite returns integers as long, and a missing row gives null, so any nonzero
            // integer means enabled.
            return command.ExecuteScalar() is long on && on != 0;
        }
        catch (Exception e)
        {
            _logger.LogWarning(
                "Не удалось прочитать признак mic_diarization сессии #{SessionId}: {Error}",
                sessionId, e.Message);
            return false;
        }
    }

    /// <summary>
    /// Problem holds text looked up from the UI text key rather than the key itself.
    /// </summary>
    private static DiarizationRunState Failed(string reasonKey, bool notStarted = false)
        => new(DiarizationRunKind.Failed, Problem: UiText.Get(reasonKey))
        {
            NotStarted = notStarted
        };

    /// <summary>
    /// A null failure or an unlisted error falls back to the generic worker-failed reason.
    /// </summary>
    private static string FailureKey(WorkerFailed? failure)
        => failure?.Error switch
        {
            DiarizationWorkerError.ModelsUnavailable or DiarizationWorkerError.ModelsCorrupted => "CallView_Diarization_Reason_ModelsUnavailable",
            DiarizationWorkerError.AudioMissing => "CallView_Diarization_Reason_AudioMissing",
            DiarizationWorkerError.AudioUnreadable => "CallView_Diarization_Reason_AudioUnreadable",
            DiarizationWorkerError.EngineFailed => "CallView_Diarization_Reason_EngineError",
            _ => "CallView_Diarization_Reason_WorkerFailed"
        };

    /// <summary>
    /// Only WorkerProgress messages change state; other message kinds are ignored.
    /// </summary>
    private void OnMessage(long sessionId, DiarizationWorkerMessage message)
    {
        if (message is not WorkerProgress progress) return;
        // A percent exists only in the Embeddings phase with a positive total, using integer
        // division. Example: 37 of 120 gives 3700 / 120 = 30.
        var percent = progress.Phase == DiarizationPhase.Embeddings && progress.Total > 0
            ? Math.Clamp(progress.Processed * 100 / progress.Total, 0, 100) : (int?)null;
        using (EnterGate())
        {
            // Drops messages that arrive after this session stopped being current.
            if (_currentId != sessionId) return;
            Set(sessionId, new DiarizationRunState(DiarizationRunKind.Running, progress.Phase, percent) { Request = _currentRequest, Speakers = _currentSpeakers, SpeakerNames = _currentSpeakerNames, Channel = _currentChannel });
        }
    }

    /// <summary>
    /// Callers hold the lock; the UI callback captures this state value, so subscribers get the
    /// state as it was set here.
    /// </summary>
    private void Set(long sessionId, DiarizationRunState state)
    {
        _states[sessionId] = state;
        _ui.Add(() => StateChanged?.Invoke(sessionId, state));
    }

    /// <summary>
    /// A Queue has no removal by value, so the urgent queue is rebuilt without the id, keeping the
    /// order of the rest. Returns whether the id was found in either queue.
    /// </summary>
    private bool RemoveFromQueues(long sessionId)
    {
        var removed = _background.Remove(sessionId);
        if (_urgent.Contains(sessionId))
        {
            var rest = _urgent.Where(id => id != sessionId).ToArray();
            _urgent.Clear();
            foreach (var id in rest) _urgent.Enqueue(id);
            removed = true;
        }
        return removed;
    }

    /// <summary>
    /// Swallows the timeout and any failure of the task; a timed-out task keeps running.
    /// </summary>
    private static async Task WaitQuietlyAsync(Task task, TimeSpan timeout)
    {
        try { await task.WaitAsync(timeout).ConfigureAwait(false); } catch (TimeoutException) { } catch (Exception) { }
    }

    /// <summary>
    /// Forwards each report straight to the handler on the caller's thread.
    /// </summary>
    private sealed class DirectProgress(Action<DiarizationWorkerMessage> handler) : IProgress<DiarizationWorkerMessage>
    {
        public void Report(DiarizationWorkerMessage value) => handler(value);
    }
}
