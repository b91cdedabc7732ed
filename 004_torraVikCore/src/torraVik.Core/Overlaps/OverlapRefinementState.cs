namespace torraVik.Core.Overlaps;

/// <summary>Состояние уточнения основного текста; в колонке — none, suggested, applied, dismissed, reverted.</summary>
public enum OverlapRefinementState
{
    None,
    Suggested,
    Applied,
    Dismissed,
    Reverted,
}
