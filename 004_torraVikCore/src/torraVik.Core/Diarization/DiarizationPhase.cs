namespace torraVik.Core.Diarization;

/// <summary>Этап разметки для прогресса.</summary>
public enum DiarizationPhase
{
    Reading,
    Segmentation,
    Embeddings,
    Clustering,
    Applying,
}
