/*
 * Builds the two live capture sources of a conversation (microphone first, system sound second)
 * from a CaptureSetup, gives each channel a display label, and tears both down once with a report.
 * Create connects both sources to the shared stuck-thread registry and stores a device-list
 * delegate. DescribeAsync fetches the active devices through that delegate and matches each
 * channel's selector against them. ReleaseAsync disposes every source, waits for any background
 * stop still running, then records dispose failures and leaks read from the counters. The
 * _released flag makes release happen only once; a repeated call returns an empty report.
 */
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Windows.Recording;

namespace torraVik.Windows.Audio;

/// <summary>
/// Источники разговора на WASAPI: микрофон и системный звук (весь вывод или звук одного процесса) по
/// <see cref="CaptureSetup"/>. Описывает устройства каналов для карточки записи и освобождает источники
/// с отчётом о сбоях и незавершённых остановках.
/// </summary>
public sealed partial class CaptureSources
{
    /// <summary>Сколько ждать фоновую остановку одного источника при освобождении.</summary>
    public static TimeSpan BackgroundStopTimeout { get; } = TimeSpan.FromSeconds(10);

    private readonly CaptureSetup _setup;
    private readonly WasapiCaptureSource[] _sources;
    private readonly ILogger _logger;
    /// <summary>
    /// Supplies the active device list for DescribeAsync; Create sets it to a
    /// CatalogDeviceDirectory's GetActiveDevicesAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<AudioDeviceInfo>>> _getDevices;
    /// <summary>
    /// Stays 0 until the first ReleaseAsync swaps it to 1 with Interlocked.Exchange; any nonzero
    /// value means release has already run.
    /// </summary>
    private int _released;

    private CaptureSources(
        CaptureSetup setup,
        WasapiCaptureSource[] sources,
        Func<CancellationToken, Task<IReadOnlyList<AudioDeviceInfo>>> getDevices,
        ILogger logger)
    {
        _setup = setup;
        _sources = sources;
        _getDevices = getDevices;
        _logger = logger;
    }

    /// <summary>Источники микрофона и системного звука в этом порядке.</summary>
    public IReadOnlyList<IAudioSource> Sources => _sources;

    /// <summary>Создаёт источники; устройства открываются при запуске источников.</summary>
    public static CaptureSources Create(CaptureSetup setup, TimeProvider timeProvider, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        // Both sources share this one logger, created under the WasapiCaptureSource category.
        var logger = loggerFactory.CreateLogger<WasapiCaptureSource>();
        var registry = StuckThreadRegistry.Shared;
        // The microphone turns SilenceRenderer off; the loopback source keeps the option's default
        // of true, which holds a silent render on the output device so loopback keeps flowing in
        // silence.
        var microphone = new WasapiCaptureSource(
            new WasapiCaptureOptions
            {
                Device = setup.Microphone,
                Channel = AudioChannelKind.Microphone,
                EchoCancellation = setup.EchoCancellation,
                SilenceRenderer = false,
            },
            registry,
            timeProvider,
            logger);
        // A null LoopbackProcessId captures all system output; a value limits loopback to that one
        // process.
        var loopback = new WasapiCaptureSource(
            new WasapiCaptureOptions
            {
                Device = setup.Speaker,
                Channel = AudioChannelKind.Loopback,
                ProcessId = setup.LoopbackProcessId,
            },
            registry,
            timeProvider,
            logger);
        var directory = new CatalogDeviceDirectory();
        // The array order is the order Sources exposes: microphone, then loopback.
        return new CaptureSources(
            setup,
            [microphone, loopback],
            directory.GetActiveDevicesAsync,
            loggerFactory.CreateLogger<CaptureSources>());
    }

