/*
 * Keeps an in-memory queue of overlap moments per call session and runs them one batch at a time
 * through the worker runner, while the store remains the record of each moment's state. Enqueue
 * adds moment ids to a SessionWork and wakes a single background loop. The loop picks the next
 * session, with user requests ahead of automatic ones, takes the heavy-work slot, and hands the
 * whole queued list to the runner as a batch. FinishRunAsync then applies the outcome and frees
 * the slot. Recording, diarization, stop requests and exit interrupt the current run through one
 * shared cancellation source and interrupt reason. All of this mutable state is guarded by _gate.
 */
namespace torraVik.WinApp.Services;

using System.Threading;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using Microsoft.Extensions.Logging;

/// <summary>Очередь обработки спорных моментов с областью видимости созвона. Очередь живёт в оперативной памяти, а истину по каждому моменту держит хранилище.</summary>
public sealed partial class OverlapController : IAsyncDisposable
{
    /// <summary>
    /// How long a cancelling caller waits for the current run to finish before it returns anyway.
    /// Past this limit the run may still be going.
    /// </summary>
    public static readonly TimeSpan CancelTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// A failed moment is still worth another automatic try while its AutoAttempts is below this.
    /// With the value 3, a moment that failed twice keeps the session pending, and one that failed
    /// three times does not.
    /// </summary>
    internal const int MaxAutoAttempts = 3;
    private readonly object _gate = new();
    /// <summary>
    /// Separate lock that serialises changes to the diarization background hold. RefreshHold takes
    /// it before _gate, so RefreshHold must never be called while _gate is held, or the two locks
    /// could deadlock.
    /// </summary>
    private readonly object _holdSync = new();
    private readonly IOverlapWorkerRunner _runner;
    private readonly HeavyWorkGate _slot;
    private readonly DiarizationController _diarization;
    private readonly IOverlapStoreAccess _store;
    private readonly SettingsService _settings;
    private readonly OverlapModelState _model;
    private readonly string _storeRoot;
    private readonly string _modelsRoot;
    private readonly TimeProvider _time;
    private readonly ILogger<OverlapController> _logger;
    private readonly UiEventQueue _ui;
    /// <summary>
    /// One SessionWork per session id. A finished (terminal) entry stays here until a later Enqueue
    /// replaces it.
    /// </summary>
    private readonly Dictionary<long, SessionWork> _work = new();
    /// <summary>
    /// Session ids in the order they were first queued. NextLocked scans this order, so automatic
    /// sessions are served first come, first served.
    /// </summary>
    private readonly List<long> _order = [];
    private SessionWork? _current;
    private CancellationTokenSource? _currentCancel;
    /// <summary>
    /// Why the current run is being cancelled, or None. Only the first request cancels the token.
    /// Later requests can only upgrade a weak reason to a strong one.
    /// </summary>
    private Interrupt _interrupt;
    private Task _loop = Task.CompletedTask;
    /// <summary>
    /// Completed in FinishRunAsync so that CancelCoreAsync can wait until the interrupted run has
    /// fully wound down.
    /// </summary>
    private TaskCompletionSource? _currentDone;
    private bool _recordingActive;
    /// <summary>
    /// True while a loop task exists. It keeps StartLoopLocked from starting a second, concurrent
    /// loop.
    /// </summary>
    private bool _loopRunning;
    private bool _holdApplied;
    private bool _exiting;
    private bool _disposed;

    /// <summary>
    /// The controller subscribes to the slot's Released event and to diarization state changes
    /// here. DisposeAsync removes both handlers, so it should be called before those objects
    /// outlive the controller.
    /// </summary>
    internal OverlapController(IOverlapWorkerRunner runner, HeavyWorkGate gate, DiarizationController diarization, IOverlapStoreAccess store, SettingsService settings, OverlapModelState model, string storeRoot, string modelsRoot, UiPoster post, ILogger<OverlapController> logger, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(diarization);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        _runner = runner;
        _slot = gate;
        _diarization = diarization;
        _store = store;
        _settings = settings;
        _model = model;
        _storeRoot = storeRoot;
        _modelsRoot = modelsRoot;
        _time = time ?? TimeProvider.System;
        _logger = logger;
        _ui = new UiEventQueue(post, logger);
        Offers = new OverlapOffers(post, logger);
        gate.Released += OnSlotReleased;
        diarization.StateChanged += OnDiarizationStateChanged;
    }

