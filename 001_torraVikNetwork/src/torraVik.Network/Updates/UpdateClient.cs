/*
 * Holds the shared state and lifecycle of the update client: options, the two HTTP clients, the
 * source list and the gate that allows at most one check and one download at a time. The public
 * constructor uses product HTTPS handlers and subscribes to OS network availability changes.
 * FromDirectory builds the same client over a directory handler with fixed sources, and the
 * internal constructor accepts any handler and sources. Enter and Leave bracket each operation
 * under _gate. Dispose cancels _lifetime but leaves disposing it to the last Leave while an
 * operation is still running.
 */
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using torraVik.Core.Update;

namespace torraVik.Network.Updates;

/// <summary>
/// Проверка обновления и докачка установщика по HTTPS из одного набора
/// источников по очереди. Книга доверия снаружи: клиент только достаёт
/// байты — подтверждает их <see cref="UpdateManifestReader"/>. Один экземпляр
/// делает не больше одной проверки и не больше одного скачивания за раз.
/// </summary>
public sealed partial class UpdateClient : IDisposable
{
    /// <summary>
    /// Suffixes appended to the final path: partial data and its resume state sit beside the target
    /// until commit.
    /// </summary>
    private const string PartSuffix = ".part";
    private const string StateSuffix = ".part.json";

    /// <summary>
    /// Base for directory-mode URIs; requests built on it go through DirectorySourceHandler.
    /// </summary>
    private static readonly Uri DirectoryBase = new("https://update-source.invalid/");
    private const string DirectoryDownloadSegment = "github/";

    /// <summary>Источники каталога: сперва site, дальше github как резерв.</summary>
    private static IReadOnlyList<UpdateSource> DirectorySources { get; } =
        [
            new UpdateSource(
                "directory-site",
                new Uri(DirectoryBase, "site/torravik-update.json"),
                new Uri(DirectoryBase, "site/"),
                VersionedFiles: false),
            new UpdateSource(
                "directory-github",
                new Uri(DirectoryBase, "github/latest/torravik-update.json"),
                new Uri(DirectoryBase, DirectoryDownloadSegment),
                VersionedFiles: true),
        ];

    /// <summary>
    /// Pause between commit tries and the number of tries, used by CommitAsync when the move fails
    /// with an I/O or access error.
    /// </summary>
    private static readonly TimeSpan CommitPause = TimeSpan.FromMilliseconds(200);
    private const int CommitAttempts = 3;

    private readonly UpdateClientOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<UpdateClient> _logger;
    private readonly HttpMessageHandler _manifestHandler;
    private readonly HttpMessageHandler _downloadHandler;
    private readonly HttpClient _manifestClient;
    private readonly HttpClient _downloadClient;
    private readonly IReadOnlyList<UpdateSource> _sources;
    private readonly DownloadSeams _seams;
    private readonly ResumableTransfer _transfer;
    /// <summary>
    /// Cancelled by Dispose; every check and download links its token to this one.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _checking, _downloading, _disposed, _watchingNetwork and the read of the
    /// NetworkAvailable handlers.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly bool _isDirectory;

    private bool _checking;
    private bool _downloading;
    private bool _disposed;
    private bool _watchingNetwork;

    /// <summary>
    /// Локальный каталог вместо продуктового HTTPS: транспорт заменён, книга доверия
    /// по-прежнему проверяет байты, докачка, ход и отмена идут по тем же правилам.
    /// </summary>
    /// <param name="directory">Каталог, из которого отдаются манифест и файлы выпуска.</param>
    /// <param name="bytesPerSecond">Ограничение скорости отдачи из каталога.</param>
    public static UpdateClient FromDirectory(
        string directory,
        long? bytesPerSecond,
        UpdateClientOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        var handler = new DirectorySourceHandler(directory, bytesPerSecond, timeProvider, true);
        // Directory mode uses one handler for both clients and calls the private constructor
        // directly, so there is no OS network subscription. isDirectory also turns off the offline
        // shortcut and the network event.
        return new(options, timeProvider, loggerFactory, handler, handler, DirectorySources,
            new DownloadSeams(), isDirectory: true);
    }

