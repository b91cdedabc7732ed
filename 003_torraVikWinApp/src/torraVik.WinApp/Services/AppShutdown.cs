using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Порядок выхода из приложения (настройки слоёв):
/// сначала останавливается запись — асинхронно, пока объекты ещё
/// живы; затем журнал отменяет зарегистрированные операции; при
/// последнем сеансе настройки уже сохранены и журнал закрыт.
/// Параллельно не останавливается ничего без остановки записи.
/// </summary>
public sealed class AppShutdown
{
    private readonly RecordingController _recording;
    private readonly DiarizationController _diarization;
    private readonly SettingsService _settings;
    private readonly AppStoreHost _store;
    private readonly IDisposable _workerJob;
    private readonly Action _closeJournal;
    private readonly ILogger<AppShutdown> _logger;
    private readonly ModelSetupService? _modelSetup;
    private readonly SoundCheckService? _soundCheck;
    private readonly UpdateService? _update;
    private readonly OverlapController? _overlaps;
    private readonly object _gate = new();
    private Task? _run;
    private volatile bool _started;

    public AppShutdown(
        RecordingController recording,
        DiarizationController diarization,
        SettingsService settings,
        AppStoreHost store,
        IDisposable workerJob,
        Action closeJournal,
        ILogger<AppShutdown> logger,
        ModelSetupService? modelSetup = null,
        SoundCheckService? soundCheck = null,
        UpdateService? update = null,
        OverlapController? overlaps = null)
    {
        _recording = recording;
        _diarization = diarization;
        _settings = settings;
        _store = store;
        _workerJob = workerJob;
        _closeJournal = closeJournal;
        _logger = logger;
        _modelSetup = modelSetup;
        _soundCheck = soundCheck;
        _update = update;
        _overlaps = overlaps;
    }

    /// <summary>Уже запущен (повторный вход в OnCloseRequested — не
    /// второй запуск уборки, а сигнал из окна завершить выход).</summary>
    public bool Started => _started;

    /// <summary>Доклад принят: каждый следующий закрывающий запрос
    /// получает Cancel и сюда уже не заходит — двойной OnExit (гонка за
    /// десятки секунд, вторая попытка модального показа при
    /// незагруженных окон-хозяев) закрыт окончательно.</summary>
    public Task RunAsync()
    {
        // The lock makes RunAsync idempotent. Every call after the first returns the same task, so
        // cleanup runs only once.
        lock (_gate)
        {
            if (_run is not null)
            {
                return _run;
            }

            // Запрет до первого await: после Cancel пользователь может
            // начать запись ещё до того, как поднимется эта задача.
            _started = true;
            // A throw from one BeginExit skips the BeginExit calls after it. It is logged, and the
            // exit still goes on to the cleanup task.
            try
            {
                _recording.BeginExit();
                _diarization.BeginExit();
                _overlaps?.BeginExit();
            }
            catch (Exception fault)
            {
                _logger.LogError(fault, "Выход: запрет новой записи и разметки не выставлен");
            }

            // Task.Run keeps all of RunCoreAsync, including its synchronous start, outside _gate.
            // The lock is released before any step begins.
            _run = Task.Run(RunCoreAsync);
            return _run;
        }
    }

    /// <summary>
    /// Every step goes through StepAsync or its own try/catch. A failing step is logged and the
    /// next one still runs.
    /// </summary>
    private async Task RunCoreAsync()
    {
        // Загрузки моделей и проверки звука останавливаются первыми: их
        // pipeline использует временный каталог в AppData, и запись из
        // другого процесса не надо оставлять идти всю уборку.
        if (_modelSetup is not null)
        {
            await StepAsync("остановка загрузки моделей", _modelSetup.StopAsync).ConfigureAwait(false);
        }
        if (_soundCheck is not null)
        {
            await StepAsync("остановка проверки звука", _soundCheck.StopAsync).ConfigureAwait(false);
        }
        if (_update is not null)
        {
            await StepAsync("остановка скачивания обновления", _update.StopForExitAsync)
                .ConfigureAwait(false);
        }

        // Запись останавливается первой: background-хвосты и их
        // результат уже не приходят, тишину рисует переданный поток, а
        // finalize задерживает очистку аудиофайла до момента, когда его
        // забирает агент разметки. Дальше — отмена разметки (фоновый
        // проход, экранная обработка и автодополнение спорных моментов
        // вместе), запись настроек и закрытие хранилища.
        await StepAsync("остановка записи", _recording.StopAsync).ConfigureAwait(false);
        // Diarization and overlap cancellation run concurrently. A null _overlaps becomes a
        // completed task. If both fail, awaiting WhenAll rethrows only the first exception, so
        // only that one is logged.
        await StepAsync("отмена разметки и обработки", () => Task.WhenAll(
            _diarization.CancelAllAsync(),
            _overlaps?.CancelAllAsync() ?? Task.CompletedTask)).ConfigureAwait(false);
        // Settings are flushed before the store is closed, and both happen after recording and
        // diarization have stopped.
        await StepAsync("сохранение настроек", () => _settings.FlushAsync()).ConfigureAwait(false);
        await StepAsync("закрытие хранилища", () => _store.DisposeAsync().AsTask()).ConfigureAwait(false);

        try { _workerJob?.Dispose(); }
        catch (Exception workerFault)
        {
            _logger.LogError(workerFault, "Выход: объект задания не освобождён");
        }

        // До закрытия журнала: сбой запуска помощника обновления ещё
        // попадает в журнал.
        try { _update?.PrepareExit(); }
        catch (Exception updateFault)
        {
            _logger.LogError(updateFault, "Выход: помощник обновления не запущен");
        }

        // This is the last step. Any exception is swallowed, so the exit task never faults here,
        // and nothing is logged after this call.
        try { _closeJournal(); }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Logs and swallows every exception, including OperationCanceledException, so a step cannot
    /// abort the exit sequence.
    /// </summary>
    private async Task StepAsync(string name, Func<Task> step)
    {
        try
        {
            await step().ConfigureAwait(false);
        }
        catch (Exception fault)
        {
            _logger.LogError(fault, "Выход: шаг «{Step}» завершился с ошибкой", name);
        }
    }
}
