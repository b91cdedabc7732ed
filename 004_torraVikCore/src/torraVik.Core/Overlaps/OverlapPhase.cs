namespace torraVik.Core.Overlaps;

/// <summary>Этап обработки спорных моментов для прогресса.</summary>
public enum OverlapPhase
{
    Preparing,
    Centroids,
    Moment,
}
