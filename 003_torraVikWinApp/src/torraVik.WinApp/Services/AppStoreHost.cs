using Microsoft.Extensions.Logging;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Services;

/// <summary>Состояние хранилища для верхнего уровня.</summary>
public enum AppStoreStatus
{
    Opening,
    Migrating,
    Ready,
    Failed,
}

/// <param name="Status">Текущий этап.</param>
/// <param name="Code">Код сбоя; <see langword="null"/>,
/// пока сбоя нет.</param>
/// <param name="Problem">Текст для журнала; на экран
/// выводится только код.</param>
public sealed record AppStoreState(
    AppStoreStatus Status,
    StoreErrorCode? Code = null,
    string? Problem = null);

/// <summary>
/// Открывает и хранит открытое хранилище сеансов для всей оболочки:
/// момент открытия наблюдается (журнал, будущий первый шаг запуска),
/// повторное открытие идёт через тот же путь проверки и повышения схемы,
/// а закрытие не передвигает вперёд: явный перевод каждого
/// сеанса в файл остаётся только в сборщике (при выходе — в
/// остановке, под надзором своего владельца).
/// </summary>
public sealed class AppStoreHost : IAsyncDisposable
{
    private readonly string _rootDirectory;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly UiPoster _post;
    private readonly Func<SessionStoreOptions, SessionStoreOptions> _configure;
    private readonly Func<SessionStoreOptions, TimeProvider, ILoggerFactory,
        CancellationToken, Task<SessionStore>> _open;
    private readonly ILogger<AppStoreHost> _logger;
    /// <summary>
    /// One permit serialises OpenAsync, RetryAsync and DisposeAsync. Dispose waits for an open that
    /// is in progress.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private SessionStore? _store;
    /// <summary>
    /// State reads Opening even before OpenAsync is first called.
    /// </summary>
    private AppStoreState _state = new(AppStoreStatus.Opening);
    private bool _disposed;

    public AppStoreHost(
        string rootDirectory,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        UiPoster post,
        Func<SessionStoreOptions, SessionStoreOptions>? configure = null)
        : this(rootDirectory, timeProvider, loggerFactory, post, configure,
            SessionStore.OpenAsync)
    {
    }

    /// <summary>Открывание хранилища подменяется (проверка состояния
    /// <see cref="AppStoreStatus.Ready"/> до нормального выхода).</summary>
    internal AppStoreHost(
        string rootDirectory,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        UiPoster post,
        Func<SessionStoreOptions, SessionStoreOptions>? configure,
        Func<SessionStoreOptions, TimeProvider, ILoggerFactory,
            CancellationToken, Task<SessionStore>> open)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(open);

        _rootDirectory = rootDirectory;
        _timeProvider = timeProvider;
        _loggerFactory = loggerFactory;
        _post = post;
        // A null configure means the default options are used unchanged.
        _configure = configure ?? (options => options);
        _open = open;
        _logger = loggerFactory.CreateLogger<AppStoreHost>();
    }

    /// <summary>Путь базы (для показа пользователю).</summary>
    public string RootDirectory => _rootDirectory;

    /// <summary>Текущее состояние (опрос; для результата актуальнее
    /// она и так держится в порядковой очереди).</summary>
    public AppStoreState State => Volatile.Read(ref _state);

    /// <summary>Открытое хранилище — только в состоянии
    /// <see cref="AppStoreStatus.Ready"/>.</summary>
    public SessionStore? Store => State.Status == AppStoreStatus.Ready
        ? Volatile.Read(ref _store)
        : null;

    /// <summary>Изменение состояния. Вызывается в порядке изменения
    /// состояния (очередь UI).</summary>
    public event Action<AppStoreState>? StateChanged;

    /// <summary>Открывает хранилище в фоне: сначала
    /// <see cref="AppStoreStatus.Opening"/>, при пути повышения схемы —
    /// <see cref="AppStoreStatus.Migrating"/> через наблюдение
    /// переноса.</summary>
    /// <remarks>Повторный запрос при уже открытом хранилище ничего не делает;
    /// при не открытом — новая попытка (исключения перехвата к этому
    /// моменту уже не ждут — они на своей задаче без ожидания, поэтому
    /// возврат → выход из программы минует закрытие хранилища).</remarks>
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // If cancellation fires here, the gate was never taken, and the finally block below is not
        // reached.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // After Failed, _store is still null, so a repeated call starts a fresh attempt. Once
            // the host is open or disposed, a call does nothing.
            if (_disposed || _store is not null)
            {
                return;
            }

            // Each attempt resets the state to Opening, replacing the Failed state of the previous
            // attempt.
            SetState(new AppStoreState(AppStoreStatus.Opening));
            try
            {
                // configure receives these defaults and its result is used as returned. It may
                // override RootDirectory, CreateIfMissing or MigrationStarting.
                var options = _configure(new SessionStoreOptions
                {
                    RootDirectory = _rootDirectory,
                    CreateIfMissing = true,
                    MigrationStarting = OnMigrationStarting,
                });
                var store = await _open(options, _timeProvider, _loggerFactory,
                    cancellationToken).ConfigureAwait(false);
                // The store is written before the Ready state. The Store property reads the state
                // first, so a reader that sees Ready also sees the store.
                Volatile.Write(ref _store, store);
                _logger.LogInformation("Хранилище открыто");
                SetState(new AppStoreState(AppStoreStatus.Ready));
            }
            catch (SessionStoreException fault)
            {
                // Only the code goes into the warning. The message is kept in the state for the
                // Problem field.
                _logger.LogWarning("Хранилище не открыто: {Code}", fault.Code);
                SetState(new AppStoreState(AppStoreStatus.Failed, fault.Code, fault.Message));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Повторное открытие после сбоя с кодом
    /// <see cref="StoreErrorCode.MigrationFailed"/>: снова тот же
    /// путь проверки и переноса (перенос, начатый повторно,
    /// продолжается с места стоп-точки без разрушительных действий).</summary>
    public Task RetryAsync(CancellationToken cancellationToken = default) =>
        OpenAsync(cancellationToken);

    /// <summary>Закрывает хранилище (единственный владелец
    /// графа объектов — провода сборщика).</summary>
    public async ValueTask DisposeAsync()
    {
        // No cancellation token here: closing always waits for the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }
            // Setting _disposed first prevents any later OpenAsync from reopening. State is not
            // changed, but Store returns null from now on because _store is cleared.
            _disposed = true;
            var store = Interlocked.Exchange(ref _store, null);
            if (store is not null)
            {
                await store.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnMigrationStarting(int from, int to)
    {
        // from and to are the schema versions reported by the store when the migration starts.
        _logger.LogInformation("Хранилище: перенос схемы {From} → {To}", from, to);
        SetState(new AppStoreState(AppStoreStatus.Migrating));
    }

    /// <summary>Записывает состояние и сообщает его в UI-поток в
    /// порядке записей.</summary>
    private void SetState(AppStoreState state)
    {
        // Each posted delegate captures its own state value. Handlers therefore see every state in
        // write order even if _state has already moved on.
        Volatile.Write(ref _state, state);
        _post(() => StateChanged?.Invoke(state));
    }
}
