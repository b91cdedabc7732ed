namespace torraVik.Core.Storage;

using Audio;
using Diarization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

/// <summary>
/// Crash recovery for the channel segment markings (<c>session_diarization</c>): before opening, the store
/// releases processing records that have lost their process (released markings
/// go back to <see cref="DiarizationState.Pending"/>, and a marking interrupted in the middle returns to
/// the state it started from), and working audio left behind in a final state after a crash is erased
/// (otherwise it would stay on storage forever).
/// </summary>
internal static class DiarizationRecovery
{
    /// <summary>Liveness is also checked in the UPDATE with a <c>WHERE</c> on the actual values: meanwhile
    /// the process that has captured the record could finish itself.</summary>
    /// <param name="rootDirectory">The root directory of local stores, relative to the audio paths belonging to it.</param>
    /// <param name="connection">Open connection.</param>
    public static void Run(SqliteConnection connection, string rootDirectory, IProcessLiveness liveness, EraseHooks erase,
        ILogger logger, CancellationToken cancellationToken)
    {
        var rows = ReadRows(connection);
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (row.State == "running")
            {
                ReleaseDead(connection, rootDirectory, liveness, row, logger);
            }
            else
            {
                EraseLeftover(connection, rootDirectory, row, erase, logger);
            }
        }
    }

    /// <summary> Session segment markers that require recovery: in process, or leftover in storage.</summary>
    private static List<Row> ReadRows(SqliteConnection connection)
    {
        var rows = new List<Row>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT d.session_id, s.uid, d.state, d.audio_path, d.owner_pid, d.owner_started_at_ms, d.prior_state, d.channel
                FROM session_diarization d JOIN sessions s ON s.id = d.session_id
                WHERE d.state = 'running' OR (d.state IN ('completed', 'skipped') AND d.audio_path IS NOT NULL)
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(new Row(reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : (int)reader.GetInt64(4),
                    reader.IsDBNull(5) ? null : reader.GetInt64(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    (AudioChannelKind)reader.GetInt32(7)));
            }
        }

        return rows;
    }

    /// <summary>Releaser of the processing record whose process has gone from the system.</summary>
    private static void ReleaseDead(SqliteConnection connection, string rootDirectory, IProcessLiveness liveness,
        Row row, ILogger logger)
    {
        var since = row.OwnerStartedMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : (DateTimeOffset?)null;
        if (row.OwnerPid is { } pid && liveness.IsAlive(pid, since))
        {
            return; //not dead
        }

        if (row.PriorState is not null)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE session_diarization SET state = prior_state, reason = prior_reason, prior_state = NULL, prior_reason = NULL,
                                               owner_pid = NULL, owner_started_at_ms = NULL
                WHERE session_id = $id AND channel = $channel AND state = 'running' AND owner_pid IS $pid AND owner_started_at_ms IS $started
                  AND prior_state IS NOT NULL
                """;
            command.Parameters.AddWithValue("$id", row.SessionId);
            command.Parameters.AddWithValue("$channel", (int)row.Channel);
            command.Parameters.AddWithValue("$pid", row.OwnerPid is { } p ? p : DBNull.Value);
            command.Parameters.AddWithValue("$started", row.OwnerStartedMs is { } ms2 ? ms2 : DBNull.Value);
            if (command.ExecuteNonQuery() > 0)
            {
                logger.LogInformation(
                    "Разметка сессии #{SessionId} (канал {Channel}) по хранимому звуку прервана аварией: возврат к прежнему состоянию", row.SessionId, row.Channel);
            }
        }
        else
        {
            var audioExists = row.AudioPath is not null && DiarizationRows.ResolveAudioPath(rootDirectory, row.AudioPath) is { } full && File.Exists(full);
            var state = audioExists ? DiarizationState.Pending : DiarizationState.Failed;
            var reason = audioExists ? DiarizationReason.Interrupted : DiarizationReason.AudioMissing;
            using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE session_diarization SET state = $state, reason = $reason, owner_pid = NULL, owner_started_at_ms = NULL
                WHERE session_id = $id AND channel = $channel AND state = 'running' AND owner_pid IS $pid AND owner_started_at_ms IS $started
                """;
            command.Parameters.AddWithValue("$state", DiarizationRows.ToColumn(state));
            command.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(reason));
            command.Parameters.AddWithValue("$id", row.SessionId);
            command.Parameters.AddWithValue("$channel", (int)row.Channel);
            command.Parameters.AddWithValue("$pid", row.OwnerPid is { } p ? p : DBNull.Value);
            command.Parameters.AddWithValue("$started", row.OwnerStartedMs is { } ms2 ? ms2 : DBNull.Value);
            if (command.ExecuteNonQuery() > 0)
            {
                logger.LogInformation("Разметка сессии #{SessionId} (канал {Channel}) прервана аварией процесса: {State} ({Reason})",
                    row.SessionId, row.Channel, DiarizationRows.ToColumn(state), reason);
            }
        }
    }

    /// <summary>Cleanup of everything left on storage: audio that remains after the marking reached a final state (completed or skipped).</summary>
    /// <remarks>In <paramref name="rootDirectory"/>: relative audio paths of local stores are resolved through it.</remarks>
    private static void EraseLeftover(SqliteConnection connection, string rootDirectory, Row row, EraseHooks erase, ILogger logger)
    {
        if (row.AudioPath is null || DiarizationRows.ResolveAudioPath(rootDirectory, row.AudioPath) is not { } full)
        {
            return;
        }

        var erased = SecureFileErase.Erase(full, erase);
        SessionStore.LogErase(logger, full, erased);
        if (!erased.IsClean)
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE session_diarization SET audio_path = NULL, audio_bytes = NULL
            WHERE session_id = $id AND channel = $channel AND state IN ('completed', 'skipped') AND audio_path = $path
            """;
        command.Parameters.AddWithValue("$id", row.SessionId);
        command.Parameters.AddWithValue("$channel", (int)row.Channel);
        command.Parameters.AddWithValue("$path", row.AudioPath);
        if (command.ExecuteNonQuery() > 0)
        {
            RemoveEmptyDirectory(Path.GetDirectoryName(full));
            logger.LogInformation("Рабочий звук сессии #{SessionId} (канал {Channel}) стёрт после аварии: {Bytes} Б", row.SessionId, row.Channel, erased.Bytes);
        }
    }

    /// <summary>Removes the session directory once the last audio file in it is gone.</summary>
    /// <remarks>Ошибки удаления игнорируются: пустая папка не является секретом.</remarks>
    internal static void RemoveEmptyDirectory(string? directory)
    {
        try
        {
            if (directory is not null && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary> One status line in <c>session_diarization</c>, a part of the recovery overview.</summary>
    private sealed record Row(long SessionId, string Uid, string State, string? AudioPath,
        int? OwnerPid, long? OwnerStartedMs, string? PriorState, AudioChannelKind Channel);
}
