namespace torraVik.Core.Storage;

/// <summary>
/// Snapshot of the on-disk store: where it lives, how big it is, and roughly what it
/// holds.
/// </summary>
public sealed record StoreInfo(
    string RootDirectory,
    string DatabasePath,
    long DatabaseBytes,
    long WalBytes,
    int SchemaVersion,
    string SqliteVersion,
    bool Fts5Available,
    string SearchTextVersion,
    int Sessions,
    int RecordingSessions,
    int InterruptedSessions,
    long Utterances,
    int SessionsWithAudio,
    long AudioBytes,
    int PendingDiarizations = 0,
    long DiarizationAudioBytes = 0,
    int IncompleteAudioSessions = 0,
    int AudioDeletedSessions = 0,
    int? MigratedFrom = null,
    string? MigratedAt = null);
