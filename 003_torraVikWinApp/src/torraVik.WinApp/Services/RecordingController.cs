/*
 * Drives one recording through preparation, start, stop and cancellation, moving a shared phase
 * from Idle through Preparing, Starting, Recording and Stopping, then to Completed, Failed or back
 * to Idle. PrepareAsync runs a quick check inline and launches a heavy background part. StartAsync
 * awaits that heavy part and hands the prepared engine and sources to a CallRecording. StopAsync,
 * or the recording finishing on its own, leads to StopCoreAsync, which saves the outcome, releases
 * resources and may queue diarization. Shared fields change under _gate, and a generation counter
 * plus the identity of the heavy task let late continuations see that a newer prepare or a cancel
 * has taken over. Engine and sources have one owner at a time: TakeResourcesLocked clears the
 * fields before anything releases them.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.Core.Models;
using torraVik.Core.Output;
using torraVik.Core.Recording;
using torraVik.Core.Speech;
using torraVik.Core.Transcription;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

/// <summary>
/// Владелец жизненного цикла записи.
///
/// Один экземпляр для вкладки. Страницы лишь подают команды и показывают состояние.
/// Состояние управляется из разных потоков — все изменения под общей блокировкой,
/// наружу события уходят на UI через <see cref="UiEventQueue"/>.
///
/// Подготовка разделена на две части: быстрая (<see cref="PrepareAsync"/>) проверяет хранилище
/// и план диаризации; тяжёлая (<see cref="Prepared"/>) проверяет модели, память и диск,
/// загружает движок и создаёт источники звука.
/// </summary>
public sealed class RecordingController : IAsyncDisposable
{
    private readonly AppStoreHost _store;
    private readonly ModelsState _models;
    private readonly SettingsService _settings;
    private readonly DiarizationController _diarization;
    private readonly OverlapController? _overlaps;
    private readonly RetranscriptionController? _retranscription;
    private readonly IRecordingBackend _backend;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly UiEventQueue _ui;
    private readonly ILogger<RecordingController> _logger;
    private readonly object _gate = new();

    /// <summary>
    /// Written only by SetPhaseLocked inside the gate; volatile so Phase can be read without the
    /// lock.
    /// </summary>
    private volatile RecordingPhase _phase = RecordingPhase.Idle;
    /// <summary>
    /// Bumped by each PrepareAsync; the quick part compares its captured value after awaiting, so a
    /// superseded run returns without touching shared state.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set by CancelAsync or StopAsync during Preparing and cleared by the next PrepareAsync; the
    /// quick part and StartAsync check it before moving on.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Once BeginExit sets this, PrepareAsync and StartAsync return early; nothing here clears it.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Release started under the gate by StartReleaseLocked; a cancel that finds the preparation
    /// already finished by someone else awaits this instead of starting its own.
    /// </summary>
    private Task? _releaseTask;

    /// <summary>
    /// _preparation is the latest visible result: quick first, then heavy, with failure or
    /// cancellation overriding. _prepared is the heavy background task, and its identity marks
    /// which preparation is current.
    /// </summary>
    private PreparationResult? _preparation;
    private Task<PreparationResult>? _prepared;
    /// <summary>
    /// One token cancels both the quick and heavy parts of the current preparation; replaced on
    /// each PrepareAsync.
    /// </summary>
    private CancellationTokenSource? _prepareCancel;
    /// <summary>
    /// Timestamps from _timeProvider; the heavy part turns the first into _prepareDuration, and
    /// OnRunning logs both durations once the session reaches Running.
    /// </summary>
    private long _prepareStartedAt;
    private TimeSpan _prepareDuration;
    private long _startRequestedAt;
    /// <summary>
    /// Null between a new PrepareAsync and the plan built by its quick part, so readers use _plan?.
    /// </summary>
    private DiarizationPlan _plan = null!;

    /// <summary>
    /// Owned here from the heavy part until a release takes them; TakeResourcesLocked clears both
    /// so each is released once.
    /// </summary>
    private ISpeechEngine? _engine;
    private IRecordingSources? _sources;
    /// <summary>
    /// Chosen in the quick part and passed both to the disk check and to CallRecording.
    /// </summary>
    private AudioRetention _audio = AudioRetention.Stored;
    private IReadOnlyList<PipelineWarning> _startupWarnings = Array.Empty<PipelineWarning>();
    /// <summary>
    /// Linked to the caller's token in StartAsync; StopAsync cancels it only when stopping during
    /// Starting.
    /// </summary>
    private CancellationTokenSource? _startCancel;
    /// <summary>
    /// Completes when StartAsync's start attempt ends, whether or not it succeeded; StopCoreAsync
    /// waits on it before reading _recording.
    /// </summary>
    private Task? _startTask;
    private CallRecording? _recording;
    private RecordingEventChannel? _events;
    /// <summary>
    /// Set once per recording by StopAsync so repeated stops share one task; cleared only by
    /// PrepareAsync.
    /// </summary>
    private Task? _stopTask;
    /// <summary>
    /// Outcome of the last stop or failed start; StopCoreAsync falls back to it when a failed start
    /// already tore the recording down.
    /// </summary>
    private RecordingOutcome? _lastOutcome;

    /// <summary>Имя говорящего у микрофона в текущей записи.</summary>
    public string MeName { get; private set; } = UiText.Get("Common_SpeakerMe", null);

    /// <summary>
    /// overlaps and retranscription are optional and only receive recording-active notifications;
    /// the initial multi-speaker flag comes from the current settings.
    /// </summary>
    public RecordingController(AppStoreHost store, ModelsState models, SettingsService settings,
        DiarizationController diarization, IRecordingBackend backend, TimeProvider timeProvider,
        ILoggerFactory loggerFactory, UiPoster post, OverlapController? overlaps = null,
        RetranscriptionController? retranscription = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(diarization);
        ArgumentNullException.ThrowIfNull(backend);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(post);

        _store = store;
        _models = models;
        _settings = settings;
        _diarization = diarization;
        _overlaps = overlaps;
        _retranscription = retranscription;
        _backend = backend;
        _timeProvider = timeProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<RecordingController>();
        // Collects UI callbacks such as PhaseChanged; SetPhaseLocked adds to it while the gate is
        // held.
        _ui = new UiEventQueue(post, _logger);
        MultipleMicSpeakers = settings.Current.Recording.MultipleMicSpeakers;
    }

    /// <summary>
    /// Lock-free reads that may change right after being read, so callers get snapshots.
    /// </summary>
    public RecordingPhase Phase => _phase;
    public int Generation => Volatile.Read(ref _generation);
    public RecordingEventChannel? Events => Volatile.Read(ref _events);
    public CallRecording? Recording => Volatile.Read(ref _recording);
    public PreparationResult? Preparation => Volatile.Read(ref _preparation);
    public RecordingOutcome? LastOutcome => Volatile.Read(ref _lastOutcome);

    /// <summary>
    /// A null MeName setting falls back to the localized default speaker name.
    /// </summary>
    public string ResolveMeName()
        => _settings.Current.Recording.MeName ?? UiText.Get("Common_SpeakerMe", null);

    /// <summary>Несколько говорящих у микрофона; после записи возвращается к значению из настроек.</summary>
    public bool MultipleMicSpeakers { get; set; }

    public event Action<bool>? MultipleMicSpeakersChanged;

    /// <summary>
    /// The change event fires on the caller's thread, not through _ui. The flag is persisted for
    /// the session only when a recording with a session id exists and the store is open.
    /// StopCoreAsync later resets the in-memory flag from settings.
    /// </summary>
    public async Task SetMultipleMicSpeakersAsync(bool enabled, CancellationToken ct = default)
    {
        MultipleMicSpeakers = enabled;
        MultipleMicSpeakersChanged?.Invoke(enabled);
        if (_recording?.SessionId is { } id && _store.Store is { } store)
            await store.SetSessionMicDiarizationAsync(id, enabled, ct).ConfigureAwait(false);
    }

    public event Action<RecordingPhase>? PhaseChanged;

    /// <summary>Сохранение записи идёт дольше обычного.</summary>
    public event Action? SavingIsSlow;

    public Task<PreparationResult>? Prepared => Volatile.Read(ref _prepared);

    /// <summary>
    /// Every block that changes the phase enters the gate through this scope, which pairs _gate
    /// with the UI queue; blocks that never change the phase use a bare lock.
    /// </summary>
    private GateScope EnterGate() => new(_gate, _ui);
    /// <summary>
    /// Optional hooks awaited at fixed points: BeforeHeavyStart between the quick and heavy parts,
    /// AfterCancelRequested before the preparation token is cancelled, and
    /// BeforeCancelTakesResources after the heavy part settles and before the gate is taken to
    /// release resources.
    /// </summary>
    internal Func<Task>? BeforeCancelTakesResources { get; set; }
    internal Func<Task>? AfterCancelRequested { get; set; }
    internal Func<Task>? BeforeHeavyStart { get; set; }

    /// <summary>
    /// After this, PrepareAsync returns a cancelled result without changing the phase, StartAsync
    /// returns at once, and a quick part still running ends Idle.
    /// </summary>
    public void BeginExit()
    {
        using var scope = EnterGate();
        _exiting = true;
    }

    public bool IsExiting { get { lock (_gate) return _exiting; } }

    /// <summary>
    /// GateHeldByCurrentThread reports whether the calling thread holds _gate.
    /// </summary>
    internal UiEventQueue Events_ForTests => _ui;
    internal bool GateHeldByCurrentThread => Monitor.IsEntered(_gate);

    /// <summary>
    /// Быстрая подготовка: состояние хранилища, настройки хранения звука и план диаризации.
    /// Тяжёлая часть запускается в фоне и доступна через <see cref="Prepared"/>.
    /// </summary>
    public async Task<PreparationResult> PrepareAsync()
    {
        CancellationTokenSource cancel;
        int generation;
        using (EnterGate())
        {
            // While exiting nothing is reset, and the phase stays as it is.
            if (_exiting) return CancelledResult();
            // Idle, Completed and Failed allow a new preparation; the four active phases throw.
            if (_phase is RecordingPhase.Preparing or RecordingPhase.Starting
                or RecordingPhase.Recording or RecordingPhase.Stopping)
                throw new InvalidOperationException("Запись уже готовится или идёт.");
            cancel = _prepareCancel = new CancellationTokenSource();
            // A new preparation clears what the last run left behind. This includes _stopTask, so
            // StopAsync can create a fresh stop task, and the previous outcome.
            generation = ++_generation;
            _cancelRequested = false;
            _prepareStartedAt = _timeProvider.GetTimestamp();
            _stopTask = null;
            _startTask = null;
            _releaseTask = null;
            _plan = null!;
            _lastOutcome = null;
            _prepared = null;
            _preparation = null;
            SetPhaseLocked(RecordingPhase.Preparing);
        }

        bool microphone = false, loopback = false;
        PreparationResult quick;
        try
        {
            (microphone, loopback) = _backend.Channels;
            // A store that is not Ready or not open ends preparation as StoreUnavailable with
            // phase Failed, carrying the store's own problem text.
            if (_store.State.Status != AppStoreStatus.Ready || _store.Store is not { } store)
            {
                return Finish(new PreparationResult(PreparationStatus.StoreUnavailable,
                    AudioRetention.Stored, DiarizationMode.None, microphone, loopback, null,
                    _store.State.Problem, []), RecordingPhase.Failed);
            }
            var settings = await store.GetSettingsAsync(cancel.Token).ConfigureAwait(false);
            _audio = AudioRetention.Choose(false, false, settings);
            // The plan depends on whether loopback is available and on the models root; its
            // optional warning becomes the only quick warning.
            var plan = await DiarizationPlan.PrepareAsync(new(false), loopback,
                _models.Root.Path, cancel.Token).ConfigureAwait(false);
            _plan = plan;
            IReadOnlyList<PipelineWarning> warnings = plan.Warning is { } w ? [w] : [];
            quick = new PreparationResult(PreparationStatus.Ready, _audio, plan.Mode,
                microphone, loopback, null, null, warnings);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the quick part returns to Idle; the retention in the result is
            // whatever was chosen so far.
            return Finish(new PreparationResult(PreparationStatus.Cancelled, _audio, DiarizationMode.None,
                microphone, loopback, null, null, []),
                RecordingPhase.Idle);
        }
        catch (SessionStoreException e)
        {
            // Only the error code is logged, while the message goes into the result's problem
            // text.
            _logger.LogWarning("Подготовка записи: хранилище недоступно ({Code})", e.Code);
            return Finish(new PreparationResult(PreparationStatus.StoreUnavailable, _audio, DiarizationMode.None,
                microphone, loopback,
                null, e.Message, []), RecordingPhase.Failed);
        }
        catch (Exception error)
        {
            // Any other failure of the quick part ends as Failed, and only the exception type is
            // logged.
            _logger.LogError("Подготовка записи: непредвиденный сбой быстрой части ({ErrorType})", error.GetType().Name);
            return Finish(new PreparationResult(PreparationStatus.Failed, _audio, DiarizationMode.None,
                microphone, loopback, null,
                error.Message, []), RecordingPhase.Failed);
        }
        var beforeHeavy = BeforeHeavyStart;
        if (beforeHeavy is not null) await beforeHeavy().ConfigureAwait(false);
        using (EnterGate())
        {
            // While this method awaited, another PrepareAsync may have bumped the generation, or a
            // cancel may have moved the phase. The newer owner has then already set the phase, so
            // only a result is returned here.
            if (_generation != generation || _phase != RecordingPhase.Preparing)
                return CancelledResult();
            // A cancel requested during the quick part, before any phase change, still wins: the
            // run ends Idle here instead of starting the heavy part.
            if (_exiting || _cancelRequested || cancel.IsCancellationRequested)
                return Finish(CancelledResult(), RecordingPhase.Idle);
            _preparation = quick;
            // The heavy part runs on the thread pool with the same token, so a cancel stops both
            // parts. The quick result is returned now, and the heavy result is awaited through
            // Prepared or StartAsync.
            _prepared = Task.Run(() => PrepareHeavyAsync(quick, cancel.Token));
        }
        return quick;
    }

    /// <summary>
    /// Тяжёлая часть подготовки: проверка моделей, порог памяти и диска, загрузка движка
    /// и создание источников. При отмене или сбое захваченные ресурсы освобождаются.
    /// </summary>
    private async Task<PreparationResult> PrepareHeavyAsync(PreparationResult quick,
        CancellationToken cancellationToken)
    {
        PreparationResult? result;
        try
        {
            result = await PrepareHeavyCoreAsync(quick, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Resources published before the failure are taken and released, and the result keeps
            // the quick data with a Cancelled or Failed status.
            await ReleaseResourcesAsync().ConfigureAwait(false);
            result = quick with { Status = PreparationStatus.Cancelled };
        }
        catch (Exception error)
        {
            _logger.LogError("Подготовка записи: непредвиденный сбой ({ErrorType})", error.GetType().Name);
            await ReleaseResourcesAsync().ConfigureAwait(false);
            result = quick with { Status = PreparationStatus.Failed, Problem = error.Message };
        }

        lock (_gate)
        {
            // The duration covers both parts since _prepareStartedAt. The result is published only
            // while still Preparing, so a cancel or start that already moved the phase keeps its
            // own result.
            _prepareDuration = _timeProvider.GetElapsedTime(_prepareStartedAt);
            if (_phase == RecordingPhase.Preparing) _preparation = result;
        }
        return result;
    }

    private async Task<PreparationResult> PrepareHeavyCoreAsync(PreparationResult quick,
        CancellationToken cancellationToken)
    {
        // Failed model verification ends as ModelsMissing with the report attached; StartAsync
        // maps that status to Idle, not Failed.
        var report = await _models.VerifyNowAsync(cancellationToken).ConfigureAwait(false);
        if (!report.IsOk)
        {
            _logger.LogWarning("Подготовка записи: модели распознавания не прошли проверку");
            return quick with { Status = PreparationStatus.ModelsMissing, Models = report };
        }

        var warnings = new List<PipelineWarning>();
        // Memory and disk checks only add warnings and never stop preparation; the order is
        // memory, then disk, then the quick part's warnings.
        var memory = LowMemoryCheck.Evaluate(_backend.TotalAvailableMemoryBytes);
        if (memory is not null)
            warnings.Add(memory);
        // The disk check uses free space under the store root, whether audio will be kept, and
        // whether the plan captures audio.
        var disk = LowDiskSpaceCheck.Evaluate(_backend.FreeDiskBytes(_store.RootDirectory),
            _audio.StoreAudio, _plan?.CapturesAudio ?? false);
        if (disk is not null)
            warnings.Add(disk);
        warnings.AddRange(quick.Warnings);

        // Источники создаются только после успешной загрузки движка.
        ISpeechEngine engine;
        try
        {
            engine = await _backend.LoadEngineAsync(report.Models, _loggerFactory, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ModelPathEncodingException error)
        {
            // A model path the native library cannot encode counts as missing models rather than a
            // general failure.
            _logger.LogWarning("Подготовка записи: путь к моделям несовместим с кодировкой нативной библиотеки");
            return quick with { Status = PreparationStatus.ModelsMissing, Models = report, Problem = error.Message };
        }
        catch (SpeechEngineException error)
        {
            _logger.LogWarning("Подготовка записи: движок не загрузился ({ErrorType})", error.GetType().Name);
            return quick with { Status = PreparationStatus.Failed, Models = report, Problem = error.Message };
        }
        // Cancellation that arrived during loading disposes the new engine here, because it is not
        // yet in _engine where the outer release would find it.
        if (cancellationToken.IsCancellationRequested)
        {
            engine.Dispose();
            cancellationToken.ThrowIfCancellationRequested();
        }

        IRecordingSources sources;
        try
        {
            // Sources are built from the current recording settings; if this throws, the engine is
            // disposed and preparation ends as Failed.
            sources = _backend.CreateSources(_settings.Current.Recording, _timeProvider, _loggerFactory);
        }
        catch (Exception error)
        {
            engine.Dispose();
            _logger.LogWarning("Подготовка записи: источники не созданы ({ErrorType})", error.GetType().Name);
            return quick with { Status = PreparationStatus.Failed, Models = report, Problem = error.Message };
        }
        // Engine and sources are published together so a release takes them as a pair.
        lock (_gate)
        {
            _engine = engine;
            _sources = sources;
            _startupWarnings = warnings;
        }

        // These warnings replace the quick list, which they already include.
        return quick with { Status = PreparationStatus.Ready, Models = report, Warnings = warnings };
    }

    /// <summary>Создаёт и запускает запись на подготовленных движке и источниках.</summary>
    private async Task BeginRecordingAsync(PreparationResult heavy, CancellationToken cancellationToken)
    {
        // Called only after a Ready heavy result, so engine and sources are in the fields; they
        // stay there until ReleaseResourcesAsync takes them when the recording ends.
        var engine = _engine!;
        var sources = _sources!;
        var plan = _plan;
        CallRecording? recording = null;
        try
        {
            // Describing channels and the later start run on the thread pool; both observe the
            // linked start token.
            var channels = await Task.Run(() => sources.DescribeAsync(cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            string meName = ResolveMeName();
            // MeName is refreshed for each recording and is used as the microphone speaker name
            // only when the microphone channel was ready.
            MeName = meName;
            var info = new SessionInfo(_timeProvider.GetLocalNow(), AppVersion(), "live",
                engine.RecognizerModelId, engine.VadModelId, channels);
            var options = new CallRecordingOptions
            {
                Info = info, Store = _store.Store!, Audio = _audio, Diarization = plan.Mode,
                MicDiarization = MultipleMicSpeakers,
                MicrophoneSpeakerName = heavy.Microphone ? meName : null, StartupWarnings = _startupWarnings,
            };
            // Creation uses CancellationToken.None, so a stop during creation takes effect at the
            // StartAsync step that follows.
            recording = await CallRecording.CreateAsync(engine, sources.Sources, options, _timeProvider,
                _loggerFactory, CancellationToken.None).ConfigureAwait(false);

            // The event channel, bounded at 4096, and the phase observer are attached before
            // start. The pair is published under the lock before StartAsync, so a concurrent stop
            // can find and stop the recording while it is starting.
            var events = new RecordingEventChannel(4096);
            recording.AddObserver(events);
            recording.AddObserver(new PhaseObserver(this));
            lock (_gate)
            {
                _recording = recording;
                _events = events;
            }
            await Task.Run(() => recording.StartAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            // Завершение записи отслеживается в фоне.
            _ = WatchCompletionAsync(recording);
        }
        catch (OperationCanceledException)
        {
            // A cancelled start tears down whatever was created and returns to Idle, unless a stop
            // already owns the phase.
            _logger.LogInformation("Старт записи прерван");
            await FinishAfterStartFailureAsync(recording, cancelled: true).ConfigureAwait(false);
        }
        catch (Exception error) when (error is NotSupportedException or InvalidOperationException
            or ArgumentException or IOException or InvalidDataException)
        {
            // Only these exception types become a Failed preparation; any other exception leaves
            // this method, though StartAsync's finally still completes the start task.
            _logger.LogWarning("Старт записи не удался ({ErrorType})", error.GetType().Name);
            lock (_gate) _preparation = heavy with { Status = PreparationStatus.Failed, Problem = error.Message };
            await FinishAfterStartFailureAsync(recording, cancelled: false).ConfigureAwait(false);
        }
    }

    private async Task FinishAfterStartFailureAsync(CallRecording? recording, bool cancelled)
    {
        RecordingOutcome? outcome = null;
        // A recording that was created is stopped and completed so its outcome is saved; an
        // InvalidOperationException from either step leaves the outcome null.
        if (recording is not null)
        {
            try
            {
                await recording.StopAsync(CancellationToken.None).ConfigureAwait(false);
                outcome = await recording.CompleteAsync().ConfigureAwait(false);
            }
            catch (InvalidOperationException e)
            {
                _logger.LogWarning("Завершение несостоявшейся записи: {ErrorType}", e.GetType().Name);
            }
        }
        // Resources are released before the recording is disposed, in the same order as
        // StopCoreAsync.
        await ReleaseResourcesAsync().ConfigureAwait(false);
        if (recording is not null) await recording.DisposeAsync().ConfigureAwait(false);
        using (EnterGate())
        {
            _lastOutcome = outcome;
            _events = null; _recording = null;
            // If StopAsync moved the phase to Stopping, StopCoreAsync is waiting on the start task
            // and sets the final phase using the _lastOutcome stored just above.
            if (_phase == RecordingPhase.Stopping) return;
            SetPhaseLocked(cancelled ? RecordingPhase.Idle : RecordingPhase.Failed);
        }
    }

    /// <summary>Ожидает конца записи (в том числе отказа конвейера) и запускает настоящую остановку.</summary>
    private async Task WatchCompletionAsync(CallRecording recording)
    {
        try
        {
            // If a stop is already running, StopAsync returns that same task, so a user stop and
            // natural completion run StopCoreAsync only once.
            await recording.Completion.ConfigureAwait(false);
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Сбой автоматической остановки записи");
        }
    }

    private async Task StopCoreAsync(CancellationTokenSource? cancelStart)
    {
        // When stopping during Starting, the start token is cancelled first so BeginRecordingAsync
        // can abort. The start task is then awaited, so _recording is final before it is read.
        if (cancelStart is not null) await cancelStart.CancelOutsideGateAsync(_logger).ConfigureAwait(false);
        Task? start;
        lock (_gate) start = _startTask;
        if (start is not null) await start.ConfigureAwait(false);

        CallRecording? recording;
        lock (_gate) recording = _recording;
        // If a failed start already cleared _recording, the outcome it saved is used instead.
        var outcome = _lastOutcome;
        if (recording is not null)
        {
            try
            {
                await recording.StopAsync(CancellationToken.None).ConfigureAwait(false);
                // The callback raises SavingIsSlow through the UI queue when completion takes
                // long.
                outcome = await recording.CompleteAsync(
                    () => _ui.Post(() => SavingIsSlow?.Invoke())).ConfigureAwait(false);
            }
            catch (InvalidOperationException e)
            {
                _logger.LogError("Завершение записи не удалось ({ErrorType})", e.GetType().Name);
            }
        }
        await ReleaseResourcesAsync().ConfigureAwait(false);
        if (recording is not null) await recording.DisposeAsync().ConfigureAwait(false);

        // A missing outcome, a start failure or a Faulted final state each count as failed. For
        // example, an outcome with FinalState Faulted ends in Failed even though saving returned a
        // result.
        bool failed = outcome is null || outcome.StartFailed
            || outcome.FinalState == SessionState.Faulted;
        if (outcome is not null)
        {
            _logger.LogInformation(
                "Запись сессии #{SessionId} завершена: {FinalState}, реплик {Utterances}, задержка p95 {LatencyP95Ms} мс, макс. {LatencyMaxMs} мс",
                outcome.SessionId, outcome.FinalState, outcome.MeUtterances + outcome.RemoteUtterances,
                (long)(outcome.Metrics.LatencyP95?.TotalMilliseconds ?? 0),
                (long)(outcome.Metrics.LatencyMax?.TotalMilliseconds ?? 0));
            // Diarization is queued only for capture plans with a saved session. With several
            // microphone speakers both channels are processed; otherwise only loopback is.
            if (outcome.CanDiarize && _plan?.Mode == DiarizationMode.Capture
                && outcome.SessionId is { } sessionId)
            {
                var target = MultipleMicSpeakers
                    ? DiarizationChannelTarget.Both
                    : DiarizationChannelTarget.Loopback;
                _diarization.Enqueue(sessionId, channel: target);
            }
        }

        using (EnterGate())
        {
            _lastOutcome = outcome;
            _events = null; _recording = null;
            // The per-recording multi-speaker flag goes back to the settings value.
            MultipleMicSpeakers = _settings.Current.Recording.MultipleMicSpeakers;
            SetPhaseLocked(failed ? RecordingPhase.Failed : RecordingPhase.Completed);
        }
    }

    /// <summary>
    /// Старт записи после подготовки: ждёт тяжёлую часть и, если она удалась, запускает запись.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        Task<PreparationResult> prepared;
        using (EnterGate())
        {
            // While exiting the call is ignored; otherwise a start needs a running preparation
            // whose heavy task exists.
            if (_exiting) return;
            if (_phase != RecordingPhase.Preparing || _prepared is null)
                throw new InvalidOperationException("Запись не готовится: сначала PrepareAsync.");
            prepared = _prepared;
            _startRequestedAt = _timeProvider.GetTimestamp();
        }
        // Waits for the heavy part; its faults come back as a Failed or Cancelled result, not an
        // exception.
        var result = await AwaitPreparedAsync(prepared).ConfigureAwait(false);
        if (result.Status != PreparationStatus.Ready)
        {
            Task leftovers;
            using (EnterGate())
            {
                // If a cancel or another preparation replaced this one while it waited, that owner
                // already handled resources and phase.
                if (!StillPreparingLocked(prepared)) return;
                leftovers = StartReleaseLocked();
                _prepared = null;
                // Missing models and cancellation return to Idle; any other non-ready status ends
                // as Failed. Resources the heavy part published are released after leaving the
                // gate.
                SetPhaseLocked(result.Status is PreparationStatus.ModelsMissing or PreparationStatus.Cancelled
                    ? RecordingPhase.Idle : RecordingPhase.Failed);
            }
            await leftovers.ConfigureAwait(false);
            return;
        }

        CancellationTokenSource? local = null;
        // StopAsync ждёт завершения старта через _startTask.
        var startedCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task? doomed = null;
        using (EnterGate())
        {
            if (!StillPreparingLocked(prepared)) return;
            // A cancel or exit that arrived after the heavy part finished discards the prepared
            // engine and sources and ends Idle.
            if (_cancelRequested || _exiting)
            {
                doomed = StartReleaseLocked();
                _preparation = CancelledResult();
                _prepared = null;
                SetPhaseLocked(RecordingPhase.Idle);
            }
            else
            {
                // Linked so that either the caller's token or StopAsync during Starting can abort
                // the start.
                _startCancel = local = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _startTask = startedCompletion.Task;
                SetPhaseLocked(RecordingPhase.Starting);
            }
        }
        if (local is null)
        {
            await doomed!.ConfigureAwait(false);
            return;
        }
        try { await BeginRecordingAsync(result, local.Token).ConfigureAwait(false); }
        finally
        {
            // The start task completes last, after _startCancel is cleared, so StopCoreAsync then
            // sees a settled _recording.
            using (EnterGate()) _startCancel = null;
            local.Dispose();
            startedCompletion.TrySetResult();
        }
    }

    /// <summary>
    /// Отмена во время подготовки: отменяет токен, дожидается тяжёлой части и освобождает
    /// захваченные ресурсы.
    /// </summary>
    public async Task CancelAsync()
    {
        Task<PreparationResult>? prepared;
        CancellationTokenSource? cancel;
        using (EnterGate())
        {
            // Outside Preparing this does nothing; starting and recording are ended through
            // StopAsync.
            if (_phase != RecordingPhase.Preparing) return;
            _cancelRequested = true;
            cancel = _prepareCancel;
            // prepared is null while the quick part still runs; the quick part then sees
            // _cancelRequested or the cancelled token and stops before launching the heavy part.
            prepared = _prepared;
        }
        await CancelCoreAsync(cancel, prepared).ConfigureAwait(false);
    }

    private async Task CancelCoreAsync(CancellationTokenSource? cancel, Task<PreparationResult>? prepared)
    {
        var afterCancel = AfterCancelRequested;
        if (afterCancel is not null) await afterCancel().ConfigureAwait(false);
        // The token is cancelled outside the gate. The heavy part is then awaited, so it has
        // either published its resources or released them before they are taken below.
        if (cancel is not null) await cancel.CancelOutsideGateAsync(_logger).ConfigureAwait(false);
        if (prepared is not null) await AwaitPreparedAsync(prepared).ConfigureAwait(false);

        var delay = BeforeCancelTakesResources;
        if (delay is not null) await delay().ConfigureAwait(false);

        Task? leftovers;
        using (EnterGate())
        {
            // A start or cancel that already finished this preparation owns the cleanup, and its
            // release task, if any, is awaited. For example, with prepared null while the quick
            // part runs, StillPreparingLocked(null) holds, so the phase becomes Idle below. The
            // quick part later sees the phase change and returns a cancelled result.
            if (!StillPreparingLocked(prepared))
            {
                leftovers = _releaseTask ?? Task.CompletedTask;
            }
            else
            {
                leftovers = StartReleaseLocked();
                _preparation = CancelledResult();
                _prepared = null;
                SetPhaseLocked(RecordingPhase.Idle);
            }
        }
        await leftovers.ConfigureAwait(false);
    }

    public Task StopAsync()
    {
        CancellationTokenSource? cancelStart;
        Task task;
        bool preparing;
        CancellationTokenSource? prepCancel = null;
        Task<PreparationResult>? prepObserved = null;
        using (EnterGate())
        {
            // A stop that is running, or finished since the last PrepareAsync, is returned as is.
            if (_stopTask is not null) return _stopTask;
            // During Preparing a stop acts as a cancel; the phase stays Preparing until
            // CancelCoreAsync sets Idle.
            if (_phase == RecordingPhase.Preparing)
            {
                _cancelRequested = true;
                prepCancel = _prepareCancel;
                prepObserved = _prepared;
                preparing = true;
                task = Task.CompletedTask;
            }
            else if (_phase is RecordingPhase.Starting or RecordingPhase.Recording)
            {
                // The start token is cancelled only while still starting; a running recording is
                // stopped through CallRecording.
                cancelStart = _phase == RecordingPhase.Starting ? _startCancel : null;
                SetPhaseLocked(RecordingPhase.Stopping);
                // StopCoreAsync runs on the thread pool, so the gate is released before any of its
                // awaits.
                task = _stopTask = Task.Run(() => StopCoreAsync(cancelStart));
                preparing = false;
            }
            else return Task.CompletedTask;
        }
        return preparing ? CancelCoreAsync(prepCancel, prepObserved) : task;
    }

    /// <summary>Записывает в лог задержку показа ленты сессии.</summary>
    public void LogFeedLatency(long sessionId, TimeSpan? p95, TimeSpan? max)
        => _logger.LogInformation("Лента сессии #{SessionId}: показ p95 {DisplayP95Ms} мс, макс. {DisplayMaxMs} мс",
            sessionId, (long)(p95?.TotalMilliseconds ?? 0), (long)(max?.TotalMilliseconds ?? 0));

    /// <summary>Останавливает запись и освобождает оставшиеся ресурсы.</summary>
    public async ValueTask DisposeAsync()
    {
        // After stopping, any engine and sources still held are released; with none held the
        // release does nothing.
        await StopAsync().ConfigureAwait(false);
        await ReleaseResourcesAsync().ConfigureAwait(false);
    }

    private async Task<PreparationResult> AwaitPreparedAsync(Task<PreparationResult> prepared)
    {
        // Faults of the heavy task become results built from the current Preparation, or from a
        // fresh Failed result when there is none, with the status overwritten.
        try { return await prepared.ConfigureAwait(false); }
        catch (OperationCanceledException) { return (Preparation ?? FailedFallback()) with { Status = PreparationStatus.Cancelled }; }
        catch (Exception error)
        {
            _logger.LogError("Ожидание подготовки записи завершилось сбоем ({ErrorType})", error.GetType().Name);
            return (Preparation ?? FailedFallback()) with
            {
                Status = PreparationStatus.Failed, Problem = error.Message,
            };
        }
    }

    /// <summary>
    /// Built from the chosen retention, the plan's mode or None, and the backend's current channel
    /// readiness.
    /// </summary>
    private PreparationResult CancelledResult()
        => new(PreparationStatus.Cancelled, _audio, _plan?.Mode ?? DiarizationMode.None,
            _backend.Channels.MicrophoneReady, _backend.Channels.LoopbackReady, null, null, []);

    private PreparationResult FailedFallback()
        => new(PreparationStatus.Failed, _audio, _plan?.Mode ?? DiarizationMode.None,
            _backend.Channels.MicrophoneReady, _backend.Channels.LoopbackReady, null, null, []);

    private async Task ReleaseResourcesAsync()
    {
        (IRecordingSources? Sources, ISpeechEngine? Engine) resources;
        // Resources are taken under the lock and released outside it, so slow source shutdown does
        // not hold the gate.
        lock (_gate) resources = TakeResourcesLocked();
        await ReleaseAsync(resources.Sources, resources.Engine).ConfigureAwait(false);
    }

    /// <summary>Забирает движок и источники, обнуляя поля, чтобы их не освободили дважды.</summary>
    private (IRecordingSources? Sources, ISpeechEngine? Engine) TakeResourcesLocked()
    {
        var taken = (_sources, _engine);
        _sources = null;
        _engine = null;
        return taken;
    }

    private Task StartReleaseLocked()
    {
        var (sources, engine) = TakeResourcesLocked();
        // Runs the release on the thread pool and records it in _releaseTask, so a caller holding
        // the gate can start it and await it after leaving.
        return _releaseTask = Task.Run(() => ReleaseAsync(sources, engine));
    }

    private bool StillPreparingLocked(Task<PreparationResult>? prepared)
        => _phase == RecordingPhase.Preparing && ReferenceEquals(_prepared, prepared);

    private async Task ReleaseAsync(IRecordingSources? sources, ISpeechEngine? engine)
    {
        // Sources are released before the engine. Failures are only logged, so the engine is
        // disposed even when source shutdown throws.
        if (sources is not null)
        {
            try
            {
                // The callback logs when the release must wait for capture-thread watchdogs; the
                // report names channels that failed to dispose or whose capture thread did not
                // finish in time.
                var releaseReport = await sources.ReleaseAsync(
                    () => _logger.LogInformation("Ожидание сторожей зависших потоков захвата")).ConfigureAwait(false);
                foreach (var failure in releaseReport.DisposeFailures)
                    _logger.LogWarning("Источник {Channel} не освободился", failure.Key);
                foreach (var leak in releaseReport.Leaks)
                    _logger.LogWarning("Источник {Channel}: поток захвата не завершился в срок", leak.Key);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Источники звука не освобождены");
            }
        }

        // The engine is disposed only when it implements IDisposable.
        try { (engine as IDisposable)?.Dispose(); }
        catch (Exception error)
        {
            _logger.LogError("Движок распознавания не освобождён ({ErrorType})", error.GetType().Name);
        }
    }

    private PreparationResult Finish(PreparationResult result, RecordingPhase phase)
    {
        // Publishes the result and the phase together under the gate.
        using (EnterGate())
        {
            _preparation = result;
            SetPhaseLocked(phase);
        }
        return result;
    }

    private void SetPhaseLocked(RecordingPhase phase)
    {
        // Setting the same phase is a no-op: no event is queued and the other controllers are not
        // notified again.
        if (_phase == phase) return;
        _phase = phase;
        // Preparing through Stopping counts as active, and the diarization, overlap and
        // retranscription controllers are told the flag on every phase change.
        bool recording = phase is RecordingPhase.Preparing or RecordingPhase.Starting
            or RecordingPhase.Recording or RecordingPhase.Stopping;
        _diarization.SetRecordingActive(recording);
        _overlaps?.SetRecordingActive(recording);
        _retranscription?.SetRecordingActive(recording);
        // The handler is queued for the UI rather than invoked while the gate is held.
        _ui.Add(() => PhaseChanged?.Invoke(phase));
    }

    private void OnRunning()
    {
        long? id = null;
        TimeSpan prepare = default, start = default;
        using (EnterGate())
        {
            // Only a start still in Starting moves to Recording; if a stop already set Stopping,
            // the Running notice is ignored.
            if (_phase != RecordingPhase.Starting) return;
            id = _recording?.SessionId;
            prepare = _prepareDuration;
            // Start time is measured from the StartAsync call, so it includes waiting for the
            // heavy part.
            start = _timeProvider.GetElapsedTime(_startRequestedAt);
            SetPhaseLocked(RecordingPhase.Recording);
        }
        _logger.LogInformation(
            "Запись сессии #{SessionId} идёт: подготовка {PrepareMs} мс, старт {StartMs} мс",
            id, (long)prepare.TotalMilliseconds, (long)start.TotalMilliseconds);
    }

    /// <summary>Версия продукта без суффикса после «+».</summary>
    private static string AppVersion()
    {
        string? full = typeof(RecordingController).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A missing or empty informational version gives 0.0.0. Otherwise everything before the
        // first plus sign is kept, and a value without a plus is returned whole.
        if (string.IsNullOrEmpty(full)) return "0.0.0";
        int plus = full.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? full : full[..plus];
    }

    /// <summary>Переводит фазу из «Запускается» в «Идёт», когда сессия перешла в рабочее состояние.</summary>
    private sealed class PhaseObserver(RecordingController owner) : IRecordingObserver
    {
        public void OnNotice(RecordingNotice notice)
        {
            // Only a transcript notice reporting the Running session state matters; every other
            // notice is ignored, and completion is handled by WatchCompletionAsync.
            if (notice is TranscriptNotice { Event: SessionStateChanged { State: SessionState.Running } })
                owner.OnRunning();
        }

        public void OnCompleted() { }
    }
}
