/*
 * Immutable records that report one recorder write (state, pending events, optional message) and a
 * finished session's outcome with its audio, problems and lost events.
 */
namespace torraVik.Core.Storage;

public readonly record struct RecorderWriteResult(
    RecorderWriteState State,
    int PendingEvents,
    string? Message);

/// <summary>
/// Finalized defaults to true when the caller omits it.
/// </summary>
public sealed record RecorderCompletion(
    long SessionId,
    StoredSessionState State,
    bool Discarded,
    int LostEvents,
    IReadOnlyList<StoredAudioFile> Audio,
    IReadOnlyList<string> Problems,
    bool Finalized = true);
