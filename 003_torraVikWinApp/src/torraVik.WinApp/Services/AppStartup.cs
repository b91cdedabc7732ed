using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Шаги запуска до первого рабочего экрана. Загрузка настроек и
/// открытие хранилища идут по готовности друг друга порознь (анализ
/// запуска), поэтому каждый шаг помнит свой запролаженный результат.
/// </summary>
public sealed class AppStartup
{
    private readonly SettingsService _settings;
    private readonly AppStoreHost _store;
    private readonly ModelsState _models;
    private readonly BackgroundDiarization _background;
    private readonly ILogger<AppStartup> _logger;
    private readonly ModelSetupService? _modelSetup;
    private readonly OverlapController? _overlaps;
    private readonly OverlapOfferDevOptions? _offerDev;
    private readonly object _gate = new();
    private Task<bool>? _run;
    private int _offerDevStarted;
    private int _passStarted;

    public AppStartup(
        SettingsService settings,
        AppStoreHost store,
        ModelsState models,
        BackgroundDiarization background,
        ILogger<AppStartup> logger,
        ModelSetupService? modelSetup = null,
        OverlapController? overlaps = null,
        OverlapOfferDevOptions? offerDev = null)
    {
        _settings = settings;
        _store = store;
        _models = models;
        _background = background;
        _logger = logger;
        _modelSetup = modelSetup;
        _overlaps = overlaps;
        _offerDev = offerDev;
    }

    public Task<bool> RunAsync()
    {
        lock (_gate)
        {
            // RunCoreAsync is invoked inside the lock. Its part up to the first await (queuing the
            // model check and starting LoadAsync) runs under _gate. Later calls share the same
            // task.
            return _run ??= RunCoreAsync();
        }
    }

    private async Task<bool> RunCoreAsync()
    {
        // файлы моделей проверяются сразу и не ждут открытия хранилища —
        // отдельно от него, чтобы сбой одного не мешал другому
        _ = Task.Run(async () =>
        {
            try
            {
                await (_modelSetup is not null ? _modelSetup.RefreshAsync() : _models.CheckAsync())
                    .ConfigureAwait(false);
            }
            catch (Exception fault)
            {
                _logger.LogError(
                    "Первая проверка моделей не завершилась ({ErrorType})",
                    fault.GetType().Name);
            }
        });

        // A settings read failure is logged and startup continues with whatever state LoadAsync
        // left behind.
        try
        {
            await _settings.LoadAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            _logger.LogError("Чтение настроек не удалось ({ErrorType})", fault.GetType().Name);
        }

        // The handler is subscribed before OpenAsync so a Ready state is not missed. The event is
        // posted through the UI queue and may arrive after the direct check below. StartPass
        // tolerates both arriving.
        _store.StateChanged += OnStoreStateChanged;
        // A store failure reported as SessionStoreException becomes the Failed state and startup
        // returns normally. Other exceptions propagate and fault this task.
        await _store.OpenAsync().ConfigureAwait(false);

        // если хранилище уже открыто (переоткрытие после миграции),
        // менять состояния уже не будет — проходу пора стартовать сейчас
        if (_store.State.Status == AppStoreStatus.Ready)
        {
            StartPass();
        }

        return _settings.TakeResetNotice();
    }

    private void OnStoreStateChanged(AppStoreState state)
    {
        if (state.Status == AppStoreStatus.Ready)
        {
            StartPass();
        }
    }

    /// <summary>Служебная подслушка раннего предложения по наложениям для
    /// проверки на реальных данных ДО готовности хранилища и прохода
    /// (анализ запуска: запасины не упираются в rebuild ≈2 ч). Управляется
    /// только переменной окружения; в штатной сборке переменная не задана,
    /// диагностика — только в журнал.</summary>
    private void StartOfferDev(OverlapController controller)
    {
        // Runs at most once, and not at all when no options were given.
        if (_offerDev is null || Interlocked.Exchange(ref _offerDevStarted, 1) != 0)
        {
            return;
        }
        foreach (var note in _offerDev.Notes)
        {
            _logger.LogWarning("{Note}", note);
        }
        // Notes are logged even when there are no items to replay.
        if (_offerDev.Items.Count == 0)
        {
            return;
        }
        _logger.LogInformation(
            "Переменная разработки {Variable}: созвонов {Sessions}",
            "TALVETEC_DEV_OVERLAP_OFFER", _offerDev.Items.Count);
        foreach (var item in _offerDev.Items)
        {
            // независимые запуски: первое предложение созвона выходит к
            // этому же моменту для остальных (захардкоженного значения
            // на созвон в коде нет), сбой одного не обрывает остальные
            _ = Task.Run(async () =>
            {
                try
                {
                    // Each delay counts from this call, not from one item to the next, because the
                    // items run independently.
                    await Task.Delay(item.Delay).ConfigureAwait(false);
                    await controller.SimulateAfterDiarizationAsync(item.SessionId).ConfigureAwait(false);
                }
                catch (Exception fault)
                {
                    _logger.LogError(
                        "Переменная разработки {Variable}: созвон #{SessionId} не проигран ({ErrorType})",
                        "TALVETEC_DEV_OVERLAP_OFFER", item.SessionId, fault.GetType().Name);
                }
            });
        }
    }

    private void StartPass()
    {
        // хранилище готово один раз, но об этом говорят и событие, и проверка после открытия
        if (Interlocked.Exchange(ref _passStarted, 1) != 0)
        {
            return;
        }
        // Only faulted passes are logged. Success and cancellation leave no entry. Only the base
        // exception type is written.
        _ = _background.RunPassAsync(CancellationToken.None).ContinueWith(
            task => _logger.LogError(
                "Фоновая разметка: проход завершился сбоем ({ErrorType})",
                task.Exception?.GetBaseException().GetType().Name),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);

        // предложение разметки наложений не ждёт
        // фонового прохода — с полностью размеченного созвона оно должно
        // выйти сразу, а большой проход при каждом запуске запаздывал на
        // его длину; отдельный вход разрежут автоматические слои и
        // разметка выбранного.
        if (_overlaps is not null)
        {
            StartOfferDev(_overlaps);
            // Task.Run keeps the synchronous part of ResumeAutoAsync off the thread that raised
            // the store event.
            _ = Task.Run(() => _overlaps.ResumeAutoAsync(CancellationToken.None)).ContinueWith(
                task => _logger.LogError(
                    "Автообработка спорных моментов: продолжение завершилось сбоем ({ErrorType})",
                    task.Exception?.GetBaseException().GetType().Name),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
    }
}
