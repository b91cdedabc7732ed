/*
 * Checks whether a session is busy before a change is made. `ReadGuard` loads the session, the
 * diarization of one channel and the overlap processing in one row, inside the caller's
 * transaction. The `EnsureNot…` checks then decide from that snapshot and throw a
 * `SessionStoreException`. Each check blocks only when a recorded owner process is still alive. A
 * state left behind by a process that has exited does not block.
 */
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>Проверки занятости сессии записью, разметкой и обработкой спорных моментов.</summary>
public sealed partial class SessionStore
{
    /// <summary>
    /// Читает состояние сессии, разметки канала <paramref name="channel"/> и обработки спорных моментов
    /// в транзакции изменения.
    /// </summary>
    /// <exception cref="SessionStoreException">Сессии нет в хранилище.</exception>
    private SessionGuard ReadGuard(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        AudioChannelKind channel)
    {
        // The command joins the caller's transaction, so the guard sees the same snapshot as the
        // change that follows it.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The LEFT JOINs keep the session row even when it has no diarization row for this
        // channel, or no overlap row. In that case those columns come back as NULL.
        command.CommandText = """
            SELECT s.uid, s.state, s.owner_pid, s.owner_started_at_ms,
                   d.state, d.audio_path, d.owner_pid, d.owner_started_at_ms,
                   o.owner_pid, o.owner_started_at_ms
            FROM sessions s
            LEFT JOIN session_diarization d ON d.session_id = s.id AND d.channel = $channel
            LEFT JOIN session_overlaps o ON o.session_id = s.id
            WHERE s.id = $session
            """;
        command.Parameters.AddWithValue("$session", sessionId);
        // The channel column stores the enum's integer value.
        command.Parameters.AddWithValue("$channel", (int)channel);
        using var reader = command.ExecuteReader();
        // No row means no session with this id. Missing diarization or overlap rows never cause
        // this.
        if (!reader.Read())
        {
            throw NoSession(sessionId);
        }

        // Process ids are stored as 64-bit integers and narrowed to `int`. NULL owner columns
        // become null, and then no owner is considered live.
        return new SessionGuard(
            reader.GetString(0),
            StoredSessionStates.FromColumn(reader.GetString(1)),
            reader.IsDBNull(2) ? null : (int)reader.GetInt64(2),
            MillisecondsOrNull(reader, 3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : (int)reader.GetInt64(6),
            MillisecondsOrNull(reader, 7),
            reader.IsDBNull(8) ? null : (int)reader.GetInt64(8),
            MillisecondsOrNull(reader, 9));
    }

    /// <summary>Сессию, которую сейчас записывает живой процесс, менять нельзя.</summary>
    /// <exception cref="SessionStoreException">Сессия записывается.</exception>
    private void EnsureNotRecording(SessionGuard guard, long sessionId)
    {
        // All three conditions must hold. A `Recording` state with no owner pid, or with an owner
        // that `Liveness` reports as gone, does not block.
        if (guard.State == StoredSessionState.Recording
            && guard.OwnerPid is { } pid
            && Liveness.IsAlive(pid, guard.OwnerStartedAt))
        {
            throw StoreErrors.Create(
                StoreErrorCode.SessionInUse,
                DatabasePath,
                $"сессия #{sessionId} сейчас записывается",
                "Дождитесь окончания записи и повторите.");
        }
    }

    /// <summary>Разметку, которую сейчас ведёт живой процесс, трогать нельзя.</summary>
    /// <exception cref="SessionStoreException">Разметка идёт.</exception>
    private void EnsureNotDiarizing(SessionGuard guard, DiarizationState state, long sessionId)
    {
        // The diarization state is passed in separately from the guard, and only `Running` with a
        // live owner blocks.
        if (state == DiarizationState.Running
            && guard.DiarizationOwnerPid is { } pid
            && Liveness.IsAlive(pid, guard.DiarizationOwnerStartedAt))
        {
            throw StoreErrors.Create(
                StoreErrorCode.DiarizationInProgress,
                DatabasePath,
                $"разметку сессии #{sessionId} сейчас ведёт другой процесс",
                "Дождитесь окончания разметки и повторите.");
        }
    }

    /// <summary>Сессию, спорные моменты которой сейчас обрабатывает живой процесс, менять нельзя.</summary>
    /// <exception cref="SessionStoreException">Обработка идёт.</exception>
    private void EnsureNotProcessingOverlaps(SessionGuard guard, long sessionId)
    {
        // No state column is consulted here. Any recorded overlap owner that is still alive
        // blocks.
        if (guard.OverlapOwnerPid is { } pid && Liveness.IsAlive(pid, guard.OverlapOwnerStartedAt))
        {
            throw StoreErrors.Create(
                StoreErrorCode.OverlapProcessingInProgress,
                DatabasePath,
                $"спорные моменты сессии #{sessionId} сейчас обрабатывает другой процесс",
                "Дождитесь окончания обработки и повторите.");
        }
    }

    /// <summary>Проверяет, что сессия есть в хранилище.</summary>
    /// <exception cref="SessionStoreException">Сессии нет.</exception>
    private void ThrowIfNoSession(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        // Checks existence only, with no busy checks.
        if (!SessionExists(connection, transaction, sessionId))
        {
            throw NoSession(sessionId);
        }
    }

    /// <summary>
    /// Built with `Create` and a null hint. The message carries the session id but not the path
    /// text.
    /// </summary>
    private SessionStoreException NoSession(long sessionId) => StoreErrors.Create(
        StoreErrorCode.SessionNotFound,
        DatabasePath,
        $"сессии #{sessionId} нет в хранилище",
        null);

    /// <summary>
    /// Stored milliseconds are Unix epoch time, read back as UTC offsets. NULL becomes null.
    /// </summary>
    private static DateTimeOffset? MillisecondsOrNull(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(ordinal));
}
