/*
 * Finds sessions left mid-recording or still marked with an owner process, and closes out those
 * whose owner is no longer running. `Run` first reads every pending row into a list, then
 * finalizes each one in its own transaction. Each finalize either deletes a session that never
 * produced content or closes it: it stamps end time and duration, clears the owner, and registers
 * audio found on disk. Every write repeats the pending condition, so a row that changed after it
 * was read is left alone. Audio for deleted sessions is erased only after the deletion commits.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

internal static class SessionRecovery
{
    /// <summary>
    /// SQL fragment that marks a row as needing recovery. It is shared by the read and by both
    /// writes, so a row that another process finalized after the read matches nothing.
    /// </summary>
    const string Pending = "(state = 'recording' OR owner_pid IS NOT NULL)";

    public static int Run(
        SqliteConnection connection,
        string rootDirectory,
        IProcessLiveness liveness,
        EraseHooks erase,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var recovered = 0;
        // The candidates are fully read into a list before any write starts, so the reader is
        // closed when Finalize begins its transactions.
        foreach (var candidate in ReadRecording(connection))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A candidate is skipped only when it has an owner pid and that process, checked
            // against its recorded start time, is still alive. A row in 'recording' with no owner
            // is always finalized.
            if (candidate.OwnerPid is { } pid && liveness.IsAlive(pid, candidate.OwnerStartedAt)) continue;
            // False means the guarded write touched no row, so the session is not counted.
            if (!Finalize(connection, rootDirectory, candidate, erase, logger)) continue;
            recovered++;
            logger.LogInformation("Прерванная сессия #{SessionId} восстановлена", candidate.Id);
        }

        return recovered;
    }

    static List<Candidate> ReadRecording(SqliteConnection connection)
    {
        var candidates = new List<Candidate>();
        using var command = connection.CreateCommand();
        // Both owner columns may be NULL; the reader maps them to null and turns milliseconds into
        // a DateTimeOffset.
        command.CommandText = $"SELECT id, uid, owner_pid, owner_started_at_ms FROM sessions WHERE {Pending}";
        using var reader = command.ExecuteReader();
        while (reader.Read())
            candidates.Add(new Candidate(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : (int)reader.GetInt64(2),
                reader.IsDBNull(3) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3))));
        return candidates;
    }

    static bool Finalize(
        SqliteConnection connection,
        string rootDirectory,
        Candidate candidate,
        EraseHooks erase,
        ILogger logger)
    {
        using var transaction = connection.BeginTransaction();
        // Only owned sessions can be judged empty. An unowned 'recording' row always takes the
        // update path.
        var empty = candidate.OwnerPid is not null && IsEmpty(connection, transaction, candidate.Id);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The UPDATE sets the end time, when it is missing, to started_at_ms plus the latest
            // utterance or event offset. For example, started_at_ms 1000, newest published_ms 5000
            // and newest event at_ms 7000 give 8000. Duration becomes the larger of its stored
            // value and the latest utterance end.
            command.CommandText = empty
                ? $"DELETE FROM sessions WHERE id = $id AND {Pending}"
                : $"""
                      UPDATE sessions SET
                        state = CASE WHEN state = 'recording' THEN 'interrupted' ELSE state END,
                        ended_at_ms = coalesce(ended_at_ms, started_at_ms + max(
                            coalesce((SELECT max(published_ms) FROM utterances WHERE session_id = $id), 0),
                            coalesce((SELECT max(at_ms) FROM session_events WHERE session_id = $id), 0))),
                        duration_ms = max(coalesce(duration_ms, 0), coalesce((SELECT max(end_ms) FROM utterances WHERE session_id = $id), 0)),
                        owner_pid = NULL,
                        owner_started_at_ms = NULL
                      WHERE id = $id AND {Pending}
                      """;
            command.Parameters.AddWithValue("$id", candidate.Id);
            // Zero rows means the row no longer matches the pending condition. The transaction is
            // rolled back and nothing else is done.
            if (command.ExecuteNonQuery() == 0)
            {
                transaction.Rollback();
                return false;
            }
        }

        if (!empty)
        {
            // Audio rows and the loopback diarization size are written in the same transaction as
            // the session update, so they commit or roll back together.
            foreach (var scanned in AudioFileScanner.Scan(rootDirectory, candidate.Uid))
                AudioFileRegistry.Register(connection, transaction, candidate.Id, scanned);
            DiarizationRows.RefreshAudio(
                connection, transaction, candidate.Id,
                DiarizationRows.FileBytes(DiarizationRows.FullAudioPath(rootDirectory, candidate.Uid, Audio.AudioChannelKind.Loopback)),
                Audio.AudioChannelKind.Loopback);
        }

        transaction.Commit();
        // The directory is erased only after the delete has committed. A rollback therefore never
        // leaves a live row without its audio.
        if (empty)
            EraseAudioDirectory(rootDirectory, candidate.Uid, erase, logger);
        return true;
    }

    static bool IsEmpty(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT NOT EXISTS (SELECT 1 FROM utterances WHERE session_id = $id)
               AND NOT EXISTS (SELECT 1 FROM session_events WHERE session_id = $id AND kind = 'state' AND code = 'running')
            """;
        command.Parameters.AddWithValue("$id", sessionId);
        // The query yields 1 only when the session has no utterances and no 'running' state event.
        return Convert.ToInt64(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 1;
    }

    static void EraseAudioDirectory(string rootDirectory, string uid, EraseHooks erase, ILogger logger)
    {
        var directory = Path.Combine(rootDirectory, "audio", uid);
        SessionStore.LogErase(logger, directory, SecureFileErase.EraseDirectory(directory, erase));
    }

    /// <summary>
    /// Owner fields are null when the row has no recorded owner.
    /// </summary>
    sealed record Candidate(long Id, string Uid, int? OwnerPid, DateTimeOffset? OwnerStartedAt);
}
