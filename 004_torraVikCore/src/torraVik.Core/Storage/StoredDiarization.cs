using torraVik.Core.Audio;

namespace torraVik.Core.Storage;

/// <summary>
/// Per-channel diarization summary as it lives in the database. Derived from (and reconstructable to) the
/// id-free <see cref="DiarizationRunSummary"/>; kept as its own record rather than reusing
/// <c>DiarizationRunSummary</c> so the stored shape can grow columns that the id-free summary doesn't
/// carry (<c>SegmentationModelId</c>, <c>EmbeddingModelId</c>, <c>AudioBytes</c>).
/// </summary>
public sealed partial record StoredDiarization(
    DiarizationState State,
    DiarizationReason Reason,
    float? Threshold,
    int? RequestedSpeakers,
    int? Speakers,
    int? Assigned,
    int? Unassigned,
    TimeSpan? Input,
    TimeSpan? Processing,
    DateTimeOffset? CompletedAt,
    string? SegmentationModelId,
    string? EmbeddingModelId,
    long? AudioBytes,
    TimeSpan? AudioFailedAt,
    // Derived at read time from a live DiarizationRunRegistry probe — always false for a snapshot freshly
    // loaded off disk, so it's filled in by the in-memory merge (RunRegistryDiarizationMerge), never by
    // the repository mapping itself. Keeps the Running-badge wording right ("Runs now" vs.
    // "Queued — waiting for an earlier run to finish") for a run that already exists on the database.
    bool IsRunningNow,
    // iff State == Failed: how the failed run failed (see DiarizationSources.ToWireString). Null on legacy rows.
    DiarizationSource? Source = null,
    // Iff IsAbandonedStoredRun: the state/reason a same-source run that did finish reported, sourced from an
    // earlier run on the same source that did finish. Null iff there is no such run — the end-of-stream
    // marker then stands as-is.
    DiarizationState? PriorState = null,
    DiarizationReason? PriorReason = null,
    // Which track this summary belongs to. Not one of the DiarizationRunSummary fields — only the
    // session-wide wrap-up (DiarizationRunSummary) is channel-less; per-channel summaries carry this.
    // TrackSummaries is a flat list and MeSpeaker is synthesised from the Microphone run, so this must
    // survive the DB round trip rather than being inferred from list shape.
    AudioChannelKind Channel = AudioChannelKind.Loopback)
{
    /// <summary>
    /// Запись всё ещё помечена как идущая, но прогон никто не ведёт, а у того же источника есть
    /// завершённый прежний прогон: его итог и показывается.
    /// </summary>
    public bool IsAbandonedStoredRun => State == DiarizationState.Running && !IsRunningNow && PriorState is not null;

    /// <summary>Effective state: the marker-stored state, except taken from
    /// <see cref="PriorState"/> when <see cref="IsAbandonedStoredRun"/> says the run was never finished.</summary>
    public DiarizationState EffectiveState => IsAbandonedStoredRun ? PriorState!.Value : State;

    /// <summary>Effective reason — same per-field fallback shape as <see cref="EffectiveState"/>'s.</summary>
    public DiarizationReason EffectiveReason => IsAbandonedStoredRun ? PriorReason.GetValueOrDefault() : Reason;
}