    /// <summary>Предложения разметить найденное только после разметки созвона.</summary>
    public OverlapOffers Offers { get; }
    /// <summary>Состояние обработки созвона. Главный поток.</summary>
    public event Action<long, OverlapQueueState>? StateChanged;
    /// <summary>
    /// True while any active session was requested by the user. RefreshHold uses this to decide
    /// whether diarization background work is held back.
    /// </summary>
    public bool HasUserWork { get { lock (_gate) return HasUserWorkLocked(); } }
    public bool IsBusy { get { lock (_gate) return _work.Values.Any(work => work.IsActive); } }

    /// <summary>
    /// After this, Enqueue, the loop and the after-diarization decision all stop taking on new
    /// work.
    /// </summary>
    public void BeginExit() { lock (_gate) _exiting = true; }

    /// <summary>Снимок состояния созвона, если по нему идёт обработка моментов.</summary>
    public OverlapQueueState? GetState(long sessionId)
    {
        lock (_gate)
            return _work.TryGetValue(sessionId, out var work) ? work.State : null;
    }

    /// <summary>Ставит моменты созвона в очередь. Уже стоящие в очереди повторно не ставятся. Пользовательский приоритет не понижается автоматикой.</summary>
    public void Enqueue(long sessionId, IReadOnlyList<long> momentIds, OverlapRequestKind kind)
    {
        ArgumentNullException.ThrowIfNull(momentIds);
        using (new GateScope(_gate, _ui))
        {
            // Calls are ignored silently after exit or disposal has begun, and also when no ids
            // are given.
            if (_disposed || _exiting || momentIds.Count == 0) return;
            // A missing entry or a terminal one (finished, stopped or failed) is replaced by a
            // fresh SessionWork, so counts start again from zero for the new request.
            if (!_work.TryGetValue(sessionId, out var work) || !work.IsActive)
            {
                work = new SessionWork(sessionId, kind);
                _work[sessionId] = work;
            }
            var added = 0;
            // Duplicates are removed both within the call and against ids already queued, in the
            // batch or in progress. For example, with 5 and 7 queued, passing [7, 7, 9] adds only
            // 9, so added is 1 and Total grows by 1.
            foreach (var momentId in momentIds.Distinct())
            {
                if (work.Contains(momentId)) continue;
                work.Queued.Add(momentId);
                added++;
            }
            // A user request for a session already queued as automatic counts as a change even
            // when it adds no ids. The session is raised to User priority and published again.
            var promote = kind == OverlapRequestKind.User && work.Request == OverlapRequestKind.Automatic;
            if (added == 0 && !promote) return;
            // The request class only moves from Automatic to User, never back.
            work.Request = kind == OverlapRequestKind.User ? OverlapRequestKind.User : work.Request;
            work.Total += added;
            // Work queued during a recording is shown as paused at once. The loop will not start
            // it while recording is active.
            if (_recordingActive) work.Pause = OverlapPause.Recording;
            if (!_order.Contains(sessionId)) _order.Add(sessionId);
            _logger.LogInformation("Обработка спорных моментов, созвон #{SessionId}: поставлено моментов {Added}, класс {Kind}", sessionId, added, work.Request);
            PublishLocked(work);
            StartLoopLocked();
        }
        // Runs after the gate is released, because RefreshHold takes _holdSync and then _gate.
        RefreshHold();
    }

