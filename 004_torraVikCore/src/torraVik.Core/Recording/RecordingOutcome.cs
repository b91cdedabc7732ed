/*
 * Holds one recording run's result and derives two flags from its fields.
 */
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

public sealed record RecordingOutcome(
    long? SessionId,
    RecorderCompletion? Completion,
    string? CompletionFailure,
    bool StoreBroken,
    bool StartFailed,
    SessionState FinalState,
    string? FaultReason,
    SessionMetrics Metrics,
    TimeSpan Timeline,
    long MeUtterances,
    long RemoteUtterances,
    string? OutputDirectory,
    IReadOnlyList<string> OutputFailures,
    string? WorkAudioPath,
    IDisposable? WorkAudioGuard)
{
    /// <summary>
    /// Never lossy without a session id; otherwise lossy if completion is missing, any events were
    /// lost, it wasn't finalized, or the store broke.
    /// </summary>
    public bool IsLossy => SessionId is not null &&
        (Completion is null || Completion.LostEvents > 0 || !Completion.Finalized || StoreBroken);

    /// <summary>
    /// Needs a successful start; with a session, completion must also be finalized and not
    /// discarded.
    /// </summary>
    public bool CanDiarize => !StartFailed &&
        (SessionId is null || Completion is { Discarded: false, Finalized: true });
}