    /// <summary>
    /// Подписи каналов: имя устройства, которое выберет захват, иначе текст селектора; для звука процесса —
    /// подпись процесса.
    /// </summary>
    public async Task<IReadOnlyDictionary<AudioChannelKind, string>> DescribeAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<AudioDeviceInfo> devices;
        try
        {
            devices = await _getDevices(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled call is not mistaken for an empty device
            // list.
            throw;
        }
        catch (Exception exception)
        {
            LogDevicesUnavailable(_logger, exception);
            // Any other failure is logged and leaves an empty list, so each label falls back to
            // the selector text or the process label.
            devices = [];
        }

        var descriptions = new Dictionary<AudioChannelKind, string>();
        foreach (var source in _sources)
        {
            // The result is keyed by channel, so two sources with the same channel would leave
            // only the last label.
            descriptions[source.Channel] = Describe(source.Options, devices);
        }

        return descriptions;
    }

    private string Describe(WasapiCaptureOptions options, IReadOnlyList<AudioDeviceInfo> devices)
    {
        if (options.ProcessId is uint processId)
        {
            // Process capture never consults the device list: with no description and PID 4242,
            // the label is "процесс PID 4242".
            return _setup.LoopbackProcessDescription ?? $"процесс PID {processId}";
        }

        // A null Device means the channel's default selector from RestartPolicy, matched against
        // the render or capture flow of that channel.
        var selector = options.Device ?? RestartPolicy.DefaultSelectorFor(options.Channel);
        var device = DevicePicker.Pick(devices, selector, RestartPolicy.FlowOf(options.Channel));
        // When no active device matches, the label is the selector's own text.
        return device?.FriendlyName ?? selector.ToString();
    }

    /// <summary>
    /// Освобождает источники один раз. Если остановка какого-то захвата ещё идёт в фоне, вызывает
    /// <paramref name="onWaiting"/> и ждёт её не дольше <see cref="BackgroundStopTimeout"/>; незавершённые
    /// остановки попадают в отчёт.
    /// </summary>
    public async Task<CaptureReleaseReport> ReleaseAsync(Action? onWaiting = null, CancellationToken cancellationToken = default)
    {
        var failures = new List<KeyValuePair<AudioChannelKind, string>>();
        var leaks = new List<KeyValuePair<AudioChannelKind, string>>();
        // Exchange returns the previous value, so only the first caller gets past this point and a
        // second one disposes nothing.
        if (Interlocked.Exchange(ref _released, 1) != 0)
        {
            return new CaptureReleaseReport(failures, leaks);
        }

        foreach (var source in _sources)
        {
            // Each source is disposed on its own, so one source that throws is recorded as a
            // failure and does not keep the other from being disposed.
            try
            {
                await source.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LogDisposeFailed(_logger, source.Channel, exception);
                failures.Add(new(source.Channel, exception.Message));
            }
        }

        // Checked only after disposal, because disposal is what starts the stops being waited for
        // here.
        var unsettled = _sources.Where(BackgroundStopWait.IsUnsettled).ToArray();
        if (unsettled.Length > 0)
        {
            onWaiting?.Invoke();
            // The waits run together, so the total wait is about one BackgroundStopTimeout (10 s)
            // rather than one per source. Cancelling the token makes WaitAsync throw
            // OperationCanceledException, so no report is returned, and the waits themselves are
            // not cancelled.
            await Task.WhenAll(unsettled.Select(source => source.WaitForBackgroundStopAsync(BackgroundStopTimeout)))
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        foreach (var source in _sources)
        {
            // Leaks are read from every source's counters, even when no wait was needed.
            if (BackgroundStopWait.DescribeLeak(source.Counters) is { } leak)
            {
                leaks.Add(new(source.Channel, leak));
            }
        }

        return new CaptureReleaseReport(failures, leaks);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Источники захвата: перечень устройств недоступен, подписи каналов — по селекторам")]
    private static partial void LogDevicesUnavailable(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Источник {Channel} не освободился")]
    private static partial void LogDisposeFailed(ILogger logger, AudioChannelKind channel, Exception exception);
}
