/*
 * Plays audio pulled from a PlaybackPull through a WASAPI player and reports how many frames have
 * been heard. OpenAsync picks a route and builds the player, either on a chosen device in shared
 * event mode or on Windows default-stream routing. It then attaches a PullWaveProvider and
 * subscribes to stop events. StartAsync, PauseAsync and ResetAsync drive the player, and
 * RenderedFrames feeds the device position and the delivered frame count into RenderClock. All
 * mutable fields change under _gate; the player, device and enumerator belong to this object and
 * are released in DisposeAsync. The expected order is open once, then start, pause and reset as
 * needed, then dispose.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using torraVik.Core.Playback;
using torraVik.Windows.Audio;

namespace torraVik.Windows.Playback;

/// <summary>
/// Вывод плеера на устройство WASAPI: рендер сам вытягивает кадры через <see cref="PullWaveProvider"/>,
/// слышимая позиция считается <see cref="RenderClock"/>. Без выбранного устройства вывод следует за
/// устройством по умолчанию (маршрутизация потока Windows).
/// </summary>
public sealed partial class WasapiPlaybackOutput : IPlaybackOutput
{
    /// <summary>
    /// Latency passed to the player builder.
    /// </summary>
    private const int LatencyMilliseconds = 100;
    /// <summary>
    /// Rate that RenderedFrames counts in; the device position is rescaled to it whatever the
    /// device's own rate is.
    /// </summary>
    private const int OutputRate = 16000;

    private readonly DeviceSelector _selector;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    /// <summary>
    /// One clock serves every open; OpenAsync and ResetAsync reset it.
    /// </summary>
    private readonly RenderClock _clock = new();
    /// <summary>
    /// Creation timestamp; every clock update gets the time elapsed since then.
    /// </summary>
    private readonly long _createdAt;
    private WasapiPlayer? _player;
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private PullWaveProvider? _provider;
    /// <summary>
    /// DeliveredFrames as of the last reset, subtracted so the clock counts delivery from zero.
    /// Example: after a reset at 48000 delivered, a later count of 48160 gives 160.
    /// </summary>
    private long _deliveredBase;
    /// <summary>
    /// Makes the clock's OnStarted run once per open or reset, not again when playback resumes
    /// after a pause.
    /// </summary>
    private bool _started;
    private bool _disposed;

    /// <summary>Вывод на устройство по умолчанию.</summary>
    public WasapiPlaybackOutput(TimeProvider timeProvider, ILogger<WasapiPlaybackOutput> logger)
        : this(DeviceSelector.DefaultConsole, timeProvider, logger)
    {
    }

    /// <summary>Вывод на выбранное устройство.</summary>
    public WasapiPlaybackOutput(DeviceSelector selector, TimeProvider timeProvider, ILogger<WasapiPlaybackOutput> logger)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _selector = selector;
        _timeProvider = timeProvider;
        _logger = logger;
        _createdAt = timeProvider.GetTimestamp();
    }

    /// <inheritdoc />
    public event Action<PlaybackOutputException>? Faulted;

    /// <inheritdoc />
    public long RenderedFrames
    {
        get
        {
            using (_gate.EnterScope())
            {
                // Before open and after dispose nothing has been rendered, so the result is 0.
                if (_player is not { } player || _provider is not { } provider)
                {
                    return 0;
                }

                var format = player.OutputWaveFormat;
                // Byte position divided by BlockAlign gives device frames, rescaled to 16 kHz.
                // Example: a 48 kHz device with BlockAlign 8 at byte 384000 has 48000 frames, and
                // 48000 × 16000 / 48000 = 16000, one second. A zero BlockAlign gives 0, and
                // Math.Max avoids dividing by a zero rate.
                var deviceFrames = format.BlockAlign == 0
                    ? 0
                    : player.GetPosition() / format.BlockAlign * OutputRate / Math.Max(format.SampleRate, 1);
                var delivered = provider.DeliveredFrames - _deliveredBase;
                // Runs under the lock, so clock updates from concurrent readers happen one at a
                // time; the clock also returns an event describing any correction it made.
                var rendered = _clock.Update(deviceFrames, delivered, _timeProvider.GetElapsedTime(_createdAt), out var clockEvent);
                if (clockEvent.Kind is not ClockEventKind.None)
                {
                    LogClockEvent(_logger, clockEvent.Kind, clockEvent.Frames, clockEvent.BacklogFrames, clockEvent.BaselineFrames);
                }

                return rendered;
            }
        }
    }

    /// <inheritdoc />
    public async Task OpenAsync(PlaybackPull pull, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pull);
        // Cancellation is checked only here; building the player is not cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_player is not null)
            {
                throw new InvalidOperationException("Вывод уже открыт.");
            }
        }

        // Route.Device null means no device was chosen, and the stream follows the Windows default
        // device.
        var route = RenderDeviceChoice.Choose(_selector, AudioDeviceCatalog.GetActiveDevices);
        MMDeviceEnumerator? enumerator = null;
        MMDevice? device = null;
        WasapiPlayer? player = null;
        try
        {
            var builder = new WasapiPlayerBuilder();
            if (route.Device is { } chosen)
            {
                // The enumerator and device are created only for a chosen device; they stay in
                // fields until DisposeAsync, because the player uses the device.
                enumerator = new MMDeviceEnumerator();
                device = enumerator.GetDevice(chosen.Id);
                builder.WithDevice(device).WithSharedMode().WithEventSync();
            }
            else
            {
                builder.WithDefaultDeviceStreamRouting();
            }

            player = await builder.WithLatency(LatencyMilliseconds).BuildAsync().ConfigureAwait(false);
            var provider = new PullWaveProvider(pull);
            player.Init(provider);
            player.PlaybackStopped += OnPlaybackStopped;
            using (_gate.EnterScope())
            {
                _enumerator = enumerator;
                _device = device;
                _player = player;
                _provider = provider;
                // A fresh provider has delivered nothing, so the base starts at 0.
                _deliveredBase = 0;
                _clock.Reset();
            }

            // The log name comes from the player, then from the chosen device, then from the fixed
            // text "по умолчанию".
            LogOpened(_logger, player.DeviceFriendlyName ?? route.Device?.FriendlyName ?? "по умолчанию", route.IsDefaultRouting);
        }
        catch (Exception exception)
        {
            // Whatever was created is released, player first, and the error is wrapped; Wrap
            // passes a PlaybackOutputException through unchanged.
            player?.Dispose();
            device?.Dispose();
            enumerator?.Dispose();
            throw Wrap(exception, "Вывод звука не открыт");
        }
    }

    /// <inheritdoc />
    public Task StartAsync()
    {
        var player = RequirePlayer();
        try
        {
            using (_gate.EnterScope())
            {
                // Only the first start after an open or reset tells the clock; Play after Pause
                // leaves the clock's start alone.
                if (!_started)
                {
                    _clock.OnStarted();
                    _started = true;
                }
            }

            player.Play();
        }
        catch (Exception exception)
        {
            throw Wrap(exception, "Вывод звука не запущен");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task PauseAsync()
    {
        var player = RequirePlayer();
        try
        {
            player.Pause();
        }
        catch (Exception exception)
        {
            throw Wrap(exception, "Вывод звука не приостановлен");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ResetAsync()
    {
        var player = RequirePlayer();
        try
        {
            // Stop сбрасывает буфер устройства и его позицию; отсчёт доставленного начинается заново.
            player.Stop();
            using (_gate.EnterScope())
            {
                // The device position restarts after Stop, so the delivered count restarts too:
                // the base becomes the provider's current total.
                _deliveredBase = _provider!.DeliveredFrames;
                _clock.Reset();
                // Cleared so the next StartAsync calls OnStarted again.
                _started = false;
            }
        }
        catch (Exception exception)
        {
            throw Wrap(exception, "Вывод звука не сброшен");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        WasapiPlayer? player;
        MMDevice? device;
        MMDeviceEnumerator? enumerator;
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // Repeated DisposeAsync calls return above. Clearing _player and _provider makes
            // RenderedFrames return 0, and RequirePlayer checks _disposed first.
            _disposed = true;
            player = _player;
            device = _device;
            enumerator = _enumerator;
            _player = null;
            _provider = null;
        }

        if (player is not null)
        {
            // Unsubscribing before disposal means a stop raised while disposing does not reach
            // OnPlaybackStopped and Faulted.
            player.PlaybackStopped -= OnPlaybackStopped;
            try
            {
                await player.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A disposal error is logged, not thrown, so the device and enumerator below are
                // still released.
                LogDisposeFailed(_logger, exception);
            }
        }

        device?.Dispose();
        enumerator?.Dispose();
    }

    private WasapiPlayer RequirePlayer()
    {
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // After dispose the error is ObjectDisposedException; before open it is
            // InvalidOperationException.
            return _player ?? throw new InvalidOperationException("Вывод не открыт.");
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // A stop without an exception is normal, from Stop or disposal, and raises nothing; only
        // stops reporting an error become Faulted.
        if (e.Exception is not { } error)
        {
            return;
        }

        var fault = Wrap(error, "Вывод звука остановлен системой");
        LogFaulted(_logger, fault.Problem, error);
        try
        {
            // Handler exceptions are caught and logged so they do not escape from the player's
            // stop event.
            Faulted?.Invoke(fault);
        }
        catch (Exception exception)
        {
            LogFaultHandlerFailed(_logger, exception);
        }
    }

    /// <summary>
    /// Classifies the exception with PlaybackErrors and prefixes its message with the action, as in
    /// "Вывод звука не запущен: &lt;message&gt;".
    /// </summary>
    private static PlaybackOutputException Wrap(Exception exception, string what) =>
        exception as PlaybackOutputException
        ?? new PlaybackOutputException(PlaybackErrors.Classify(exception), $"{what}: {exception.Message}", exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Вывод звука открыт на «{Device}» (за устройством по умолчанию: {DefaultRouting})")]
    private static partial void LogOpened(ILogger logger, string device, bool defaultRouting);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Часы вывода: {Kind}, {Frames} кадров, отставание {Backlog}, опора {Baseline}")]
    private static partial void LogClockEvent(ILogger logger, ClockEventKind kind, long frames, long backlog, long baseline);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Вывод звука остановлен системой ({Problem})")]
    private static partial void LogFaulted(ILogger logger, PlaybackProblem problem, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Обработчик сбоя вывода завершился исключением")]
    private static partial void LogFaultHandlerFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Вывод звука освобождён с ошибкой")]
    private static partial void LogDisposeFailed(ILogger logger, Exception exception);
}