    /// <summary>
    /// Validated runs while the base-call arguments are evaluated, so bad options throw before any
    /// handler is created.
    /// </summary>
    public UpdateClient(
        UpdateClientOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
        : this(options, timeProvider, loggerFactory,
            ProductHttp.CreateHandler(Validated(options).ManifestConnectTimeout),
            ProductHttp.CreateHandler(options.DownloadConnectTimeout),
            UpdateSources.Product,
            new DownloadSeams { NetworkAvailable = NetworkInterface.GetIsNetworkAvailable })
    {
        // Only this constructor subscribes; _watchingNetwork tells Dispose to unsubscribe.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _watchingNetwork = true;
    }

    /// <summary>Транспорт и источники задаются снаружи.</summary>
    internal UpdateClient(
        UpdateClientOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        HttpMessageHandler handler,
        IReadOnlyList<UpdateSource> sources,
        DownloadSeams? seams = null)
        : this(
            options,
            timeProvider,
            loggerFactory,
            handler,
            handler,
            sources,
            seams ?? DownloadSeams.Default)
    {
    }

    private UpdateClient(
        UpdateClientOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        HttpMessageHandler manifestHandler,
        HttpMessageHandler downloadHandler,
        IReadOnlyList<UpdateSource> sources,
        DownloadSeams seams,
        bool isDirectory = false)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(manifestHandler);
        ArgumentNullException.ThrowIfNull(sources);
        Validated(options);
        _options = options;
        _time = timeProvider;
        _logger = loggerFactory.CreateLogger<UpdateClient>();
        _manifestHandler = manifestHandler;
        _downloadHandler = downloadHandler;
        _sources = sources;
        _seams = seams;
        _isDirectory = isDirectory;
        // The client timeout is infinite; manifest requests carry their own per-request timeout
        // token instead.
        _manifestClient = new HttpClient(manifestHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // When one handler serves both clients, only the manifest client disposes it, so it is not
        // disposed twice.
        _downloadClient = new HttpClient(downloadHandler, disposeHandler: !ReferenceEquals(
            manifestHandler, downloadHandler))
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _transfer = new ResumableTransfer(
            _downloadClient,
            timeProvider,
            new ResumableOptions(options.Retries, options.RetryDelays, options.StallTimeout, options.BufferBytes),
            seams);
    }

    /// <summary>Сеть снова доступна; поднимается на пуле потоков.</summary>
    public event Action? NetworkAvailable;

    /// <summary>Конвейер, через который идёт скачивание выпусков.</summary>
    internal HttpMessageHandler DownloadHandler => _downloadHandler;

    /// <summary>Конвейер проверки манифеста.</summary>
    internal HttpMessageHandler ManifestHandler => _manifestHandler;

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Cancelling first makes any running check or download stop through its linked token.
            _lifetime.Cancel();
            if (_watchingNetwork)
            {
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                _watchingNetwork = false;
            }

            if (!_checking && !_downloading)
            {
                // Идущие проверка и скачивание освобождают источник отмены сами, в Leave.
                _lifetime.Dispose();
            }
        }

        _manifestClient.Dispose();
        _downloadClient.Dispose();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        HandleNetworkAvailability(e.IsAvailable);

    /// <summary>
    /// Сеть вернулась — <see cref="NetworkAvailable"/> на пуле потоков, чтобы не
    /// задерживать поток, на котором система поднимает событие. Для каталога
    /// событие не поднимается.
    /// </summary>
    internal void HandleNetworkAvailability(bool available)
    {
        if (!available || _isDirectory)
        {
            return;
        }

        Action? handlers;
        using (_gate.EnterScope())
        {
            // После Dispose событие не поднимается.
            handlers = _disposed ? null : NetworkAvailable;
        }

        if (handlers is null)
        {
            return;
        }

        // Handlers are snapshotted under the gate and invoked outside it on the thread pool. A
        // handler exception is logged by type name and swallowed, so it does not escape the pool
        // thread.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                handlers();
            }
            catch (Exception exception)
            {
                _logger.LogError("Обновление: сбой обработчика «сеть появилась» ({ErrorType})", exception.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Rejects negative retries, a non-positive buffer size and any zero or negative timeout; zero
    /// retries is allowed. Returns the same options so it can be used inline in constructor
    /// chaining.
    /// </summary>
    private static UpdateClientOptions Validated(UpdateClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentOutOfRangeException.ThrowIfNegative(options.Retries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.BufferBytes);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.StallTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.ManifestRequestTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.ManifestConnectTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.DownloadConnectTimeout, TimeSpan.Zero);
        return options;
    }

    /// <summary>
    /// Claims the check or download slot. The two slots are independent, so a check and a download
    /// may run together, but a second operation of the same kind throws InvalidOperationException.
    /// </summary>
    private void Enter(bool check)
    {
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (check ? _checking : _downloading)
            {
                throw new InvalidOperationException(check
                    ? "Проверка обновления уже идёт: один экземпляр делает не больше одной проверки за раз."
                    : "Скачивание обновления уже идёт: один экземпляр качает не больше одного установщика за раз.");
            }

            if (check)
            {
                _checking = true;
            }
            else
            {
                _downloading = true;
            }
        }
    }

    private void Leave(bool check)
    {
        using (_gate.EnterScope())
        {
            if (check)
            {
                _checking = false;
            }
            else
            {
                _downloading = false;
            }

            // The last operation to leave after Dispose disposes _lifetime, since Dispose kept it
            // alive while operations were running.
            if (_disposed && !_checking && !_downloading)
            {
                _lifetime.Dispose();
            }
        }
    }
}
