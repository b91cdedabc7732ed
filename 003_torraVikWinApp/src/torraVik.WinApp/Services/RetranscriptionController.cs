using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Контроллер повторной транскрибации.
/// Владеет жизненным циклом: запуск, отмена, прогресс, результат и ошибка.
/// Работает через своё хранилище — без блокировки <see cref="AppStoreHost"/> на время выполнения.
/// Отмена — старый результат не записывается.
/// Единая активная задача на сессию.
/// Управляется из окна просмотра (<see cref="SessionDetailPage"/>).
/// Перед стартом проверяет записанную в сессию рецептуру, серую зону и
/// наличие моделей нужной рецептуры.
/// </summary>
public sealed class RetranscriptionController : IAsyncDisposable
{
    private readonly AppStoreHost _store;
    private readonly ModelsState _models;
    private readonly UiEventQueue _ui;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<RetranscriptionController> _logger;
    private readonly Func<SessionStore, ILoggerFactory, IProgress<RetranscriptionProgress>?, CancellationToken, Task<RetranscriptionResult>>? _runnerOverride;

    private readonly object _sync = new();
    private CancellationTokenSource? _activeCts;
    private long? _activeSessionId;
    private RetranscriptionProgress? _latestProgress;
    /// <summary>Идёт ли сейчас живая запись созвона.</summary>
    private bool _recordingActive;
    /// <summary>Фоновая задача, чтобы DisposeAsync мог дождаться её штатного завершения.</summary>
    private Task? _activeTask;

    /// <summary>
    /// Создаёт контроллер.
    /// </summary>
    /// <param name="store">Хранилище данных (только чтение стора через Store-свойство).</param>
    /// <param name="models">Состояние моделей и папок.</param>
    /// <param name="post">Очередь в UI-поток.</param>
    /// <param name="loggerFactory">Фабрика логгеров.</param>
    /// <param name="logger">Логгер контроллера.</param>
    /// <param name="runnerOverride">Подмена запуска ядра (только для тестов; null в продакшене).</param>
    public RetranscriptionController(
        AppStoreHost store,
        ModelsState models,
        UiPoster post,
        ILoggerFactory loggerFactory,
        ILogger<RetranscriptionController> logger,
        Func<SessionStore, ILoggerFactory, IProgress<RetranscriptionProgress>?, CancellationToken, Task<RetranscriptionResult>>? runnerOverride = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(logger);

        _store = store;
        _models = models;
        _loggerFactory = loggerFactory;
        _logger = logger;
        _runnerOverride = runnerOverride;
        _ui = new UiEventQueue(post, logger);
    }

    /// <summary>Событие прогресса: <c>(sessionId, progress)</c> в UI-потоке.</summary>
    public event Action<long, RetranscriptionProgress>? ProgressChanged;

    /// <summary>Событие успешного завершения: <c>(sessionId, result)</c> в UI-потоке.</summary>
    public event Action<long, RetranscriptionResult>? Completed;

    /// <summary>Событие отмены: <c>(sessionId)</c> в UI-потоке.</summary>
    public event Action<long>? Cancelled;

    /// <summary>Событие ошибки: <c>(sessionId, exception)</c> в UI-потоке.</summary>
    public event Action<long, Exception>? Failed;

    /// <summary>
    /// Идёт ли повторная транскрибация выбранной сессии.
    /// </summary>
    /// <param name="sessionId">Идентификатор сессии.</param>
    /// <returns>Признак активности на момент вызова.</returns>
    public bool IsRunning(long sessionId)
    {
        lock (_sync)
        {
            // A long? compared with a long is false when null, so with no active run this is false
            // for every id.
            return _activeSessionId == sessionId;
        }
    }

    /// <summary>
    /// Идентификатор сессии активной повторной транскрибации; <c>null</c>, если задачи нет.
    /// </summary>
    public long? ActiveSessionId
    {
        get
        {
            lock (_sync)
            {
                return _activeSessionId;
            }
        }
    }

    /// <summary>
    /// Последний отчёт о прогрессе для выбранной сессии, если задача идёт для неё.
    /// </summary>
    /// <param name="sessionId">Идентификатор сессии.</param>
    /// <returns>Отчёт или <c>null</c>.</returns>
    public RetranscriptionProgress? GetProgress(long sessionId)
    {
        lock (_sync)
        {
            return _activeSessionId == sessionId ? _latestProgress : null;
        }
    }

