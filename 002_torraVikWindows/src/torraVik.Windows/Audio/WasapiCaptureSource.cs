/*
 * Keeps capture of one channel running on WASAPI. StartAsync builds a DeviceSupervisor from a
 * WASAPI opener, a device directory and, for per-process capture, a process watch. It stores the
 * supervisor under the lock, subscribes to Windows device notifications that post into it, then
 * starts it. StopAsync marks the source stopped once, releases the subscription before stopping
 * the supervisor, and DisposeAsync is just StopAsync. Counters merges the supervisor's packet
 * counts with the per-source diagnostics, which exist from construction on. A source can be
 * started once and cannot be started again after it stops.
 */
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Audio.Capture;

namespace torraVik.Windows.Audio;

/// <summary>
/// Источник звука одного канала на WASAPI: супервизор держит захват живым (перезапуски после смены устройств,
/// остановок и зависших потоков), уведомления устройств приходят от подписки Windows, завершение целевого
/// процесса — от наблюдения за процессом.
/// </summary>
public sealed partial class WasapiCaptureSource : IAudioSource
{
    private readonly WasapiCaptureOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly CaptureDiagnostics _diagnostics;
    /// <summary>
    /// Guards _supervisor, _subscription and _stopped; readers copy a field under it and use the
    /// copy outside.
    /// </summary>
    private readonly Lock _gate = new();
    private DeviceSupervisor? _supervisor;
    private DeviceNotificationSubscription? _subscription;
    private bool _stopped;

    internal WasapiCaptureSource(
        WasapiCaptureOptions options,
        StuckThreadRegistry registry,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _options = options;
        _timeProvider = timeProvider;
        _logger = logger;
        // Diagnostics belong to the source, not to a start, so Counters and
        // WaitForBackgroundStopAsync work both before StartAsync and after StopAsync.
        _diagnostics = new CaptureDiagnostics(registry, options.Channel);
    }

    /// <inheritdoc />
    public AudioChannelKind Channel => _options.Channel;

    /// <inheritdoc />
    public AudioSourceTiming Timing => AudioSourceTiming.Live;

    internal WasapiCaptureOptions Options => _options;

    /// <summary>Счётчики пакетов всех попыток, перезапусков и зависших потоков канала.</summary>
    public WasapiCaptureCounters Counters
    {
        get
        {
            DeviceSupervisor? supervisor;
            using (_gate.EnterScope())
            {
                supervisor = _supervisor;
            }

            // Before StartAsync the packet counts are all zero and restarts and open failures are
            // 0, while the diagnostic counts are still read from _diagnostics.
            var packets = supervisor?.Counters ?? default;
            return new WasapiCaptureCounters(
                packets.Packets,
                packets.EmptyPackets,
                packets.TimestampErrors,
                packets.Forwarded,
                packets.SinkRejected,
                packets.MalformedPackets,
                packets.CallbackErrors,
                _diagnostics.HandlerErrors,
                _diagnostics.UnstoppedThreads,
                _diagnostics.UnstoppedRenderThreads,
                _diagnostics.LateStoppedThreads,
                supervisor?.Restarts ?? 0,
                supervisor?.OpenFailures ?? 0);
        }
    }

    /// <inheritdoc />
    public async Task StartAsync(IAudioSink sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // A process watch is opened only when a ProcessId is set; without one the supervisor gets
        // null.
        var watch = _options.ProcessId is uint processId ? SystemProcessWatch.Open(processId, _logger) : null;
        var supervisor = new DeviceSupervisor(
            _options,
            sink,
            new WasapiCaptureOpener(_options, sink, _logger, _diagnostics),
            new CatalogDeviceDirectory(),
            _timeProvider,
            _logger,
            _diagnostics,
            watch);
        using (_gate.EnterScope())
        {
            // A stopped source throws ObjectDisposedException before the already-started check, so
            // after StopAsync the start error is always ObjectDisposedException.
            ObjectDisposedException.ThrowIf(_stopped, this);
            if (_supervisor is not null)
            {
                throw new InvalidOperationException("Источник уже запущен.");
            }

            _supervisor = supervisor;
        }

        // Без подписки захват работает, но смену устройств замечает только по остановке потока.
        try
        {
            _subscription = DeviceNotificationSubscription.Create(supervisor.Post, _diagnostics);
        }
        catch (Exception exception)
        {
            LogSubscriptionFailed(_logger, _options.Channel, exception);
        }

        // The supervisor starts whether or not the subscription was created.
        await supervisor.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        DeviceSupervisor? supervisor;
        DeviceNotificationSubscription? subscription;
        using (_gate.EnterScope())
        {
            if (_stopped)
            {
                return;
            }

            // Set even if the source was never started, so a later StartAsync throws and a second
            // StopAsync returns at once.
            _stopped = true;
            supervisor = _supervisor;
            subscription = _subscription;
            _subscription = null;
        }

        // The subscription that feeds supervisor.Post is released before the supervisor is
        // stopped.
        subscription?.Dispose();
        if (supervisor is not null)
        {
            // The cancellation token is not passed on, so the supervisor's stop runs to
            // completion.
            await supervisor.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ждёт фоновых сторожей зависших остановок захвата и тихого рендера не дольше <paramref name="timeout"/>;
    /// <see langword="false"/> — не дождался.
    /// </summary>
    public Task<bool> WaitForBackgroundStopAsync(TimeSpan timeout) => _diagnostics.WaitBackgroundAsync(timeout);

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Захват {Channel}: подписка на уведомления устройств не установлена, смена устройств замечается только по остановке захвата")]
    private static partial void LogSubscriptionFailed(ILogger logger, AudioChannelKind channel, Exception exception);
}
