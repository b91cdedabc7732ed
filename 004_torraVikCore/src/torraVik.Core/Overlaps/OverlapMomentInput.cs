namespace torraVik.Core.Overlaps;

/// <summary>
/// Данные об одном реплико-сегменте (для пар) или об одном фрагменте перекрытия (для макс. кол-ва голосов).
/// </summary>
internal sealed record OverlapMomentInput(
    long Sequence,
    long StartMs,
    long EndMs,
    long OverlapStartMs,
    long OverlapMs,
    string MainText,
    long OwnGroup,
    long MainSamples,
    float[]? MainUtteranceVector,
    bool MainMovedManually,
    IReadOnlyDictionary<long, OverlapCentroid> Centroids,
    bool HasManualEdits = false);
