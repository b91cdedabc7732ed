using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace torraVik.Windows.Audio;

// Uses NAudio's WasapiPlayer event-driven shared-mode output.
internal sealed class SilenceRenderer : IAsyncDisposable
{
    /// <summary>
    /// This is a bounded wait for player disposal. When it expires, the release returns false and
    /// the still-running dispose is watched in the background for up to the guard limit.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);
    private const int LatencyMilliseconds = 100;

    private readonly WasapiPlayer _player;
    private readonly CaptureDiagnostics _diagnostics;
    private readonly string _deviceId;
    private readonly ILogger _logger;
    private readonly TimeSpan _guardLimit;
    /// <summary>
    /// Written by the disposing thread and read in the PlaybackStopped handler on NAudio's event
    /// thread. It is set before any dispose, so a stop this object caused is not reported as an
    /// error.
    /// </summary>
    private volatile bool _stopping;

    private SilenceRenderer(WasapiPlayer player, CaptureDiagnostics diagnostics, string deviceId, ILogger logger, TimeSpan guardLimit)
    {
        _player = player;
        _diagnostics = diagnostics;
        _deviceId = deviceId;
        _logger = logger;
        _guardLimit = guardLimit;
    }

    public static SilenceRenderer Start(
        MMDevice renderDevice,
        string deviceId,
        Action<Exception?> onStoppedWithError,
        CaptureDiagnostics diagnostics,
        ILogger logger,
        TimeSpan guardLimit)
    {
        ArgumentNullException.ThrowIfNull(renderDevice);
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(onStoppedWithError);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(logger);

        var player = new WasapiPlayerBuilder()
            .WithDevice(renderDevice)
            .WithSharedMode()
            .WithEventSync()
            .WithLatency(LatencyMilliseconds)
            .Build();
        var renderer = new SilenceRenderer(player, diagnostics, deviceId, logger, guardLimit);
        try
        {
            // The handler is attached before Init and Play, so a stop raised once playback starts
            // is not missed.
            player.PlaybackStopped += (_, e) =>
            {
                try
                {
                    // A stop this object requested is already being handled.
                    // PlaybackStopped is raised on NAudio's event thread, so one
                    // throwing handler must not kill it.
                    if (!renderer._stopping && e.Exception is { } error)
                    {
                        onStoppedWithError(error);
                    }
                }
                catch (Exception)
                {
                    // Handler failures travel through the same shared counter.
                    diagnostics.CountHandlerError();
                }
            };
            player.Init(new SilenceProvider(player.DeviceMixFormat));
            player.Play();
            return renderer;
        }
        catch
        {
            // The caller already gets the exception through the rethrow, so the stop raised by
            // this dispose is suppressed.
            renderer._stopping = true;
            player.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ReleaseAsync().ConfigureAwait(false);
    }

    // `true` means the WasapiPlayer.Dispose() thread actually finished; `false`
    // means that thread never stopped and its cleanup is deferred to a
    // background observer. Callers retaining the device must keep their lease
    // until then.
    public async Task<bool> ReleaseAsync()
    {
        _stopping = true;
        return await ReleasePlayerAsync(_player.DisposeAsync().AsTask(), _diagnostics, _deviceId, _logger, StopTimeout, _guardLimit)
            .ConfigureAwait(false);
    }

    // A timed-out release is counted and the dispose task's real completion is
    // kept as deferred cleanup, watched for up to the guard limit.
    internal static async Task<bool> ReleasePlayerAsync(
        Task dispose,
        CaptureDiagnostics diagnostics,
        string deviceId,
        ILogger logger,
        TimeSpan stopTimeout,
        TimeSpan guardLimit)
    {
        try
        {
            // WaitAsync does not cancel the dispose. Faults other than a timeout propagate to the
            // caller of ReleaseAsync.
            await dispose.WaitAsync(stopTimeout).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            diagnostics.CountUnstoppedRenderThread(deviceId);
            diagnostics.TrackBackground(FinishLateReleaseAsync(dispose, diagnostics, deviceId, logger, guardLimit));
            return false;
        }
    }

    // Waits for the late dispose up to the guard limit; when the limit expires
    // the give-up is counted and logged.
    private static async Task FinishLateReleaseAsync(
        Task dispose,
        CaptureDiagnostics diagnostics,
        string deviceId,
        ILogger logger,
        TimeSpan guardLimit)
    {
        try
        {
            await dispose.WaitAsync(guardLimit).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            diagnostics.CountGuardGaveUp(deviceId);
            // The actual Dispose may still finish after the give-up, so the
            // counter is corrected when it does.
            _ = Task.Run(() => FinishAfterGaveUpAsync(dispose, diagnostics, deviceId));
            CaptureAttempt.TryLog(() => CaptureAttempt.LogSilenceGaveUp(logger, guardLimit));
            return;
        }
        catch (Exception)
        {
        }
        // Reached when the late dispose finishes or faults within the limit. Both count as a late
        // stop.
        diagnostics.CountLateStoppedRenderThread(deviceId, wasGaveUp: false);
    }

    // Counts the late stop of a dispose that finished after the give-up.
    private static async Task FinishAfterGaveUpAsync(Task dispose, CaptureDiagnostics diagnostics, string deviceId)
    {
        try
        {
            await dispose.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Dispose failed after the give-up
        }
        // Counted whether the dispose succeeded or failed.
        diagnostics.CountLateStoppedRenderThread(deviceId, wasGaveUp: true);
    }
}
