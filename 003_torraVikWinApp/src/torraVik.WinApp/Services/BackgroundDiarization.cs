/*
 * Scans the open session store for sessions still waiting for speaker diarization and queues each
 * one as background work on the shared controller, normally once per app run. RunPassAsync starts
 * a single pass that first waits until StartDelay has passed since the first call. RunCoreAsync
 * then checks the models, reads the per-session failure counts, skips sessions that have three or
 * more failures and prunes the attempts file. Outcomes come back through the controller's
 * StateChanged event and are written to the attempts file in order. _counts holds an immutable
 * snapshot that AttemptsOf reads without taking the lock.
 */
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Фоновая разметка: один раз за запуск сессии, ожидающие разметки, ставятся в общую очередь диаризации.
/// Сессии, исчерпавшие попытки, пропускаются; без моделей проход ничего не ставит. Число неудачных попыток хранится
/// в файле текущего хранилища.
/// </summary>
public sealed partial class BackgroundDiarization
{
    /// <summary>Задержка прохода, отсчитываемая от первого вызова.</summary>
    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(10);

    private readonly AppStoreHost _store;
    private readonly DiarizationController _diarization;
    private readonly DiarizationAttemptsFile _attempts;
    private readonly Func<CancellationToken, Task<bool>> _checkModels;
    private readonly TimeProvider _time;
    private readonly ILogger<BackgroundDiarization> _logger;

    private readonly object _gate = new();
    /// <summary>
    /// Maps session id to uid for sessions this class queued. Outcomes are recorded only for
    /// sessions found here, so runs queued by anyone else leave the attempts file untouched.
    /// </summary>
    private readonly Dictionary<long, string> _uidBySession = new();
    private Task? _pass;
    /// <summary>
    /// Set only by a pass that found no open store. It is the one case in which RunPassAsync
    /// replaces a completed pass.
    /// </summary>
    private bool _passNeedsRetry;
    /// <summary>
    /// Taken on the first call only and kept across retries, so a retry after StartDelay has passed
    /// does not wait again.
    /// </summary>
    private long _firstCallAt;
    /// <summary>
    /// Always replaced as a whole and never changed in place, so readers can use Volatile.Read
    /// without the gate.
    /// </summary>
    private IReadOnlyDictionary<string, int> _counts = new Dictionary<string, int>();
    /// <summary>
    /// Tail of the chain of outcome writes. Each new outcome continues from it, so updates to the
    /// attempts file run strictly one after another.
    /// </summary>
    private Task _outcomes = Task.CompletedTask;

    public BackgroundDiarization(
        AppStoreHost store,
        DiarizationController diarization,
        DiarizationAttemptsFile attempts,
        Func<CancellationToken, Task<bool>> checkModels,
        TimeProvider timeProvider,
        ILogger<BackgroundDiarization> logger)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(diarization);
        ArgumentNullException.ThrowIfNull(attempts);
        ArgumentNullException.ThrowIfNull(checkModels);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _store = store;
        _diarization = diarization;
        _attempts = attempts;
        _checkModels = checkModels;
        _time = timeProvider;
        _logger = logger;
        // The handler stays subscribed for the object's lifetime and drops every session that is
        // not in _uidBySession.
        _diarization.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Запускает проход и возвращает его задачу. Пока проход идёт или уже выполнен, возвращается он же; новый
    /// запускается, только если прежний завершился, не найдя открытого хранилища.
    /// </summary>
    public Task RunPassAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // The existing task is returned while it runs. It is also returned once it has
            // finished, unless it finished because no store was open; cancelled or failed passes
            // are not retried.
            if (_pass != null && (!_pass.IsCompleted || !_passNeedsRetry))
            {
                return _pass;
            }

