/*
 * Turns audio device notifications into one delayed callback. Start builds the watcher, creates an
 * enumerator and a notification client, and routes all four event kinds to Notify. If subscribing
 * throws, the half-built watcher is disposed and the exception rethrown. Notify arms a one-shot
 * timer only when _pending changes from 0 to 1, so a burst of events within Debounce produces a
 * single OnTimer call, which clears _pending and runs the callback. Dispose, guarded by _disposed,
 * unhooks the client, then releases the enumerator and finally the timer.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace torraVik.Windows.Audio;

/// <summary>
/// Наблюдатель устройств аудиосистемы: смена устройства по умолчанию, состояния, добавление и удаление.
/// </summary>
/// <remarks>
/// Подписка нужна только для ответа на вопрос «изменилось ли что-нибудь». События серии склеиваются: первое запускает
/// отложенный таймер с <see cref="Debounce"/>, последующие до его срабатывания ничего не меняют.
/// </remarks>
public sealed partial class AudioDeviceWatcher : IDisposable
{
    /// <summary>Отложенное склеивание событий одной смены.</summary>
    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(300);

    private readonly Action _onChanged;
    private readonly ILogger _logger;
    private readonly ITimer _timer;
    private MMDeviceEnumerator? _enumerator;
    private MMDeviceNotificationClient? _client;
    /// <summary>
    /// _pending stays 1 from the first event of a burst until OnTimer runs; _disposed goes from 0
    /// to 1 once and never back.
    /// </summary>
    private int _pending;
    private int _disposed;

    private AudioDeviceWatcher(Action onChanged, TimeProvider timeProvider, ILogger logger)
    {
        _onChanged = onChanged;
        _logger = logger;
        // The timer starts disarmed, with an infinite due time and period; only Notify arms it,
        // and each arming fires once.
        _timer = timeProvider.CreateTimer(OnTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Запускает наблюдателя с уже установленной подпиской. При ошибке установки отказывает целиком.</summary>
    /// <param name="onChanged">Выполняется на потоке таймера.</param>
    public static AudioDeviceWatcher Start(Action onChanged, TimeProvider timeProvider, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        var watcher = new AudioDeviceWatcher(onChanged, timeProvider, logger);
        try
        {
            watcher.Subscribe();
            return watcher;
        }
        catch
        {
            watcher.Dispose();
            throw;
        }
    }

    /// <summary>Наблюдатель без подписки на устройства.</summary>
    internal static AudioDeviceWatcher CreateDetached(Action onChanged, TimeProvider timeProvider, ILogger logger)
    {
        // No enumerator or client is created, so changes arrive only through direct Notify calls,
        // and Dispose goes straight to the timer.
        return new AudioDeviceWatcher(onChanged, timeProvider, logger);
    }

    public void Dispose()
    {
        // The exchange makes a repeated or concurrent Dispose return at once, so cleanup runs a
        // single time.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        var client = _client;
        if (client is not null)
        {
            try
            {
                client.DefaultDeviceChanged -= OnDefaultDeviceChanged;
                client.DeviceStateChanged -= OnDeviceStateChanged;
                client.DeviceAdded -= OnDeviceNotification;
                client.DeviceRemoved -= OnDeviceNotification;
                client.Dispose();
            }
            catch (Exception ex)
            {
                // Failures while unhooking are logged by exception type only and do not stop the
                // enumerator and timer from being released.
                SafeLog(() => LogUnsubscribeFailed(_logger, ex.GetType().Name));
            }
        }

        try
        {
            _enumerator?.Dispose();
        }
        catch (Exception ex)
        {
            SafeLog(() => LogUnsubscribeFailed(_logger, ex.GetType().Name));
        }

        _timer.Dispose();
    }

    /// <summary>Событие оповещения устройств: склеивает серию в один отложенный вызов.</summary>
    internal void Notify()
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Example: events at 0, 100 and 250 ms; only the first sees 0 and arms the timer for
            // 300 ms, the others find 1 and return, so the callback runs once at about 300 ms.
            if (Interlocked.Exchange(ref _pending, 1) == 0)
            {
                _timer.Change(Debounce, Timeout.InfiniteTimeSpan);
            }
        }
        catch (Exception)
        {
            // Событие пришло уже после освобождения наблюдателя.
        }
    }

    private void Subscribe()
    {
        var enumerator = new MMDeviceEnumerator();
        // Each field is set as soon as its object exists, so if a later step throws, the Dispose
        // call in Start still releases what was already created.
        _enumerator = enumerator;
        var client = enumerator.CreateNotificationClient(false);
        _client = client;
        client.DefaultDeviceChanged += OnDefaultDeviceChanged;
        client.DeviceStateChanged += OnDeviceStateChanged;
        client.DeviceAdded += OnDeviceNotification;
        client.DeviceRemoved += OnDeviceNotification;
    }

    private void OnDefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs e)
    {
        Notify();
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
    {
        Notify();
    }

    private void OnDeviceNotification(object? sender, DeviceNotificationEventArgs e)
    {
        Notify();
    }

    private void OnTimer(object? state)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Событие, пришедшее в ходе обработки, назначает новый таймер, значит следующий такт неизбежен.
        Volatile.Write(ref _pending, 0);
        try
        {
            // Callback exceptions are logged and swallowed on the timer thread; since _pending was
            // already cleared, the next event can arm the timer again.
            _onChanged();
        }
        catch (Exception ex)
        {
            SafeLog(() => LogCallbackFailed(_logger, ex.GetType().Name));
        }
    }

    private static void SafeLog(Action log)
    {
        CaptureAttempt.TryLog(log);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Наблюдатель устройств: обработчик изменений завершился исключением ({ErrorType})")]
    private static partial void LogCallbackFailed(ILogger logger, string errorType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Наблюдатель устройств: подписку снять не удалось ({ErrorType})")]
    private static partial void LogUnsubscribeFailed(ILogger logger, string errorType);
}
