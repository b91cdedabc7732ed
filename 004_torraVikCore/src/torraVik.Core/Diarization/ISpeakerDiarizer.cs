namespace torraVik.Core.Diarization;

/// <summary>Движок разметки говорящих: отрезки речи с номерами кластеров по звуку канала.</summary>
public interface ISpeakerDiarizer : IAsyncDisposable
{
    /// <summary>Идентификатор модели сегментации.</summary>
    string SegmentationModelId { get; }

    /// <summary>Идентификатор модели голосовых отпечатков.</summary>
    string EmbeddingModelId { get; }

    /// <summary>Размечает отсчёты 16 кГц целиком.</summary>
    Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        float[] samples,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken);
}