    /// <summary>
    /// Извещает контроллер о переходе между простоем и живой записью.
    /// Пока запись активна, повторная транскрибация запретная: вызов <see cref="StartAsync"/>
    /// бросает <see cref="InvalidOperationException"/>. Вызывайте при старте и остановке записи;
    /// остановка записи не запускает повторную транскрибацию автоматически.
    /// Если задача уже идёт, начало записи её прерывает: результат не сохраняется и статус
    /// не меняется.
    /// </summary>
    /// <param name="recordingNow"><c>true</c> — идёт живая запись; <c>false</c> — простой.</param>
    public void SetRecordingActive(bool recordingNow)
    {
        CancellationTokenSource? toCancel = null;

        lock (_sync)
        {
            _recordingActive = recordingNow;

            // The flag is set whatever happens next, so StartAsync refuses to start while
            // recording. Only a run that has not already been cancelled is cancelled here.
            if (recordingNow && _activeCts is { IsCancellationRequested: false })
            {
                _logger.LogInformation(
                    "Прерывание повторной транскрибации из-за начала живой записи (BR-013, DEC-241, AC-80)");

                toCancel = _activeCts;
            }
        }

        // Cancel runs registered callbacks synchronously. Calling it outside _sync keeps a
        // callback that needs the lock from deadlocking.
        toCancel?.Cancel();
    }

    /// <summary>
    /// Запрашивает отмену активной задачи (одна активная задача на сессию).
    /// </summary>
    /// <param name="sessionId">Сессия, для которой нужна отмена.</param>
    public void Cancel(long sessionId)
    {
        CancellationTokenSource? toCancel = null;

        lock (_sync)
        {
            if (_activeSessionId == sessionId && _activeCts is { IsCancellationRequested: false })
            {
                _logger.LogInformation(
                    "Отмена повторной транскрибации сессии #{SessionId} по запросу пользователя", sessionId);
                toCancel = _activeCts;
            }
        }

        // Cancel is called outside the lock here too. A request for another session, or when no
        // run is active, does nothing.
        toCancel?.Cancel();
    }

