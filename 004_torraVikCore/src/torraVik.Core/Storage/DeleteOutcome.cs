namespace torraVik.Core.Storage;

/// <summary>
/// The result of deleting one session: what was removed and whether the purge completed.
/// </summary>
public sealed record DeleteOutcome(
    long SessionId,
    int Utterances,
    long AudioBytesRemoved,
    bool PurgeCompleted,
    int BackupsRemoved,
    long AudioBytesNotOverwritten = 0);
