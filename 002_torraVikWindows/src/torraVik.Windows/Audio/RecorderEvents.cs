/*
 * Bridges a NAudio WASAPI recorder's callbacks to capture code. Data buffers go to the packet
 * pipeline with their flags and QPC position, and stop events go to a StopRelay that reports
 * unexpected stops and lets callers await the stop or its error. Retire disconnects both, so a
 * discarded recorder no longer feeds the pipeline.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using torraVik.Core.Audio.Capture;

namespace torraVik.Windows.Audio;

internal sealed class RecorderEvents
{
    private readonly StopRelay _stop;

    public RecorderEvents(CapturePacketPipeline pipeline, Action<Exception> onUnexpectedStop, CaptureDiagnostics diagnostics)
    {
        _stop = new StopRelay(onUnexpectedStop, diagnostics);
        Pipeline = pipeline;
    }

    public CapturePacketPipeline Pipeline { get; }

    public void Retire()
    {
        _stop.Retire();
        Pipeline.Detach();
    }

    public void Activate() => _stop.Activate();

    public Task StopSignal => _stop.StopSignal;

    public Task<Exception?> WaitStopErrorAsync(TimeSpan timeout) => _stop.WaitStopErrorAsync(timeout);

    public void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        Pipeline.Process(buffer, (int)flags, qpcPosition);
    }

    public void OnStopped(object? sender, NAudio.Wave.StoppedEventArgs e) => _stop.OnStopped(e.Exception);
}