    /// <summary>
    /// Запускает повторную транскрибацию: при необходимости грузит ASR и диаризацию, выполняет
    /// оффлайн-пайплайн ядра и отдаёт результат тем же путём, что и запись, — без параллельной ветки.
    /// Отмена — старый результат сохраняется неизменным.
    /// Во время живой записи метод бросает <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <param name="sessionId">Идентификатор сессии.</param>
    /// <param name="options">Выбранная рецептура (режим модели, слова-триггеры).</param>
    /// <param name="cancellationToken">Внешняя отмена (из окна просмотра).</param>
    /// <returns>Результат полного прогона.</returns>
    public Task<RetranscriptionResult> StartAsync(
        long sessionId,
        RetranscriptionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        CancellationTokenSource linkedCts;
        lock (_sync)
        {
            // Recording is checked first, so while recording the caller gets the recording error
            // even if another run is active.
            if (_recordingActive)
            {
                throw new InvalidOperationException(
                    "Нельзя запустить повторную транскрибацию во время активной записи созвона (BR-013, BR-035).");
            }

            if (_activeSessionId.HasValue)
            {
                throw new InvalidOperationException(
                    $"Повторная транскрибация уже выполняется для сессии #{_activeSessionId}.");
            }

            // The linked source stops the run on the caller's token and also on Cancel,
            // SetRecordingActive or DisposeAsync.
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _activeCts = linkedCts;
            // Claiming the slot in the same lock as the checks means a concurrent StartAsync
            // throws. Only one run exists at a time, across all sessions.
            _activeSessionId = sessionId;
            _latestProgress = null;
        }

        // Continuations run asynchronously, so awaiters of the returned task never resume inline
        // on the worker while it is still inside the try/finally.
        var tcs = new TaskCompletionSource<RetranscriptionResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Callers get tcs.Task rather than this task. Outcomes are handed over through tcs, and
        // the worker body itself never throws.
        _activeTask = Task.Run(async () =>
        {
            try
            {
                var result = await ExecuteCoreAsync(sessionId, options, linkedCts.Token).ConfigureAwait(false);

                // The UI event is queued before the result is set. Both the event and the returned
                // task report the outcome.
                _ui.Post(() => Completed?.Invoke(sessionId, result));
                tcs.TrySetResult(result);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation(
                    "Повторная транскрибация сессии #{SessionId} отменена", sessionId);
                _ui.Post(() => Cancelled?.Invoke(sessionId));
                tcs.TrySetCanceled(linkedCts.Token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка выполнения повторной транскрибации сессии #{SessionId}", sessionId);
                _ui.Post(() => Failed?.Invoke(sessionId, ex));
                tcs.TrySetException(ex);
            }
            finally
            {
                lock (_sync)
                {
                    // The id guard makes cleanup clear state only while it still belongs to this
                    // run.
                    if (_activeSessionId == sessionId)
                    {
                        _activeSessionId = null;
                        _activeCts?.Dispose();
                        _activeCts = null;
                        _latestProgress = null;
                        _activeTask = null;
                    }
                }
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Выполняет полный прогон: открывает отдельные хранилища (без общей блокировки с AppStoreHost),
    /// грузит модели, выполняет RetranscriptionRunner и освобождает ресурсы.
    /// </summary>
    private async Task<RetranscriptionResult> ExecuteCoreAsync(
        long sessionId,
        RetranscriptionOptions options,
        CancellationToken ct)
    {
        var store = _store.Store;
        if (store is null)
        {
            throw new InvalidOperationException("Хранилище сессий недоступно.");
        }

        // Reports run synchronously on the reporting thread rather than through a captured context
        // as Progress<T> does, so _latestProgress is updated before each UI post.
        var progressReporter = new SynchronousProgress<RetranscriptionProgress>(p =>
        {
            lock (_sync)
            {
                // A report that arrives after cleanup is still posted but does not restore
                // _latestProgress.
                if (_activeSessionId == sessionId)
                {
                    _latestProgress = p;
                }
            }

            _ui.Post(() => ProgressChanged?.Invoke(sessionId, p));
        });

        // Тестовый перехват: полностью заменяет тяжёлый путь запуска ядра.
        if (_runnerOverride is not null)
        {
            // The override receives the same store, reporter and token, and model verification and
            // loading are skipped entirely.
            return await _runnerOverride(store, _loggerFactory, progressReporter, ct).ConfigureAwait(false);
        }

        // Проверка моделей выбранной рецептуры: транскрибация + диаризация
        // при автореплики.
        var required = options.AutoDiarize
            ? ModelCatalog.RequiredForTranscription.Concat(ModelCatalog.RequiredForDiarization).ToArray()
            : ModelCatalog.RequiredForTranscription;

        var verifier = new ModelVerifier();
        var report = await verifier.VerifyAsync(_models.Root.Path, required, ct).ConfigureAwait(false);

        // A failed check throws before any model is loaded, and the caller sees it through Failed
        // and the faulted task.
        if (!report.IsOk)
        {
            throw new InvalidOperationException("Модели машинного обучения не установлены или повреждены: " +
                                                report.ToUserMessage());
        }

        // Загружаем ASR (только офлайн-путь — OverlapPolicy).
        var speechEngine = await SherpaSpeechEngine
            .LoadAsync(report.Models, new SpeechEngineOptions(), _loggerFactory, ct)
            .ConfigureAwait(false);

        // Диаризация нужна только при /автореплики.
        LoadedDiarizer? diarizer = null;
        // The try begins after the speech engine has loaded, so the finally disposes it even when
        // loading the diarizer fails or is cancelled.
        try
        {
            if (options.AutoDiarize)
            {
                diarizer = await DiarizationStep.LoadSherpaAsync(
                        report.Models,
                        new SpeakerDiarizerOptions(),
                        _loggerFactory,
                        ct)
                    .ConfigureAwait(false);
            }

            var runner = new RetranscriptionRunner(
                store,
                speechEngine,
                _loggerFactory,
                diarizer: diarizer?.Engine);

            return await runner
                .RetranscribeAsync(sessionId, options, progressReporter, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Сначала распознаватель (освобождает неуправляемые ONNX-ресурсы), затем диаризатор.
            speechEngine.Dispose();

            // The diarizer engine is disposed only if it implements IDisposable.
            if (diarizer?.Engine is IDisposable id)
            {
                id.Dispose();
            }
        }
    }

    /// <summary>
    /// Освобождает ресурсы; ожидает штатного завершения активной задачи.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? cts;
        Task? task;

        lock (_sync)
        {
            cts = _activeCts;
            task = _activeTask;
        }

        // The run is cancelled first and then given at most one second. A run still going after
        // that is left behind, and any exception from the wait is swallowed.
        cts?.Cancel();

        if (task is not null)
        {
            try
            {
                await task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch
            {
                // даже при отмене — нормально
            }
        }

        // CancellationTokenSource.Dispose can be called more than once, so disposing a source the
        // worker's cleanup already disposed has no effect.
        cts?.Dispose();
    }

    /// <summary>
    /// Синхронный <see cref="IProgress{T}"/> для отчёта вперёд — без очереди планировщика.
    /// </summary>
    private sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> _action;

        /// <summary>
        /// Создаёт прогресс.
        /// </summary>
        /// <param name="action">Действие при отчёте.</param>
        public SynchronousProgress(Action<T> action) => _action = action;

        /// <inheritdoc />
        public void Report(T value) => _action(value);
    }
}
