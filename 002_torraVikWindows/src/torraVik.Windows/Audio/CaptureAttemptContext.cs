using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>
/// Общие зависимости пробы захвата: настройки, приемник звука, логгер, коллбэки внешнего
/// наблюдателя и диагностика.
/// </summary>
internal sealed record CaptureAttemptContext(
    WasapiCaptureOptions Options,
    IAudioSink Sink,
    ILogger Logger,
    Action<Exception> OnUnexpectedStop,
    Action<Exception> OnSilenceRendererFailed,
    CaptureDiagnostics Diagnostics);
