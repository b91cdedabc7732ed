using torraVik.Core.Transcription;

namespace torraVik.Core.Audio;

/// <summary>
/// Приёмник звука одного канала: пакеты PCM от источника, его статус, предупреждения и завершение.
/// </summary>
public interface IAudioSink
{
    /// <summary>Синхронный приём пакета на потоке захвата; <see langword="false"/> — пакет отброшен.</summary>
    bool TryWriteAudio(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags);

    /// <summary>Асинхронный приём пакета: ждёт места в очереди.</summary>
    ValueTask WriteAudioAsync(
        ReadOnlyMemory<float> samples,
        long timestamp100ns,
        AudioPacketFlags flags,
        CancellationToken cancellationToken);

    /// <summary>Новый статус источника.</summary>
    void ReportStatus(AudioSourceStatus status);

    /// <summary>Предупреждение аудиопути.</summary>
    void ReportWarning(PipelineWarningCode code, string message);

    /// <summary>Источник больше не пишет; <paramref name="error"/> — причина сбоя или <see langword="null"/>.</summary>
    void ReportCompleted(Exception? error);
}
