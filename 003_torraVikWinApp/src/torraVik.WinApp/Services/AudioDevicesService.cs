using torraVik.Windows.Audio;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Актуальный список аудиоустройств для выбора на панели записи.</summary>
public sealed record AudioDeviceLists(
    IReadOnlyList<AudioDeviceInfo> Capture,
    IReadOnlyList<AudioDeviceInfo> Render,
    bool Failed);

/// <summary>
/// Серверная сторона списка устройств: читает каталог в фоне и наблюдает его изменения, пока на него есть подписчики —
/// страницы, которые показывают список (их может быть несколько сразу, например при жестовой навигации назад).
/// Наблюдением владеет только сервис: он не выдаёт его наружу и снимает ровно когда подписчиков не осталось и сервис закрыт.
/// </summary>
public sealed class AudioDevicesService : IDisposable
{
    private readonly Func<IReadOnlyList<AudioDeviceInfo>> _readCatalog;
    private readonly Func<Action, IDisposable>? _startWatcher;
    private readonly UiPoster _post;
    private readonly ILogger<AudioDevicesService> _logger;

    // Состояние наблюдения меняется нетривиально — подписка и снятие могут идти подряд на разных потоках, — но лобовое
    // «если есть подписчики, пусть наблюдается» состояние не фиксирует: последнее решение сервис вычислил бы для
    // подписки, а это решение мог сделать раньше — и подписчики оказались бы без наблюдения. Поэтому все решения о
    // наблюдении считаются в одной критической секции от текущего состояния, а их исполнение встаёт в очередь, чтобы и
    // само оно не расходилось с порядком решений. Одновременное поднятие двух наблюдений — ложный сбой: нативный
    // регистратор принимает одну регистрацию на процесс.
    private readonly object _gate = new();
    private Action? _changed;
    private bool _disposed;
    private IDisposable? _watcher;
    private Task _lifecycle = Task.CompletedTask;

    public AudioDevicesService(
        Func<IReadOnlyList<AudioDeviceInfo>> readCatalog,
        Func<Action, IDisposable>? startWatcher,
        UiPoster post,
        ILogger<AudioDevicesService> logger)
    {
        ArgumentNullException.ThrowIfNull(readCatalog);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        _readCatalog = readCatalog;
        _startWatcher = startWatcher;
        _post = post;
        _logger = logger;
    }

    /// <summary>
    /// Изменения каталога — на UI-потоке. Наблюдение поднимается ровно с первой подпиской и снимается с последней.
    /// Без наблюдателя событие не приходит.
    /// </summary>
    public event Action? Changed
    {
        add
        {
            lock (_gate)
            {
                var hadSubscribers = _changed != null;
                _changed += value;
                // Only the transition from no subscribers to some triggers a decision. Adding null
                // leaves _changed null and changes nothing.
                if (!hadSubscribers && _changed != null)
                {
                    ReconcileLocked();
                }
            }
        }
        remove
        {
            lock (_gate)
            {
                var hadSubscribers = _changed != null;
                _changed -= value;
                if (hadSubscribers && _changed == null)
                {
                    ReconcileLocked();
                }
            }
        }
    }

    /// <summary>
    /// Перечитывает каталог в фоне и отдаёт его разбитым по направлениям; при сбое списки пусты и отмечен сбой.
    /// </summary>
    public Task<AudioDeviceLists> GetAsync() => Task.Run(Read);

    /// <summary>Снимает наблюдение (если оно есть) и закрывает сервис; повторный вызов ничего не делает.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Cleared now, so OnWatcherChanged posts nothing while the queued removal of the
            // watcher has not run yet.
            _changed = null;
            ReconcileLocked();
        }
    }

    /// <summary>По завершении возвращает очередь решений о наблюдении — тестам есть когда сверять результат.</summary>
    internal Task LifecycleSettledAsync()
    {
        lock (_gate)
        {
            // This is the tail of the queue at the time of the call; later decisions are not
            // included.
            return _lifecycle;
        }
    }

    private AudioDeviceLists Read()
    {
        try
        {
            var catalog = _readCatalog();
            // Devices whose Flow is neither Capture nor Render go to neither list.
            var capture = catalog.Where(device => device.Flow is AudioDeviceFlow.Capture).ToArray();
            var render = catalog.Where(device => device.Flow is AudioDeviceFlow.Render).ToArray();
            _logger.LogDebug("Список устройств обновлён: захват {Capture}, вывод {Render}", capture.Length, render.Length);
            return new AudioDeviceLists(capture, render, false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Каталог устройств не прочитан ({ErrorType})", exception.GetType().Name);
            // Empty lists together with Failed let the page tell "no devices" apart from "catalog
            // not read".
            return new AudioDeviceLists([], [], true);
        }
    }

    // Сверяет наблюдение с текущим состоянием. Вызывается под _gate: желаемое состояние фиксируется здесь же, а сам
    // запуск или снятие наблюдения встают в очередь. При равенстве ничего не делает.
    private void ReconcileLocked()
    {
        // Without a watcher factory nothing is ever observed, and Changed never fires.
        if (_startWatcher == null)
        {
            return;
        }
        // The desired state is taken from the current state under _gate, and the queued Apply runs
        // in the same order as the decisions. A late "stop" can therefore never overtake a newer
        // "start".
        var want = _changed != null && !_disposed;
        // Решения очереди не берут свою блокировку, поэтому очередь не может ждать ровно ту критическую секцию, из
        // которой решения приходят: запустится она на пуле по готовности.
        _lifecycle = _lifecycle.ContinueWith(
            _ => Apply(want),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    // На потоке решений: два решения подряд не теряют друг друга.
    private void Apply(bool want)
    {
        try
        {
            // _watcher is touched only from queued continuations. They run one at a time in
            // decision order, so it needs no lock.
            if (want && _watcher == null)
            {
                _watcher = _startWatcher!(OnWatcherChanged);
            }
            else if (!want && _watcher != null)
            {
                var watcher = _watcher;
                // Cleared before Dispose so that a throwing Dispose still leaves the field empty,
                // and the next "start" decision creates a new watcher.
                _watcher = null;
                watcher.Dispose();
            }
        }
        catch (Exception exception)
        {
            // A failed start leaves _watcher null. It is retried only when the subscriber count
            // next goes from none to some.
            _logger.LogWarning("Наблюдатель устройств не {Action} ({ErrorType})",
                want ? "запущен" : "остановлен", exception.GetType().Name);
        }
    }

    // Срабатывает на системном потоке: перечитывать каталог и регистрировать COM там нельзя — каждый подписчик
    // перечитывает сам.
    private void OnWatcherChanged()
    {
        Action? handler;
        lock (_gate)
        {
            // Delegates are immutable, so this snapshot can be invoked on the UI thread after the
            // lock is released.
            handler = _changed;
        }
        if (handler != null)
        {
            _post(handler);
        }
    }
}
