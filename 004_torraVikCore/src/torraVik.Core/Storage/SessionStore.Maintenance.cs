/*
 * Reports storage diagnostics and carries out destructive maintenance on sessions: deleting a
 * whole session, deleting only its recorded audio, and reading or writing diarization state per
 * audio channel. Each public or internal async method hands a private synchronous method to
 * RunAsync, and each of those methods opens its own connection through OpenConnection. Both
 * deletion paths follow the same order: rename the session's audio directory to a name with
 * DeletingSuffix, change the database rows, rename the directory back if that step fails, and only
 * then erase the renamed directory with the injected _erase settings. Shared members used
 * throughout are RootDirectory, DatabasePath, _moveDirectory, _logger, Liveness and TimeProvider.
 */
using System.Globalization;
using System.Text;
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>
/// Диагностика и обслуживание хранилища.
/// </summary>
public sealed partial class SessionStore : IAsyncDisposable
{
    /// <summary>
    /// Builds a StoreInfo snapshot over one connection. A SqliteException that
    /// StoreErrors.Translate maps to a store error is rethrown as that error, and any other
    /// exception propagates unchanged.
    /// </summary>
    private StoreInfo ReadInfo()
    {
        try
        {
            using SqliteConnection connection = OpenConnection();

            string sqliteVersion = Scalar<string>(connection, "SELECT sqlite_version()");
            var userVersion = (int)Scalar<long>(connection, "PRAGMA user_version");

            using SqliteCommand command = connection.CreateCommand();
            // The scalar subqueries return all seven counts as one row of one statement. coalesce
            // turns a sum over an empty table into 0 rather than NULL, which GetInt64 could not
            // read. The last column counts pending diarization only for sessions that have stopped
            // recording.
            command.CommandText = """
                SELECT (SELECT count(*) FROM sessions),
                       (SELECT count(*) FROM sessions WHERE state = 'recording'),
                       (SELECT count(*) FROM sessions WHERE state = 'interrupted'),
                       (SELECT count(*) FROM utterances),
                       (SELECT count(DISTINCT session_id) FROM audio_files),
                       (SELECT coalesce(sum(bytes), 0) FROM audio_files) + (SELECT coalesce(sum(voice_bytes), 0) FROM overlap_moments),
                       (SELECT count(*) FROM session_diarization d JOIN sessions s ON s.id = d.session_id
                         WHERE s.state <> 'recording' AND d.state = 'pending')
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            // A SELECT made only of scalar subqueries, with no FROM, yields exactly one row, so
            // the result of Read is not checked.
            reader.Read();

            int sessions = (int)reader.GetInt64(0);
            int recording = (int)reader.GetInt64(1);
            int interrupted = (int)reader.GetInt64(2);
            long utterances = reader.GetInt64(3);
            int audioSessions = (int)reader.GetInt64(4);
            long audioBytes = reader.GetInt64(5);
            // This is only the pending part; StoreInfo receives it added to the failed count from
            // DiarizationAudio.
            int diarizationPending = (int)reader.GetInt64(6);
            reader.Close();

            (long diarizationBytes, int diarizationFailed) = DiarizationAudio(connection);
            (int audioIncomplete, int audioDeleted) = CallAudioCounts(connection);

            // A missing database or WAL file is reported as length 0 by FileLength, and a missing
            // search_text entry becomes an empty string.
            return new StoreInfo(
                RootDirectory,
                DatabasePath,
                FileLength(DatabasePath),
                FileLength(DatabasePath + "-wal"),
                userVersion,
                sqliteVersion,
                HasFts5(connection),
                StoreMeta.Get(connection, "search_text") ?? string.Empty,
                sessions,
                recording,
                interrupted,
                utterances,
                audioSessions,
                audioBytes,
                diarizationPending + diarizationFailed,
                diarizationBytes,
                audioIncomplete,
                audioDeleted,
                MigratedFromOf(connection),
                StoreMeta.Get(connection, "migrated_at"));
        }
        catch (SqliteException ex) when (StoreErrors.Translate(ex, DatabasePath) is { } translated)
        {
            throw translated;
        }
    }

    /// <summary>
    /// Examples: a stored "12" gives 12. " 12", "+12" and "-1" give null, because NumberStyles.None
    /// allows digits only. A missing key gives null because TryParse fails on null.
    /// </summary>
    private static int? MigratedFromOf(SqliteConnection connection)
    {
        // Посторонняя запись не должна ронять диагностику.
        return int.TryParse(
            StoreMeta.Get(connection, "migrated_from"),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int version)
            ? version
            : null;
    }

    /// <summary>
    /// Returns the number of distinct sessions that have at least one audio file in state
    /// 'incomplete', and the number of sessions stamped by ApplyAudioDeletion with
    /// audio_deleted_at_ms.
    /// </summary>
    private static (int Incomplete, int Deleted) CallAudioCounts(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT (SELECT count(DISTINCT session_id) FROM audio_files WHERE state = 'incomplete'),
                   (SELECT count(*) FROM sessions WHERE audio_deleted_at_ms IS NOT NULL)
            """;
        using SqliteDataReader reader = command.ExecuteReader();
        reader.Read();
        return ((int)reader.GetInt64(0), (int)reader.GetInt64(1));
    }

    /// <summary>
    /// Walks diarization rows that have an audio path and resolves each path against RootDirectory.
    /// A path that does not resolve, or a file for which FileBytes returns no size, is skipped
    /// entirely. Example: a pending row with a 1000-byte file, a failed row with a 500-byte file
    /// and a failed row with no file give (1500, 1).
    /// </summary>
    private (long Bytes, int Failed) DiarizationAudio(SqliteConnection connection)
    {
        long bytes = 0;
        int failed = 0;
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT state, audio_path FROM session_diarization WHERE audio_path IS NOT NULL";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string? resolved = DiarizationRows.ResolveAudioPath(RootDirectory, reader.GetString(1));
            if (resolved is null)
            {
                continue;
            }

            if (DiarizationRows.FileBytes(resolved) is { } b)
            {
                bytes += b;
                // A failed row is counted only when its audio file is still present, so the figure
                // means failed attempts that still occupy space.
                if (reader.GetString(0) == "failed")
                {
                    failed++;
                }
            }
        }

        return (bytes, failed);
    }

