/*
 * Opens WASAPI capture for a requested device. It combines fixed options, sink, logger and
 * diagnostics with the callbacks each request supplies for an unexpected stop and for a
 * silence-renderer failure, then runs the attempt on the thread pool.
 */
using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

internal sealed class WasapiCaptureOpener : ICaptureOpener
{
    private readonly WasapiCaptureOptions baseOptions;
    private readonly IAudioSink sink;
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    private readonly CaptureDiagnostics diagnostics;

    public WasapiCaptureOpener(
        WasapiCaptureOptions options,
        IAudioSink sink,
        Microsoft.Extensions.Logging.ILogger logger,
        CaptureDiagnostics diagnostics)
    {
        baseOptions = options;
        this.sink = sink;
        this.logger = logger;
        this.diagnostics = diagnostics;
    }

    public Task<OpenResult> OpenAsync(OpenRequest request, CancellationToken cancellationToken)
    {
        // The with-expression builds a new options value, so one request's device selector never
        // changes the shared baseOptions.
        var context = new CaptureAttemptContext(
            baseOptions with { Device = request.Selector },
            sink,
            logger,
            request.OnUnexpectedStop,
            request.OnSilenceRendererFailed,
            diagnostics);
        // Task.Run unwraps the inner task; here the token only cancels a run that has not yet
        // started.
        return Task.Run(() => CaptureAttempt.OpenAsync(context, cancellationToken), cancellationToken);
    }
}
