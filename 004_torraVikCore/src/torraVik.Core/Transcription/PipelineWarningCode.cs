/*
 * Lists the warning codes the recording pipeline can raise, covering capture, timeline,
 * speech-to-text backlog, output, device, memory, disk space and diarization problems.
 */
namespace torraVik.Core.Transcription;

/// <summary>Код предупреждения конвейера записи; в журнале и базе — snake_case имени.</summary>
public enum PipelineWarningCode
{
    CaptureOverflow,
    TimelineDiscontinuity,
    SttBacklogDropped,
    StopDrainIncomplete,
    OutputWriteFailed,
    StoredAudioFailed,
    DefaultDeviceMismatch,
    DeviceFallback,
    SilenceRendererUnavailable,
    EchoCancellationUnavailable,
    FormatConversionFallback,
    ProcessLoopbackTargetExited,
    LowTotalMemory,
    LowDiskSpace,
    DiarizationUnavailable,
    DiarizationAudioFailed,
}
