/*
 * Immutable outcome of one processed moment; Failure and Diagnostics are nullable, so a result can
 * carry neither.
 */
using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps;

public sealed record OverlapMomentResult(
    long MomentId,
    long Sequence,
    OverlapMomentState State,
    OverlapFailure? Failure,
    bool AutoMoved,
    bool Hint,
    bool SameVoiceHint,
    bool KeptUserEdit,
    TimeSpan Audio,
    TimeSpan Processing,
    OverlapMomentDiagnostics? Diagnostics);