    /// <summary>
    /// Detects FTS5 by creating and dropping a throwaway virtual table in the connection's temp
    /// schema. SQLITE_ERROR, which covers an unknown module, means no FTS5. Any other error code
    /// propagates.
    /// </summary>
    private static bool HasFts5(SqliteConnection connection)
    {
        try
        {
            Execute(connection, "CREATE VIRTUAL TABLE temp.fts5_probe USING fts5(text)");
            Execute(connection, "DROP TABLE temp.fts5_probe");
            return true;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR)
        {
            return false;
        }
    }

    /// <summary>
    /// Casts the scalar result directly to T. SQLite integers arrive as long, so callers ask for
    /// long and narrow afterwards. A NULL result or a different type fails at the cast.
    /// </summary>
    private static T Scalar<T>(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return (T)command.ExecuteScalar()!;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing file counts as 0 bytes.
    /// </summary>
    private static long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    /// <summary>
    /// Полностью удаляет сессию и её реплики, по возможности перезаписывая
    /// аудио.
    /// </summary>
    public Task<DeleteOutcome> DeleteSessionAsync(long sessionId, CancellationToken cancellationToken)
        => RunAsync(() => DeleteSession(sessionId, cancellationToken), cancellationToken);

    /// <summary>
    /// Deletes the database row before erasing audio so that a failed row delete leaves the session
    /// intact. Purge, backup removal and logging follow once the row is gone.
    /// </summary>
    private DeleteOutcome DeleteSession(long sessionId, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = OpenConnection();

        DeleteTarget target = ReadDeleteTarget(connection, sessionId);
        // Deletion is refused only while the session is marked recording and Liveness confirms
        // that its owner process, identified by pid and start time, still runs. A recording
        // session with no owner pid, or with a dead owner, can be deleted.
        if (target.State == StoredSessionState.Recording &&
            target.OwnerPid is { } pid &&
            Liveness.IsAlive(pid, target.OwnerStartedAt))
        {
            throw StoreErrors.Create(
                StoreErrorCode.SessionInUse,
                DatabasePath,
                $"сессия #{sessionId} сейчас записывается",
                "Дождитесь окончания записи и повторите.");
        }

        // This is the last cancellation check. Past it, deletion runs to the end so the row and
        // the audio do not end up half removed.
        cancellationToken.ThrowIfCancellationRequested();

        string audio = Path.Combine(RootDirectory, AudioDirectoryName, target.Uid);
        string deleting = audio + DeletingSuffix;
        EraseResult audioResult = EraseResult.None;
        var moved = false;

        // The rename happens before the row delete, so files held open by another program fail the
        // operation with AudioInUse while nothing has been deleted yet.
        if (Directory.Exists(audio))
        {
            audioResult = MoveAudioForDeletion(audio, deleting);
            moved = true;
        }

        // The row delete runs in its own transaction. On any failure the audio directory is
        // renamed back before the exception is rethrown.
        try
        {
            DeleteRow(connection, sessionId);
        }
        catch
        {
            if (moved)
            {
                RestoreAudio(deleting, audio);
            }

            throw;
        }

        // The total adds the bytes from erasing any leftover of an earlier deletion, returned by
        // MoveAudioForDeletion, to the bytes from erasing this one.
        audioResult = audioResult.Plus(SecureFileErase.EraseDirectory(deleting, _erase));
        LogErase(_logger, deleting, audioResult);

        // A purge that does not finish does not fail the deletion. MarkPurge records it as pending
        // so it can be run again later.
        bool purged = TryPurge(connection);
        MarkPurge(connection, purged);

        int backups = RemoveBackups();

        _logger.LogInformation(
            "Сессия #{SessionId} удалена: реплик {Utterances}, аудио {AudioBytes} Б " +
            "(без перезаписи {NotOverwritten} Б), очистка завершена: {Purged}",
            sessionId,
            target.Utterances,
            audioResult.Bytes,
            audioResult.BytesNotOverwritten,
            purged);

        return new DeleteOutcome(
            sessionId,
            target.Utterances,
            audioResult.Bytes,
            purged,
            backups,
            audioResult.BytesNotOverwritten);
    }

    /// <summary>
    /// Reads the uid, state, owner and utterance count in one statement; the subquery reuses the
    /// same $id parameter. A missing row is reported as SessionNotFound. NULL owner columns become
    /// null, and owner_started_at_ms is read as Unix milliseconds.
    /// </summary>
    private DeleteTarget ReadDeleteTarget(SqliteConnection connection, long sessionId)
    {
        using SqliteCommand find = connection.CreateCommand();
        find.CommandText = """
            SELECT uid, state, owner_pid, owner_started_at_ms, (SELECT count(*) FROM utterances WHERE session_id = $id)
            FROM sessions WHERE id = $id
            """;
        find.Parameters.AddWithValue("$id", sessionId);

        using SqliteDataReader row = find.ExecuteReader();
        if (!row.Read())
        {
            throw StoreErrors.Create(
                StoreErrorCode.SessionNotFound,
                DatabasePath,
                $"сессии #{sessionId} нет в хранилище",
                null);
        }

        string uid = row.GetString(0);
        StoredSessionState state = StoredSessionStates.FromColumn(row.GetString(1));
        int? ownerPid = row.IsDBNull(2) ? null : (int)row.GetInt64(2);
        DateTimeOffset? ownerStartedAt = row.IsDBNull(3)
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(row.GetInt64(3));
        int utterances = (int)row.GetInt64(4);
        return new DeleteTarget(uid, state, ownerPid, ownerStartedAt, utterances);
    }

    /// <summary>
    /// Убирает остаток прошлого удаления, если он есть, и переименовывает
    /// каталог аудио. Бывает, что прошлый каталог остался на месте: удаление
    /// строки сессии и перезапись данных выполняются по отдельности, и
    /// перезапись дошла не до конца. Тогда его стирают заново, чтобы
    /// одноимённых каталогов не копилось.
    /// </summary>
    /// <param name="audio">Каталог аудио сессии.</param>
    /// <param name="deleting">Каталог начатого удаления.</param>
    private EraseResult MoveAudioForDeletion(string audio, string deleting, bool move = true)
    {
        // With move set to false, only the leftover deleting directory is erased and its
        // EraseResult is returned, so the caller's byte totals include it. An unclean erase is
        // raised as an IOException carrying its first problem, so the rename never targets a
        // directory that still exists.
        try
        {
            EraseResult scratch = EraseResult.None;

            if (Directory.Exists(deleting))
            {
                scratch = SecureFileErase.EraseDirectory(deleting, _erase);
                if (!scratch.IsClean)
                {
                    throw new IOException(scratch.Problems[0]);
                }
            }

            if (move)
            {
                // The directory move goes through the injected _moveDirectory delegate.
                _moveDirectory(audio, deleting);
            }

            return scratch;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Both a failed erase of the leftover and a failed rename are reported as AudioInUse,
            // with the original exception kept as the inner exception.
            throw StoreErrors.Create(
                StoreErrorCode.AudioInUse,
                DatabasePath,
                $"аудио сессии занято другой программой: {audio}",
                "Закройте проигрыватель или другую программу, держащую файлы записи, и повторите. Ничего не удалено.",
                ex);
        }
    }

    /// <summary>
    /// Возвращает каталог аудио на место, если строку сессии удалить не
    /// удалось: иначе сессия осталась бы без звука.
    /// </summary>
    private void RestoreAudio(string deleting, string audio)
    {
        // A failed move back is only logged. The caller still rethrows its own exception, and the
        // audio stays under the deleting name.
        try
        {
            _moveDirectory(deleting, audio);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Не удалось вернуть каталог аудио {Directory}", deleting);
        }
    }

    /// <summary>
    /// deferred: false takes the write lock when the transaction begins. If the row is already
    /// gone, for example removed by another deletion after ReadDeleteTarget, SessionNotFound is
    /// thrown before Commit, so disposal rolls the transaction back and the caller restores the
    /// audio.
    /// </summary>
    private void DeleteRow(SqliteConnection connection, long sessionId)
    {
        using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        using SqliteCommand delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM sessions WHERE id = $id";
        delete.Parameters.AddWithValue("$id", sessionId);

        int removed = delete.ExecuteNonQuery();
        if (removed == 0)
        {
            throw StoreErrors.Create(
                StoreErrorCode.SessionNotFound,
                DatabasePath,
                $"сессии #{sessionId} нет в хранилище",
                null);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Возвращает результат очистки; неудачу записывает в журнал как
    /// предупреждение.
    /// </summary>
    private bool TryPurge(SqliteConnection connection)
    {
        // Only a SqliteException that StoreErrors.Translate recognises is turned into a warning
        // and false. Any other exception leaves DeleteSession after the row has already been
        // deleted.
        try
        {
            return StorePurge.Run(connection);
        }
        catch (SqliteException ex) when (StoreErrors.Translate(ex, DatabasePath) is not null)
        {
            _logger.LogWarning(ex, "Очистка после удаления не завершена: {Code}", ex.SqliteErrorCode);
            return false;
        }
    }

    /// <summary>
    /// Помечает незавершённую очистку, чтобы её повторили позже; после
    /// удачной очистки метку снимает.
    /// </summary>
    private static void MarkPurge(SqliteConnection connection, bool purged)
    {
        // Success writes "0" only when the flag currently reads "1", so a successful purge with no
        // pending flag writes nothing.
        if (!purged)
        {
            StoreMeta.Set(connection, "purge_pending", "1");
        }
        else if (StoreMeta.Get(connection, "purge_pending") == "1")
        {
            StoreMeta.Set(connection, "purge_pending", "0");
        }
    }

    /// <summary>
    /// Резервные копии базы могут содержать удалённый текст, поэтому копии
    /// удаляются. Возвращает число удалённых завершённых копий.
    /// </summary>
    private int RemoveBackups()
    {
        // The enumeration pattern also matches other names. Only files ending exactly in ".bak" or
        // ".bak.tmp" are deleted; a file such as torraVik.db.v3.bak.old is left alone. Example:
        // torraVik.db.v3.bak and torraVik.db.v4.bak.tmp are both deleted and the method returns 1.
        // A file that cannot be deleted is logged and the loop continues.
        var removed = 0;
        foreach (string path in Directory.EnumerateFiles(RootDirectory, "torraVik.db.v*.bak*"))
        {
            bool finished = path.EndsWith(".bak", StringComparison.Ordinal);
            // Незавершённая копия тоже удаляется, но в счёт не идёт.
            if (!finished && !path.EndsWith(".bak.tmp", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                if (finished)
                {
                    removed++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Не удалось удалить копию {Path}", path);
            }
        }

        return removed;
    }

    /// <summary>
    /// Удаляет записанный звук сессии. У ожидающей разметки снимается путь
    /// к звуку, а завершённая разметка помечается пропущенной. Сама сессия
    /// и её реплики остаются.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Итог удаления.</returns>
    public Task<AudioDeleteOutcome> DeleteSessionAudioAsync(long sessionId, CancellationToken cancellationToken)
        => RunAsync(() => DeleteSessionAudio(sessionId, cancellationToken), cancellationToken);

    private AudioDeleteOutcome DeleteSessionAudio(long sessionId, CancellationToken cancellationToken)
    {
        using SqliteConnection connection = OpenConnection();
        // Cancellation is checked before the write lock is taken.
        cancellationToken.ThrowIfCancellationRequested();

        // Транзакция сразу берёт блокировку записи: из нескольких одновременных
        // удалений только одно застаёт строки и каталог. Стирание файлов идёт
        // после фиксации, вне транзакции.
        SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        // Set to empty here because the catch block reads them. They only matter once moved is
        // true, and by then both hold real paths.
        string audio = string.Empty;
        string deleting = string.Empty;
        EraseResult audioResult = EraseResult.None;
        var moved = false;
        bool discarded;
        try
        {
            // The guard is read for the Loopback channel. The Ensure checks run inside the
            // write-locked transaction, so no other writer can change the rows they inspect before
            // commit.
            SessionGuard guard = ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
            EnsureNotRecording(guard, sessionId);
            EnsureNotProcessingOverlaps(guard, sessionId);
            // A null column value stays null, and ApplyAudioDeletion then skips the diarization
            // updates and reports nothing discarded.
            DiarizationState? diarizationState =
                guard.DiarizationState is null ? null : DiarizationRows.StateFromColumn(guard.DiarizationState);
            if (diarizationState is { } state)
            {
                EnsureNotDiarizing(guard, state, sessionId);
            }

            audio = Path.Combine(RootDirectory, AudioDirectoryName, guard.Uid);
            deleting = audio + DeletingSuffix;

            // Остаток каталога начатого удаления стирается и без строк:
            // ответ «нечего удалять» оставил бы файлы на диске.
            bool rowsExist = HasAudioRows(connection, transaction, sessionId);
            bool audioRemnant = Directory.Exists(audio);
            bool scratchRemnant = Directory.Exists(deleting);
            // Example: no audio_files rows, no diarization audio path and neither directory on
            // disk. The transaction is rolled back and the outcome reports nothing deleted with 0
            // bytes.
            if (!rowsExist && guard.AudioPath is null && !audioRemnant && !scratchRemnant)
            {
                transaction.Rollback();
                transaction.Dispose();
                return new AudioDeleteOutcome(sessionId, false, 0, 0, false);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // If the audio directory exists, any leftover is erased and then the directory is
            // renamed. If only a leftover exists, it is erased in place with no rename, and moved
            // stays false so the catch has nothing to restore.
            if (audioRemnant || scratchRemnant)
            {
                audioResult = MoveAudioForDeletion(audio, deleting, audioRemnant);
                moved = audioRemnant;
            }

            // The row changes and the diarization marking commit together with the guard checks.
            discarded = ApplyAudioDeletion(connection, transaction, sessionId, diarizationState);
            transaction.Commit();
        }
        catch
        {
            // Disposing an uncommitted transaction rolls it back before the audio directory is put
            // back.
            transaction.Dispose();
            if (moved)
            {
                RestoreAudio(deleting, audio);
            }

            throw;
        }

        transaction.Dispose();
        audioResult = audioResult.Plus(SecureFileErase.EraseDirectory(deleting, _erase));
        LogErase(_logger, deleting, audioResult);
        _logger.LogInformation(
            "Звук сессии #{SessionId} удалён: {Bytes} Б (без перезаписи {NotOverwritten} Б), разметка отменена: {Discarded}",
            sessionId,
            audioResult.Bytes,
            audioResult.BytesNotOverwritten,
            discarded);

        return new AudioDeleteOutcome(
            sessionId,
            true,
            audioResult.Bytes,
            audioResult.BytesNotOverwritten,
            discarded);
    }

    /// <summary>
    /// Runs three statements as one command: delete the session's audio_files rows, clear the voice
    /// columns of its overlap moments, and stamp audio_deleted_at_ms. coalesce keeps the first
    /// stamp, so a repeated deletion does not move it.
    /// </summary>
    private bool ApplyAudioDeletion(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        DiarizationState? state)
    {
        using (SqliteCommand delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = """
                DELETE FROM audio_files WHERE session_id = $id;
                UPDATE overlap_moments SET voice_path = NULL, voice_bytes = NULL, voice_duration_ms = NULL
                WHERE session_id = $id AND voice_path IS NOT NULL;
                UPDATE sessions SET audio_deleted_at_ms = coalesce(audio_deleted_at_ms, $now) WHERE id = $id;
                """;
            delete.Parameters.AddWithValue("$id", sessionId);
            delete.Parameters.AddWithValue("$now", TimeProvider.GetUtcNow().ToUnixTimeMilliseconds());
            delete.ExecuteNonQuery();
        }

        // Without a diarization state, the diarization table is left untouched.
        if (!state.HasValue)
        {
            return false;
        }

        // Rows that are skipped, completed or failed become skipped with reason Discarded, and
        // their owner is cleared. The second statement then clears the audio path and size on
        // every diarization row of the session, whatever its state. Both WHERE clauses filter by
        // session only, so rows of every channel are affected, even though state comes from the
        // Loopback guard.
        bool discarded = state is DiarizationState.Skipped
            or DiarizationState.Completed
            or DiarizationState.Failed;
        using SqliteCommand mark = connection.CreateCommand();
        mark.Transaction = transaction;
        mark.CommandText = """
                UPDATE session_diarization SET state = $skipped, reason = $reason, audio_path = NULL, audio_bytes = NULL,
                       owner_pid = NULL, owner_started_at_ms = NULL
                WHERE session_id = $id AND state IN ($skipped, $completed, $failed);
                UPDATE session_diarization SET audio_path = NULL, audio_bytes = NULL WHERE session_id = $id;
                """;
        mark.Parameters.AddWithValue("$id", sessionId);
        mark.Parameters.AddWithValue("$skipped", DiarizationRows.ToColumn(DiarizationState.Skipped));
        mark.Parameters.AddWithValue("$completed", DiarizationRows.ToColumn(DiarizationState.Completed));
        mark.Parameters.AddWithValue("$failed", DiarizationRows.ToColumn(DiarizationState.Failed));
        mark.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(DiarizationReason.Discarded));

        mark.ExecuteNonQuery();
        return discarded;
    }

    private static bool HasAudioRows(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM audio_files WHERE session_id = $id)";
        command.Parameters.AddWithValue("$id", sessionId);
        // EXISTS yields 0 or 1 as a long.
        return (long)command.ExecuteScalar()! == 1L;
    }

    /// <summary>
    /// Снимает разметку основной дорожки сессии.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Результат очистки.</returns>
    public Task<int> ClearDiarizationAsync(
        long sessionId,
        CancellationToken cancellationToken = default)
        => ClearDiarizationAsync(sessionId, AudioChannelKind.Loopback, cancellationToken);

    /// <summary>
    /// Снимает разметку сессии: состояние, число ролей, распознанные
    /// интервалы и отметку времени. Уже найденные реплики остаются, пользователь
    /// начинает заново.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="channel">Дорожка.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Результат очистки.</returns>
    public Task<int> ClearDiarizationAsync(
        long sessionId,
        AudioChannelKind channel,
        CancellationToken cancellationToken = default)
        => RunAsync(() => ClearDiarization(sessionId, channel, cancellationToken), cancellationToken);

    /// <summary>
    /// Читает снимок разметки основной дорожки сессии.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Снимок или <see langword="null"/>, если сессии нет.</returns>
    public Task<StoredDiarization?> GetDiarizationAsync(
        long sessionId,
        CancellationToken cancellationToken = default)
        => GetDiarizationAsync(sessionId, AudioChannelKind.Loopback, cancellationToken);

    /// <summary>
    /// Читает снимок разметки сессии для показа и проверки файла.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="channel">Дорожка.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Снимок или <see langword="null"/>, если сессии нет.</returns>
    public Task<StoredDiarization?> GetDiarizationAsync(
        long sessionId,
        AudioChannelKind channel,
        CancellationToken cancellationToken = default)
        => RunAsync(() => GetDiarization(sessionId, channel), cancellationToken);

    /// <summary>
    /// Reads the offset and the diarization in one transaction, so both come from the same database
    /// state. A missing session makes ExecuteScalar return null, and the method returns null.
    /// Example: utc_offset_min 180 becomes an offset of +3 hours.
    /// </summary>
    private StoredDiarization? GetDiarization(long sessionId, AudioChannelKind channel)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT utc_offset_min FROM sessions WHERE id = $id";
        command.Parameters.AddWithValue("$id", sessionId);
        object? offset = command.ExecuteScalar();
        if (offset is null)
        {
            return null;
        }

        return DiarizationRows.Read(
            connection,
            transaction,
            sessionId,
            RootDirectory,
            TimeSpan.FromMinutes((long)offset),
            Liveness,
            channel);
    }

    /// <summary>
    /// Записывает состояние задачи и перечитывает её результат. Строка разметки
    /// создаётся по первому обращению; пустые поля обновления прежних значений
    /// не затирают.
    /// </summary>
    public Task<StoredDiarization> SetDiarizationStateAsync(
        long sessionId,
        DiarizationStateUpdate update,
        CancellationToken cancellationToken = default)
        => RunAsync(() => SetDiarizationState(sessionId, update), cancellationToken);

    /// <summary>
    /// The immediate transaction holds the write lock from the existence check through the re-read.
    /// The upsert is keyed by (session_id, channel). state is always overwritten, while every other
    /// column keeps its stored value when the update passes null. Example: with 3 speakers stored
    /// and SpeakerCount null, speakers stays 3 and only state changes. So this method cannot reset
    /// a field back to NULL.
    /// </summary>
    private StoredDiarization SetDiarizationState(long sessionId, DiarizationStateUpdate update)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);

        using SqliteCommand offsetCommand = connection.CreateCommand();
        offsetCommand.Transaction = transaction;
        offsetCommand.CommandText = "SELECT utc_offset_min FROM sessions WHERE id = $id";
        offsetCommand.Parameters.AddWithValue("$id", sessionId);
        object? offset = offsetCommand.ExecuteScalar();
        if (offset is null)
        {
            throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, DatabasePath, $"В хранилище нет сессии #{sessionId}.");
        }

        var utcOffset = TimeSpan.FromMinutes((long)offset);
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO session_diarization (
                session_id, channel, state, speakers, requested_speakers, audio_path,
                started_at_ms, completed_at_ms, reason
            ) VALUES (
                $session, $channel, $state, $speakers, $requested, $path,
                $started, $completed, $reason
            ) ON CONFLICT (session_id, channel) DO UPDATE SET
                state = excluded.state,
                speakers = coalesce(excluded.speakers, session_diarization.speakers),
                requested_speakers = coalesce(excluded.requested_speakers, session_diarization.requested_speakers),
                audio_path = coalesce(excluded.audio_path, session_diarization.audio_path),
                started_at_ms = coalesce(excluded.started_at_ms, session_diarization.started_at_ms),
                completed_at_ms = coalesce(excluded.completed_at_ms, session_diarization.completed_at_ms),
                reason = coalesce(excluded.reason, session_diarization.reason)
            """;
        command.Parameters.AddWithValue("$session", sessionId);
        // The channel is stored as the enum's integer value.
        command.Parameters.AddWithValue("$channel", (int)update.Channel);
        command.Parameters.AddWithValue("$state", DiarizationRows.ToColumn(update.State));
        command.Parameters.AddWithValue("$speakers", update.SpeakerCount is { } s ? s : DBNull.Value);
        command.Parameters.AddWithValue("$requested", update.SpeakerCountHint is { } r ? r : DBNull.Value);
        command.Parameters.AddWithValue("$path", (object?)update.AudioPath ?? DBNull.Value);
        command.Parameters.AddWithValue("$started", update.StartedAt is { } st ? st.ToUnixTimeMilliseconds() : DBNull.Value);
        command.Parameters.AddWithValue("$completed", update.CompletedAt is { } c ? c.ToUnixTimeMilliseconds() : DBNull.Value);
        command.Parameters.AddWithValue("$reason", (object?)update.ErrorCode ?? DBNull.Value);
        command.ExecuteNonQuery();
        // The read runs before Commit, so the returned snapshot includes the upsert just made. The
        // row was just written, and the null-forgiving operator only silences nullability.
        StoredDiarization result = DiarizationRows.Read(
            connection,
            transaction,
            sessionId,
            RootDirectory,
            utcOffset,
            Liveness,
            update.Channel)!;
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Чистит прерванную разметку: ставит отмену начатой задаче и удаляет
    /// звук пассажей этой попытки.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Байты накопителя, забранные очисткой.</returns>
    public Task<long> DiscardDiarizationAudioAsync(
        long sessionId,
        CancellationToken cancellationToken)
        => DiscardDiarizationAudioAsync(sessionId, AudioChannelKind.Loopback, cancellationToken);

    /// <summary>
    /// Чистит прерванную разметку одной дорожки: ставит отмену начатой задаче
    /// и удаляет звук пассажей этой попытки, не трогая другие дорожки.
    /// </summary>
    /// <param name="sessionId">Сессия.</param>
    /// <param name="channel">Дорожка.</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Байты накопителя, забранные очисткой.</returns>
    public Task<long> DiscardDiarizationAudioAsync(
        long sessionId,
        AudioChannelKind channel,
        CancellationToken cancellationToken)
        => RunAsync(() => DiscardDiarizationAudio(sessionId, channel, cancellationToken), cancellationToken);

    /// <summary>
    /// Internal overload for the Loopback channel.
    /// </summary>
    internal Task<DiarizationClaim> ClaimDiarizationAsync(
        long sessionId,
        CancellationToken cancellationToken)
        => ClaimDiarizationAsync(sessionId, AudioChannelKind.Loopback, cancellationToken);

    /// <summary>
    /// Calls ClaimDiarization with scan: false.
    /// </summary>
    internal Task<DiarizationClaim> ClaimDiarizationAsync(
        long sessionId,
        AudioChannelKind channel,
        CancellationToken cancellationToken)
        => RunAsync(() => ClaimDiarization(sessionId, channel, cancellationToken, scan: false), cancellationToken);

    /// <summary>
    /// Applies the result of a claimed diarization through RunAsync.
    /// </summary>
    internal Task<DiarizationApplyOutcome> ApplyDiarizationAsync(
        DiarizationClaim claim,
        DiarizationApplyRequest request,
        CancellationToken cancellationToken)
        => RunAsync(() => ApplyDiarization(claim, request, cancellationToken), cancellationToken);

    /// <summary>
    /// Releases a claim with the given final state, reason and optional input duration.
    /// </summary>
    internal Task<bool> ReleaseDiarizationAsync(
        DiarizationClaim claim,
        DiarizationState state,
        DiarizationReason reason,
        TimeSpan? input,
        CancellationToken cancellationToken)
        => RunAsync(() => ReleaseDiarization(claim, state, reason, input), cancellationToken);

    /// <summary>
    /// Forwards to the channel overload for Loopback and awaits with ConfigureAwait(false), so the
    /// continuation does not capture the caller's context.
    /// </summary>
    internal async Task ForgetDiarizationAudioAsync(long sessionId, CancellationToken cancellationToken)
        => await ForgetDiarizationAudioAsync(sessionId, AudioChannelKind.Loopback, cancellationToken)
            .ConfigureAwait(false);
}
