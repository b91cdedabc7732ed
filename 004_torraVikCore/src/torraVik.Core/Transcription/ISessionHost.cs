using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Сторона сессии, видимая воркеру канала: приём звука, статусы, предупреждения, сегменты речи и сбои.
/// </summary>
internal interface ISessionHost
{
    /// <summary>Сессия ещё принимает звук (запуск или работа).</summary>
    bool AcceptsAudio { get; }

    /// <summary>Публикует новый статус источника канала.</summary>
    void PublishStatus(AudioChannelKind channel, AudioSourceStatus status);

    /// <summary>Публикует предупреждение; <see langword="false"/> — отклонено ограничителем частоты.</summary>
    bool PublishWarning(PipelineWarningCode code, AudioChannelKind? channel, string message);

    /// <summary>Сегмент речи живого канала в очередь распознавания.</summary>
    void EnqueueSegment(SpeechSegment segment);

    /// <summary>Сегмент речи офлайн-канала: ждёт места в очереди распознавания.</summary>
    ValueTask EnqueueSegmentAsync(SpeechSegment segment, CancellationToken cancellationToken);

    /// <summary>Источник канала завершил работу.</summary>
    void OnChannelCompleted(AudioChannelKind channel, Exception? error);

    /// <summary>Сбой конвейера.</summary>
    void Fault(Exception exception);
}