            if (_pass == null)
            {
                // For example, with a first call at 0 s and a retry at 30 s, the retry computes 10
                // − 30 < 0 and does not delay.
                _firstCallAt = _time.GetTimestamp();
            }
            _passNeedsRetry = false;
            // Task.Run receives no token, so the task always starts. Cancellation is observed
            // inside PassAsync and swallowed there.
            return _pass = Task.Run(() => PassAsync(cancellationToken), CancellationToken.None);
        }
    }

    /// <summary>Сколько неудачных попыток записано сессии.</summary>
    public int AttemptsOf(string sessionUid)
    {
        ArgumentNullException.ThrowIfNull(sessionUid);
        return Volatile.Read(ref _counts).GetValueOrDefault(sessionUid);
    }

    /// <summary>Сессия исчерпала три попытки и больше не становится в очередь.</summary>
    public bool AttemptsExhausted(string sessionUid) => AttemptsOf(sessionUid) >= 3;

    // Задача всех итогов, поставленных в цепочку, — тестам есть когда сверять файл попыток.
    internal Task OutcomesSettledAsync()
    {
        lock (_gate)
        {
            return _outcomes;
        }
    }

    // Проход не выпускает ошибки наружу: сбой только пишется в журнал.
    private async Task PassAsync(CancellationToken cancellationToken)
    {
        try
        {
            // For example, a first call made 3 s ago leaves a wait of 7 s.
            var wait = StartDelay - _time.GetElapsedTime(_firstCallAt);
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, _time, cancellationToken).ConfigureAwait(false);
            }

            var store = _store.Store;
            if (store == null)
            {
                lock (_gate)
                {
                    // The flag is set before the task completes, so a RunPassAsync that sees this
                    // pass as completed also sees the retry request.
                    _passNeedsRetry = true;
                }
                _logger.LogInformation("Фоновая разметка: хранилище не открыто, проход будет после его открытия");
                return;
            }

            await RunCoreAsync(store, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Фоновая разметка: проход не выполнен ({ErrorType})", exception.GetType().Name);
        }
    }

    private async Task RunCoreAsync(SessionStore store, CancellationToken cancellationToken)
    {
        // The attempts file is keyed by the store's root directory, which keeps counts from
        // different stores apart.
        var storeKey = DiarizationAttemptsFile.StoreKey(_store.RootDirectory);
        // Newest sessions come first, so they are queued first.
        var pending = (await store.ListPendingDiarizationsAsync(cancellationToken).ConfigureAwait(false))
            .OrderByDescending(item => item.StartedAt)
            .ToArray();
        // Models are checked only when something is pending. Without models, the counts are not
        // reread and the file is not pruned.
        if (pending.Length > 0 && !await ModelsReadyAsync(cancellationToken).ConfigureAwait(false))
        {
            _logger.LogInformation("Фоновая разметка: ожидают {Pending}, поставлено {Queued}, исчерпано попыток {Exhausted}, моделей нет: {ModelsMissing}",
                pending.Length, 0, 0, true);
            return;
        }

        var counts = await _attempts.ReadAsync(storeKey, cancellationToken).ConfigureAwait(false);
        // Fresh counts are published for AttemptsOf before any session is queued.
        Volatile.Write(ref _counts, counts);

        var queued = 0;
        var exhausted = 0;
        foreach (var item in pending)
        {
            // This is the same limit of three that AttemptsExhausted uses.
            if (counts.GetValueOrDefault(item.SessionUid) >= 3)
            {
                exhausted++;
                continue;
            }

            // Сначала запись в карту, потом постановка: итог разметки не обгонит её.
            lock (_gate)
            {
                // The entry is overwritten when a session is queued again after an interrupted
                // run, which left its entry in place.
                _uidBySession[item.SessionId] = item.SessionUid;
            }
            // Оба канала.
            _diarization.Enqueue(item.SessionId, DiarizationRequestKind.Background, channel: DiarizationChannelTarget.Both);
            queued++;
        }

        // Сессии, которых нет среди ожидающих, из файла попыток убираются.
        await _attempts.PruneAsync(storeKey, pending.Select(item => item.SessionUid).ToArray(), cancellationToken)
            .ConfigureAwait(false);
        // The last value reports the models as present, because the models check returned earlier
        // when they were missing.
        _logger.LogInformation("Фоновая разметка: ожидают {Pending}, поставлено {Queued}, исчерпано попыток {Exhausted}, моделей нет: {ModelsMissing}",
            pending.Length, queued, exhausted, false);
    }

    private async Task<bool> ModelsReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A cancellation from the check propagates up to PassAsync, where it is swallowed. Any
            // other error is treated as missing models.
            return await _checkModels(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Фоновая разметка: проверка моделей не выполнена ({ErrorType})", exception.GetType().Name);
            return false;
        }
    }

    // Итоги поставленных здесь сессий встают в цепочку, чтобы записи в файл попыток шли по порядку.
    private void OnStateChanged(long sessionId, DiarizationRunState state)
    {
        string uid;
        // Only terminal states matter; Queued and Running states are ignored.
        if (state.Kind is not (DiarizationRunKind.Finished or DiarizationRunKind.Failed or DiarizationRunKind.Interrupted))
        {
            return;
        }

        lock (_gate)
        {
            // The session was not queued by this class.
            if (!_uidBySession.TryGetValue(sessionId, out uid))
            {
                return;
            }
            // Прерванная разметка итогом не считается: сессия остаётся в карте.
            if (state.Kind == DiarizationRunKind.Interrupted)
            {
                return;
            }
            // The entry is removed before the write is chained, so a repeated terminal state for
            // the same session is not counted twice.
            _uidBySession.Remove(sessionId);
            // Unwrap makes the next link wait for the whole async write, not just its start. The
            // continuation runs whatever the previous link's result was.
            _outcomes = _outcomes.ContinueWith(
                _ => ApplyOutcomeAsync(sessionId, uid, state), CancellationToken.None, TaskContinuationOptions.None,
                    TaskScheduler.Default).Unwrap();
        }
    }

    private async Task ApplyOutcomeAsync(long sessionId, string uid, DiarizationRunState state)
    {
        try
        {
            // The key is computed at write time from the current root directory.
            var storeKey = DiarizationAttemptsFile.StoreKey(_store.RootDirectory);
            // Успешная разметка снимает накопленные попытки.
            if (state.Kind == DiarizationRunKind.Finished)
            {
                // Writes use CancellationToken.None, so an outcome is never dropped halfway
                // through.
                await _attempts.ForgetAsync(storeKey, uid, CancellationToken.None).ConfigureAwait(false);
                // A count of 0 removes the uid from the snapshot.
                Replace(uid, 0);
                return;
            }

            // Only runs requested as background count, and only the failures that CountsAsFailure
            // accepts.
            if (state.Request != DiarizationRequestKind.Background || !CountsAsFailure(state))
            {
                return;
            }

            // The returned value is the new total. For example, a third failure returns 3, after
            // which AttemptsExhausted is true and the next pass skips the session.
            var attempts = await _attempts.RecordFailureAsync(storeKey, uid, CancellationToken.None).ConfigureAwait(false);
            Replace(uid, attempts);
            _logger.LogInformation("Фоновая разметка: сессия #{SessionId}: попытка {Attempt}, исход {Kind}",
                sessionId, attempts, state.Outcome);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Фоновая разметка: итог сессии #{SessionId} не записан ({ErrorType})",
                sessionId, exception.GetType().Name);
        }
    }

    // Попыткой считается неудача самой сессии: исполнитель запустился и упал, снят или сообщил об ошибке её звука
    // или движка. Нет моделей, хранилище недоступно или занято, исполнитель не запустился — дело не в сессии.
    private static bool CountsAsFailure(DiarizationRunState state)
        => state.Kind == DiarizationRunKind.Failed
           && !state.NotStarted
           && state.Error is not (DiarizationWorkerError.ModelsUnavailable or DiarizationWorkerError.ModelsCorrupted
               or DiarizationWorkerError.ModelPathEncoding or DiarizationWorkerError.StoreUnavailable
               or DiarizationWorkerError.SessionInUse or DiarizationWorkerError.DiarizationInProgress
               or DiarizationWorkerError.StartFailed);

    private void Replace(string uid, int attempts)
    {
        lock (_gate)
        {
            // Copy-on-write: a new dictionary is built from the current snapshot and published.
            // The gate keeps two concurrent replacements from losing each other's change.
            var counts = new Dictionary<string, int>(_counts);
            if (attempts > 0)
            {
                counts[uid] = attempts;
            }
            else
            {
                counts.Remove(uid);
            }
            Volatile.Write(ref _counts, counts);
        }
    }
}