    /// <summary>Прерывает обработку созвона сразу, при выходе из детальной страницы. Честного обещания дождаться полной остановки не даётся.</summary>
    public async Task StopAsync(long sessionId)
    {
        // Waits at most CancelTimeout for the running batch to stop. After that, the auto-pending
        // flag is cleared in the store with no cancellation token, so the session is not resumed
        // automatically later.
        await CancelCoreAsync(sessionId, Interrupt.Stop).ConfigureAwait(false);
        await _store.SetAutoPendingAsync(sessionId, false, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Очищает очередь созвона по требованию сервиса размеченного. Незавершённый момент вернётся в ожидание решением хранилища.</summary>
    public Task CancelSessionAsync(long sessionId) => CancelCoreAsync(sessionId, Interrupt.Session);

    public bool IsActive(long sessionId)
    {
        lock (_gate)
            return _work.TryGetValue(sessionId, out var work) && work.IsActive;
    }

    /// <summary>Пауза на время записи.</summary>
    public void SetRecordingActive(bool active)
    {
        // The cancellation source is captured under the lock but cancelled only after the lock is
        // released. Token callbacks therefore never run while _gate is held.
        CancellationTokenSource? cancel = null;
        var publish = false;
        lock (_gate)
        {
            // Repeated calls with the same value change nothing and publish nothing.
            if (_recordingActive == active) return;
            _recordingActive = active;
            if (active)
            {
                cancel = RequestInterruptLocked(Interrupt.Recording);
                MarkPausedLocked(OverlapPause.Recording);
            }
            else
            {
                // Leaving recording restarts the loop if anything is queued, then clears the pause
                // shown on every active session.
                StartLoopLocked();
                MarkPausedLocked(OverlapPause.None);
            }
            publish = true;
        }
        // A plain lock is used here rather than a GateScope, so the UI events queued by
        // MarkPausedLocked are drained by a separate Task.Run call.
        if (publish) _ = Task.Run(_ui.Drain);
        _ = cancel?.CancelOutsideGateAsync(_logger);
    }

    /// <summary>Останавливает всё. Вызывается при выходе из приложения.</summary>
    public async Task CancelAllAsync()
    {
        Task wait;
        CancellationTokenSource? cancel;
        using (new GateScope(_gate, _ui))
        {
            _exiting = true;
            // Sessions that are not running are stopped and published right away. The current one
            // is only interrupted, and FinishRunAsync records its final state once the runner
            // returns.
            foreach (var work in _work.Values.Where(item => item.IsActive && item != _current))
            {
                work.Clear();
                work.Terminal = OverlapQueueKind.Stopped;
                PublishLocked(work);
            }
            cancel = RequestInterruptLocked(Interrupt.Exit);
            var current = _current;
            if (current != null) current.Queued.Clear();
            // The loop task is captured under the lock. Because _exiting is already set, the loop
            // will not pick another session after the current run.
            wait = _loop;
        }
        if (cancel is not null) await cancel.CancelOutsideGateAsync(_logger).ConfigureAwait(false);
        await WaitQuietlyAsync(wait).ConfigureAwait(false);
        RefreshHold();
    }

    public async ValueTask DisposeAsync()
    {
        // Setting _exiting before _disposed means that any Enqueue racing with disposal already
        // sees the exit flag.
        BeginExit();
        lock (_gate) _disposed = true;
        _slot.Released -= OnSlotReleased;
        _diarization.StateChanged -= OnDiarizationStateChanged;
        await CancelAllAsync().ConfigureAwait(false);
    }

    /// <summary>Ставит в очередь автообработку, оставшуюся с прошлого запуска.</summary>
    public async Task ResumeAutoAsync(CancellationToken cancellationToken)
    {
        // Leftover automatic work is picked up only when auto processing is enabled. If the model
        // is not ready, it is refreshed once and the method gives up if it is still not ready.
        if (!_settings.Current.Overlaps.AutoProcess || _exiting) return;
        if (!_model.IsReady) await _model.RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (!_model.IsReady) return;
        var items = await _store.ListAutoWorkAsync(cancellationToken).ConfigureAwait(false);
        var queued = 0;
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An item with no moment ids skips the store read. Its snapshot stays null, so its
            // pending flag is cleared just like a session whose audio is missing or unusable.
            var snapshot = item.MomentIds.Count == 0 ? null : await _store.ReadSessionAsync(item.SessionId, cancellationToken).ConfigureAwait(false);
            if (snapshot == null || !snapshot.AudioUsable)
            {
                await _store.SetAutoPendingAsync(item.SessionId, false, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Each call to Enqueue takes the gate on its own. A loop started by the first item
                // can already be running while later items are still being read.
                Enqueue(item.SessionId, item.MomentIds, OverlapRequestKind.Automatic);
                queued++;
            }
        }
        _logger.LogInformation("Автообработка спорных моментов при запуске: созвонов в очереди {Sessions}", queued);
    }

    private bool HasUserWorkLocked() => _work.Values.Any(work => work.IsActive && work.Request == OverlapRequestKind.User);

    private void RefreshHold()
    {
        bool need;
        lock (_holdSync)
        {
            // HasUserWork takes _gate while _holdSync is held. This is the lock order the class
            // relies on.
            need = HasUserWork;
            // The diarization controller is called only when the hold actually changes, so
            // repeated refreshes with the same answer are cheap.
            if (need == _holdApplied) return;
            _holdApplied = need;
            _diarization.SetBackgroundHold(BackgroundHold.UserOverlaps, need);
        }
        // Kicking after the hold changes lets the loop try again, since diarization may now yield
        // the slot.
        Kick();
    }

    /// <summary>Снимает пороговый запуск после разметки, если по созвону больше нечего делать.</summary>
    private async Task ReleaseAutoPendingIfDoneAsync(long sessionId)
    {
        var snapshot = await _store.ReadSessionAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
        // The pending flag is kept while the audio is usable and some non-orphan moment is still
        // New, or has Failed with fewer than MaxAutoAttempts automatic tries. In every other case,
        // including an unreadable session, the flag is cleared.
        if (snapshot != null && snapshot.AudioUsable
            && snapshot.Moments.Any(moment => !moment.Orphan && (moment.State == OverlapMomentState.New
                || (moment.State == OverlapMomentState.Failed && moment.AutoAttempts < MaxAutoAttempts))))
            return;
        await _store.SetAutoPendingAsync(sessionId, false, CancellationToken.None).ConfigureAwait(false);
    }

    private void OnDiarizationStateChanged(long sessionId, DiarizationRunState state)
    {
        // Any diarization change may free or take the slot, so the loop is woken first.
        Kick();
        if (state.Kind is DiarizationRunKind.Queued or DiarizationRunKind.Running)
        {
            // A new diarization run makes earlier offers for the session outdated, so they are
            // dropped.
            Offers.Remove(sessionId, OverlapOfferDrop.NewDiarization);
            return;
        }
        // The user's stored answer for a redo is taken out of Offers only for Redo runs. Other
        // runs pass null.
        bool? redoChoice = state.Request == DiarizationRequestKind.Redo ? Offers.TakeRedo(sessionId) : null;
        var finished = state is { Kind: DiarizationRunKind.Finished, Result: { } result } && result.State == DiarizationState.Completed;
        // Only a completed diarization started after recording, manually, as a redo or by import
        // leads to an overlap decision. Failed runs and other request kinds stop here.
        if (finished && state.Request is DiarizationRequestKind.AfterRecording or DiarizationRequestKind.Manual or DiarizationRequestKind.Redo or DiarizationRequestKind.Import)
            _ = AfterDiarizationAsync(sessionId, state.Request, redoChoice);
    }

    /// <summary>
    /// Refreshes the model state if needed, then runs the same decision path as a finished
    /// after-recording diarization, with no redo choice.
    /// </summary>
    internal async Task SimulateAfterDiarizationAsync(long sessionId)
    {
        if (!_model.IsReady) await _model.RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        await AfterDiarizationAsync(sessionId, DiarizationRequestKind.AfterRecording, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Task.Run moves the store read and the decision off the thread that raised the diarization
    /// event.
    /// </summary>
    internal Task AfterDiarizationAsync(long sessionId, DiarizationRequestKind kind, bool? redoChoice) =>
        Task.Run(() => AfterDiarizationCoreAsync(sessionId, kind, redoChoice));

    private async Task AfterDiarizationCoreAsync(long sessionId, DiarizationRequestKind kind, bool? redoChoice)
    {
        try
        {
            if (_exiting) return;
            var snapshot = await _store.ReadSessionAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            if (snapshot == null)
            {
                _logger.LogInformation("Спорные моменты, созвон #{SessionId}: после разметки ({Kind}) — созвон не прочитан, решения нет", sessionId, kind);
                return;
            }
            // Only non-orphan moments still in the New state are offered or queued.
            var ids = snapshot.Moments.Where(moment => !moment.Orphan && moment.State == OverlapMomentState.New).Select(moment => moment.Id).ToArray();
            var modelReady = _model.IsReady;
            var decision = OverlapOfferPolicy.Decide(new AfterDiarizationInput(kind, true, redoChoice, _settings.Current.Overlaps.AutoProcess, modelReady, snapshot.AudioUsable, ids.Length));
            _logger.LogInformation("Спорные моменты, созвон #{SessionId}: после разметки ({Kind}) — {Action}, моментов {Moments}, модель {ModelReady}", sessionId, kind, decision.Action, ids.Length, modelReady ? "да" : "нет");
            // The flag is cleared before it is set. If a decision asks for both, the flag ends up
            // set.
            if (decision.ClearAutoPending) await _store.SetAutoPendingAsync(sessionId, false, CancellationToken.None).ConfigureAwait(false);
            if (decision.SetAutoPending) await _store.SetAutoPendingAsync(sessionId, true, CancellationToken.None).ConfigureAwait(false);
            switch (decision.Action)
            {
                case AfterDiarizationAction.QueueAutomatic:
                    Enqueue(sessionId, ids, OverlapRequestKind.Automatic);
                    break;
                case AfterDiarizationAction.QueueUser:
                    Enqueue(sessionId, ids, OverlapRequestKind.User);
                    break;
                case AfterDiarizationAction.Offer:
                    Offers.Add(new OverlapOffer(sessionId, kind, snapshot.DetectedAt, ids.Length, modelReady));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the error is not rethrown, because callers
            // discard this task.
            _logger.LogError("Спорные моменты, созвон #{SessionId}: решение после разметки не выполнено ({ErrorType})", sessionId, ex.GetType().Name);
        }
    }

    private async Task CancelCoreAsync(long sessionId, Interrupt reason)
    {
        Task? wait = null;
        CancellationTokenSource? cancel = null;
        using (new GateScope(_gate, _ui))
        {
            // Inactive or unknown sessions are left alone, so cancelling twice is harmless.
            if (_work.TryGetValue(sessionId, out var work) && work.IsActive)
            {
                work.Queued.Clear();
                if (work == _current)
                {
                    cancel = RequestInterruptLocked(reason);
                    // Only the running session has something to wait for. A queued session is
                    // marked Stopped here and now.
                    wait = _currentDone?.Task;
                }
                else
                {
                    work.Clear();
                    work.Terminal = OverlapQueueKind.Stopped;
                    PublishLocked(work);
                }
            }
        }
        if (cancel is not null) await cancel.CancelOutsideGateAsync(_logger).ConfigureAwait(false);
        if (wait is not null) await WaitQuietlyAsync(wait).ConfigureAwait(false);
        RefreshHold();
    }

    private async Task WaitQuietlyAsync(Task task)
    {
        // Exceptions and the timeout are swallowed. Callers continue whether or not the awaited
        // run actually ended.
        try { await task.WaitAsync(CancelTimeout, _time).ConfigureAwait(false); }
        catch (TimeoutException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// Stop, Session and Exit are strong reasons. Recording and Diarization are weak pauses, and a
    /// strong reason may replace them.
    /// </summary>
    private static bool IsStrong(Interrupt reason) => reason is Interrupt.Stop or Interrupt.Session or Interrupt.Exit;

    /// <summary>Будит цикл.</summary>
    private void Kick()
    {
        // StartLoopLocked returns at once if the loop is already running, so extra kicks cost only
        // the lock.
        lock (_gate) StartLoopLocked();
    }

    private void OnSlotReleased() => Kick();

    /// <summary>
    /// Passed to the slot when the lease is taken. When it is called, the current run is cancelled
    /// with the weak Diarization reason.
    /// </summary>
    private void OnPreempt()
    {
        CancellationTokenSource? cancel;
        lock (_gate) cancel = RequestInterruptLocked(Interrupt.Diarization);
        _ = cancel?.CancelOutsideGateAsync(_logger);
    }

    private CancellationTokenSource? RequestInterruptLocked(Interrupt reason)
    {
        // With no run in progress there is nothing to cancel, and the reason is not recorded.
        if (_current == null) return null;
        if (_interrupt == Interrupt.None)
        {
            _interrupt = reason;
            _logger.LogInformation("Обработка спорных моментов, созвон #{SessionId}: запуск отменяется, причина {Reason}", _current.SessionId, reason);
            // The source is returned only on the first request, so exactly one caller cancels it,
            // outside the gate.
            return _currentCancel;
        }
        // For example, an Exit that arrives after a Recording interrupt replaces the reason, but a
        // Recording that arrives after Stop does not.
        if (IsStrong(reason) && !IsStrong(_interrupt)) _interrupt = reason;
        return null;
    }

    private bool HasQueuedLocked() => _work.Values.Any(work => work.IsActive && work.Queued.Count > 0);

    private void StartLoopLocked()
    {
        // The loop starts only when some active session has queued ids and exit has not begun.
        if (_loopRunning || _disposed || _exiting || !HasQueuedLocked()) return;
        _loopRunning = true;
        _loop = Task.Run(RunLoopAsync);
    }

    private SessionWork? NextLocked()
    {
        SessionWork? automatic = null;
        foreach (var id in _order)
        {
            if (!_work.TryGetValue(id, out var work) || !work.IsActive || work.Queued.Count == 0) continue;
            if (work.Request == OverlapRequestKind.User) return work;
            automatic ??= work;
        }
        return automatic;
    }

    private async Task RunLoopAsync()
    {
        try { await RunLoopCoreAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Цикл обработки спорных моментов завершился сбоем");
            // After a crash the running flag is reset, so that a later Kick can start a new loop.
            lock (_gate) _loopRunning = false;
        }
    }

    private async Task RunLoopCoreAsync()
    {
        while (true)
        {
            SessionWork work;
            // A fresh cancellation source is created for each run. It is disposed either here when
            // the loop exits, or in FinishRunAsync.
            var cancel = new CancellationTokenSource();
            IDisposable? lease;
            OverlapWorkerRequest request;
            using (new GateScope(_gate, _ui))
            {
                var next = _disposed || _exiting ? null : NextLocked();
                if (next == null)
                {
                    _loopRunning = false;
                    cancel.Dispose();
                    break;
                }
                work = next;
                lease = null;
                // While recording, the slot is not even requested, so lease stays null and the
                // loop stops.
                if (_recordingActive) MarkPausedLocked(OverlapPause.Recording);
                else if (_diarization.HasRunnableWork || !_slot.TryEnterOverlaps(OnPreempt, out lease))
                    MarkPausedLocked(OverlapPause.Diarization);
                if (lease == null)
                {
                    _loopRunning = false;
                    cancel.Dispose();
                    break; // Повторный пробуждающий сигнал поднимет цикл, когда запись или пересчёт диктора освободят слот.
                }
                // The whole queue becomes one batch. Ids enqueued during the run wait in Queued
                // for the next iteration.
                work.Batch.AddRange(work.Queued);
                work.Queued.Clear();
                work.Started = true;
                work.Pause = OverlapPause.None;
                _current = work;
                _currentCancel = cancel;
                _interrupt = Interrupt.None;
                // Continuations run asynchronously, so TrySetResult in FinishRunAsync does not run
                // a waiting canceller inline on the loop thread.
                _currentDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                PublishLocked(work);
                // The batch is copied into the request, so later changes to Batch from progress
                // messages do not affect what the runner received. The final flag marks automatic
                // runs.
                request = new OverlapWorkerRequest(_storeRoot, work.SessionId, _modelsRoot, [.. work.Batch], null, work.Request == OverlapRequestKind.Automatic);
                _logger.LogInformation("Обработка спорных моментов, созвон #{SessionId}: запуск исполнителя, моментов {Moments}, класс {Kind}", work.SessionId, work.Batch.Count, work.Request);
            }
            OverlapWorkerOutcome outcome;
            try
            {
                // Durations are loaded inside the try, so a cancellation during the store read
                // becomes a Cancelled outcome like any other.
                await LoadAudioDurationsAsync(work, cancel.Token).ConfigureAwait(false);
                outcome = await _runner.RunAsync(request, new DirectProgress(message => OnMessage(work, message)), cancel.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                outcome = new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.Cancelled, null, null, null, null, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Сбой запуска обработки спорных моментов, созвон #{SessionId}", work.SessionId);
                outcome = new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.StartFailed, null, null, null, null, "Сбой запуска исполнителя.");
            }
            await FinishRunAsync(work, outcome, lease, cancel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns an outcome into localized problem text. Only StartFailed and specific worker errors
    /// get their own keys. Everything else, including a WorkerFailed with no Failure details, falls
    /// back to the generic failure text.
    /// </summary>
    private static string ProblemText(OverlapWorkerOutcome outcome)
    {
        var key = outcome.Kind switch
        {
            OverlapWorkerOutcomeKind.StartFailed => "Overlaps_Problem_StartFailed",
            OverlapWorkerOutcomeKind.WorkerFailed => outcome.Failure?.Error switch
            {
                OverlapWorkerError.ModelsUnavailable or OverlapWorkerError.ModelsCorrupted => "Overlaps_Problem_Models",
                OverlapWorkerError.OutOfMemory => "Overlaps_OutOfMemory",
                OverlapWorkerError.AudioUnavailable => "Overlaps_Problem_Audio",
                OverlapWorkerError.OverlapProcessingInProgress or OverlapWorkerError.DiarizationInProgress => "Overlaps_Problem_Busy",
                _ => "Overlaps_Problem_Failed"
            },
            _ => "Overlaps_Problem_Failed"
        };
        return UiText.Get(key);
    }

    private async Task FinishRunAsync(SessionWork work, OverlapWorkerOutcome outcome, IDisposable lease, CancellationTokenSource cancel)
    {
        try
        {
            bool needAttempt;
            long? taken;
            using (new GateScope(_gate, _ui))
            {
                // The interrupt reason is read under the same lock that applies the outcome, so a
                // reason requested later cannot mix into this run's result.
                var token = _interrupt;
                _logger.LogInformation("Обработка спорных моментов, созвон #{SessionId}: исход {Kind}, код выхода {ExitCode}, причина отмены {Reason}", work.SessionId, outcome.Kind, outcome.ExitCode, token);
                // needAttempt and taken tell which store writes follow. They run after the lock is
                // released, because they are asynchronous store calls.
                needAttempt = ApplyOutcomeLocked(work, outcome, token, out taken);
            }
            try
            {
                if (taken is { } take) await _store.RecordAutoAttemptAsync(work.SessionId, take, CancellationToken.None).ConfigureAwait(false);
                if (needAttempt) await ReleaseAutoPendingIfDoneAsync(work.SessionId).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning("Обработка спорных моментов, созвон #{SessionId}: итог запуска не записан в хранилище ({ErrorType})", work.SessionId, ex.GetType().Name);
            }
        }
        finally
        {
            TaskCompletionSource? done;
            using (new GateScope(_gate, _ui))
            {
                // The current-run fields are always reset, even if applying the outcome threw.
                // Otherwise the loop and cancellation would keep treating this session as running.
                _current = null;
                _currentCancel = null;
                _interrupt = Interrupt.None;
                done = _currentDone;
                PublishLocked(work);
            }
            // The lease is released before the done signal, so a waiting canceller resumes only
            // after the slot is free.
            lease.Dispose();
            cancel.Dispose();
            done?.TrySetResult();
            RefreshHold();
        }
    }

    /// <summary>
    /// Sets the same pause on every active session, not only the one the loop picked.
    /// </summary>
    private void MarkPausedLocked(OverlapPause pause)
    {
        foreach (var work in _work.Values.Where(item => item.IsActive))
        {
            work.Pause = pause;
            PublishLocked(work);
        }
    }

    private TimeSpan? EstimateLocked(SessionWork work)
    {
        var remaining = new List<TimeSpan>();
        // Moments whose duration was never loaded count as zero length in the estimate.
        remaining.AddRange(work.Batch.Concat(work.Queued).Select(id => work.Audio.GetValueOrDefault(id)));
        return OverlapEta.Remaining(work.Done, remaining);
    }

    private void PublishLocked(SessionWork work)
    {
        // A terminal kind wins. Otherwise the session is Working while it is current, Queued if it
        // ran before, and Preparing if it has never started.
        var kind = work.Terminal ?? (work == _current ? OverlapQueueKind.Working : work.Started ? OverlapQueueKind.Queued : OverlapQueueKind.Preparing);
        var pause = kind is OverlapQueueKind.Preparing or OverlapQueueKind.Paused ? work.Pause : OverlapPause.None;
        var state = new OverlapQueueState(kind, work.Request, work.Processed, work.Total, work.Current, [.. work.Batch, .. work.Queued], work.Remaining, pause, kind == OverlapQueueKind.Failed ? work.Problem : null);
        // Publishing is skipped when nothing visible has changed, so repeated calls do not flood
        // the UI.
        if (work.State is { } previous && Same(previous, state)) return;
        work.State = state;
        // The session id and state are copied into locals, so the queued callback raises exactly
        // this snapshot, not the work object's later values.
        var sessionId = work.SessionId;
        _ui.Add(() => StateChanged?.Invoke(sessionId, state));
    }

    private static bool Same(OverlapQueueState a, OverlapQueueState b) =>
        a.Kind == b.Kind && a.Request == b.Request && a.Processed == b.Processed && a.Total == b.Total
        && a.CurrentMomentId == b.CurrentMomentId && a.Remaining == b.Remaining && a.Pause == b.Pause && a.Problem == b.Problem
        && a.Pending.SequenceEqual(b.Pending);

    private void OnMessage(SessionWork work, OverlapWorkerMessage message)
    {
        // Progress types other than moment start and moment finish are ignored.
        if (message is not (OverlapWorkerMomentStarted or OverlapWorkerMomentFinished)) return;
        using (new GateScope(_gate, _ui))
        {
            // Late messages from a run that has already finished are dropped, so they cannot
            // change the next run's counters.
            if (_current != work) return;
            if (message is OverlapWorkerMomentStarted started)
            {
                work.Batch.Remove(started.MomentId);
                work.Current = started.MomentId;
            }
            else if (message is OverlapWorkerMomentFinished finished)
            {
                if (work.Current == finished.MomentId) work.Current = null;
                // Removing the id again covers a finish that arrives without a start message. Each
                // finish counts one processed moment and adds a timing sample for the estimate.
                work.Batch.Remove(finished.MomentId);
                work.Processed++;
                work.Done.Add((finished.Audio, finished.Processing));
                work.Remaining = EstimateLocked(work);
            }
            PublishLocked(work);
        }
    }

    private async Task LoadAudioDurationsAsync(SessionWork work, CancellationToken cancellationToken)
    {
        // The store is read outside the lock. The dictionary is filled under it, because
        // EstimateLocked reads it from progress callbacks.
        var snapshot = await _store.ReadSessionAsync(work.SessionId, cancellationToken).ConfigureAwait(false);
        if (snapshot == null) return;
        lock (_gate)
            foreach (var moment in snapshot.Moments) work.Audio[moment.Id] = moment.MainDuration;
    }

    /// <summary>
    /// Tracks one session's moments across three stages. Queued ids wait for the next run, Batch
    /// holds ids handed to the runner but not yet started, and Current is the moment in progress.
    /// Contains checks all three.
    /// </summary>
    private sealed class SessionWork
    {
        public SessionWork(long sessionId, OverlapRequestKind request) { SessionId = sessionId; Request = request; }
        public long SessionId { get; }
        public OverlapRequestKind Request { get; set; }
        public List<long> Queued { get; } = [];
        public List<long> Batch { get; } = [];
        public long? Current { get; set; }
        public int Processed { get; set; }
        public int Total { get; set; }
        public List<(TimeSpan Audio, TimeSpan Processing)> Done { get; } = [];
        public Dictionary<long, TimeSpan> Audio { get; } = [];
        public bool Started { get; set; }
        public OverlapPause Pause { get; set; }
        public OverlapQueueKind? Terminal { get; set; }
        public string? Problem { get; set; }
        public bool IsActive => Terminal == null;
        public TimeSpan? Remaining { get; set; }
        public OverlapQueueState? State { get; set; }
        public bool Contains(long momentId) => Queued.Contains(momentId) || Batch.Contains(momentId) || Current == momentId;
        /// <summary>
        /// Clear empties the moment lists but keeps Processed, Total and timing samples, so a
        /// stopped session still reports its counts.
        /// </summary>
        public void Clear() { Queued.Clear(); Batch.Clear(); Current = null; }
    }

    private enum Interrupt { None, Recording, Diarization, Stop, Session, Exit }

    /// <summary>
    /// Calls the handler directly on the thread that reports progress. This differs from
    /// Progress&lt;T&gt;, which posts to a captured context. OnMessage therefore takes the gate
    /// itself.
    /// </summary>
    private sealed class DirectProgress(Action<OverlapWorkerMessage> handler) : IProgress<OverlapWorkerMessage>
    {
        public void Report(OverlapWorkerMessage value) => handler(value);
    }
}
