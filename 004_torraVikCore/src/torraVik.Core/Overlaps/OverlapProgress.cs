/*
 * Immutable progress snapshot: phase, optional moment id, and Processed/Total counts.
 */
namespace torraVik.Core.Overlaps;

public readonly record struct OverlapProgress(
    OverlapPhase Phase,
    long? MomentId,
    int Processed,
    int Total);
