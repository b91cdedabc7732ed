/*
 * Manual speaker edits on the SQLite session database. Each edit method shown opens its own
 * connection and transaction, and runs the idle check inside that transaction before it changes
 * anything. The two collapse paths move every microphone-channel utterance onto a single 'Me'
 * speaker and drop the channel's other speakers. The private variant also clears microphone
 * overlap moments, their extra utterances, the microphone diarization rows and the session flag,
 * then erases overlap voice files after commit. CreateNewSpeaker adds a speaker with a
 * microphone-channel rule, and the static helpers run parameterized statements on the caller's
 * connection and transaction.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
    /// <summary>
    /// File-name patterns for the main database, its SQLite WAL and shared-memory files, and copies
    /// with .v*.bak*, .bad-* and .migrating* suffixes, where each asterisk stands for any trailing
    /// text.
    /// </summary>
    internal static readonly string[] DatabaseFilePatterns =
    [
        "torraVik.db",
        "torraVik.db-wal",
        "torraVik.db-shm",
        "torraVik.db.v*.bak*",
        "torraVik.db.bad-*",
        "torraVik.db.migrating*",
    ];

    /// <summary>
    /// Переносит все реплики канала микрофона на «Me», удаляет остальных говорящих этого канала,
    /// моменты наложений и результаты диаризации микрофона.
    /// </summary>
    private CollapseMicResult CollapseMicrophoneToMe(long sessionId, CancellationToken cancellationToken)
    {
        // Raw timestamp for the elapsed milliseconds written to the log once the transaction has
        // committed.
        var startedAt = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        // Cancellation is checked only here, before the transaction starts; after that the
        // statements run to commit without looking at the token.
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();

        EnsureIdleForManualEdit(connection, transaction, sessionId);

        // Loads every speaker of the session and keeps the microphone ones in memory, so the
        // target choice below sees the state inside this transaction.
        var micSpeakers = SpeakerRows.Read(connection, transaction, sessionId)
            .Where(static speaker => speaker.Channel == AudioChannelKind.Microphone)
            .ToList();

        // Берём говорящего 'Me', а если его нет — любого на канале микрофона.
        var me = micSpeakers.Find(static speaker => speaker.Role == SpeakerRole.Me)
              ?? micSpeakers.FirstOrDefault();

        // Говорящих на канале микрофона нет — создаём 'Me'.
        StoredSpeaker target;
        // Happens when the microphone channel has no speakers at all; the new row gets role Me and
        // a NULL cluster from the start.
        if (me is null)
        {
            using var createCommand = connection.CreateCommand();
            createCommand.Transaction = transaction;
            createCommand.CommandText = """
INSERT INTO speakers (session_id, channel, role, cluster)
VALUES ($session, $channel, $role, NULL)
RETURNING id
""";
            createCommand.Parameters.AddWithValue("$session", sessionId);
            createCommand.Parameters.AddWithValue("$channel", (long)AudioChannelKind.Microphone);
            createCommand.Parameters.AddWithValue("$role", (long)SpeakerRole.Me);
            // The RETURNING clause makes ExecuteScalar yield the new row id, which later
            // statements use as the target and as the one speaker not deleted.
            target = new StoredSpeaker(
                (long)createCommand.ExecuteScalar()!,
                AudioChannelKind.Microphone,
                SpeakerRole.Me,
                Cluster: null,
                DisplayName: null);
        }
        else
        {
            // Роль и кластер снимаются после удаления остальных говорящих канала: у одного из них может
            // не быть кластера, а ключ (канал, кластер) в сессии уникален.
            target = me with { Role = SpeakerRole.Me, Cluster = null, DisplayName = null };
        }

        // Reassigns every microphone utterance and marks it as a manual assignment; this runs
        // before the other speakers are deleted, so no utterance still points at a removed speaker
        // row.
        var moved = Execute(connection, transaction,
            "UPDATE utterances SET speaker_id = $target, speaker_source = $source WHERE session_id = $session AND channel = $channel",
            ("$target", target.Id),
            ("$source", (long)UtteranceSpeakerSource.Manual),
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone));

        // Voice paths are collected before the overlap rows are deleted, because afterwards they
        // can no longer be read; the files themselves are removed only after commit.
        var voicePaths = new List<string>();
        using (var pathCommand = connection.CreateCommand())
        {
            pathCommand.Transaction = transaction;
            pathCommand.CommandText =
                "SELECT voice_path FROM overlap_moments WHERE session_id = $session AND channel = $channel AND voice_path IS NOT NULL";
            pathCommand.Parameters.AddWithValue("$session", sessionId);
            pathCommand.Parameters.AddWithValue("$channel", (long)AudioChannelKind.Microphone);
            using var reader = pathCommand.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    voicePaths.Add(reader.GetString(0));
                }
            }
        }

        // Removes utterances attached as voices to a microphone overlap moment, except each
        // moment's own utterance; it joins overlap_moments, so it must run before those rows are
        // deleted.
        Execute(connection, transaction,
            """
DELETE FROM utterances
WHERE id IN (
    SELECT v.utterance_id
    FROM overlap_moment_voices v
    JOIN overlap_moments m ON m.id = v.moment_id
    WHERE m.session_id = $session AND m.channel = $channel
      AND v.utterance_id IS NOT NULL AND v.utterance_id <> m.utterance_id
)
""",
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone));

        // The deleted moment count is returned and logged as the overlaps figure.
        var overlaps = Execute(connection, transaction,
            "DELETE FROM overlap_moments WHERE session_id = $session AND channel = $channel",
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone));

        // Every microphone speaker except the target is deleted; with only a freshly created
        // target this deletes zero rows.
        var droppedSpeakers = Execute(connection, transaction,
            "DELETE FROM speakers WHERE session_id = $session AND channel = $channel AND id <> $meId",
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone),
            ("$meId", target.Id));
        // For a freshly created target this writes values it already holds; for an existing one it
        // clears the cluster and display name once no other channel speaker can clash with it.
        Execute(connection, transaction,
            "UPDATE speakers SET role = $role, cluster = NULL, display_name = NULL WHERE id = $id",
            ("$role", (long)SpeakerRole.Me),
            ("$id", target.Id));

        // Clears the microphone diarization results; together with the flag reset below and the
        // target's NULL cluster, CreateNewSpeaker will then refuse a second microphone speaker.
        Execute(connection, transaction,
            "DELETE FROM session_diarization WHERE session_id = $session AND channel = $channel",
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone));
        Execute(connection, transaction,
            "UPDATE sessions SET mic_diarization = 0 WHERE id = $session",
            ("$session", sessionId));

        // Commit comes before erasing files, so a failed transaction leaves the rows and the WAV
        // files they name in place.
        transaction.Commit();

        // Чтобы не висели orphan-WAV: пользователю нет от них пользы.
        if (voicePaths.Count > 0)
        {
            EraseOverlapFiles(sessionId, voicePaths);
        }

        _logger.LogInformation(
            "В сессии #{SessionId} выполнен коллапс микрофона к 'Me' за {ElapsedMs} мс: реплик {Moved}, удалено говорящих {Speakers}, моментов {Overlaps}",
            sessionId,
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            moved,
            droppedSpeakers,
            overlaps);

        // The returned speaker carries role Me and NULL cluster and display name, matching the row
        // as committed.
        return new CollapseMicResult(target, moved, droppedSpeakers, overlaps);
    }

    /// <summary>
    /// Схлопывает говорящих на канале микрофона в одного «Me»: все реплики канала переходят к нему,
    /// остальные говорящие канала удаляются.
    /// </summary>
    internal void CollapseMicrophoneSpeakerToMe(long sessionId)
    {
        // A lighter collapse: the same reassignment and speaker cleanup, but overlap moments,
        // diarization rows and the mic_diarization flag are left as they are, and there is no
        // cancellation check or log entry.
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        EnsureIdleForManualEdit(connection, transaction, sessionId);

        var micSpeakers = SpeakerRows.Read(connection, transaction, sessionId)
            .Where(static speaker => speaker.Channel == AudioChannelKind.Microphone)
            .ToList();

        var me = micSpeakers.Find(static speaker => speaker.Role == SpeakerRole.Me)
              ?? micSpeakers.FirstOrDefault();

        StoredSpeaker target;
        if (me is null)
        {
            using var createCommand = connection.CreateCommand();
            createCommand.Transaction = transaction;
            createCommand.CommandText = """
INSERT INTO speakers (session_id, channel, role, cluster)
VALUES ($session, $channel, $role, NULL)
RETURNING id
""";
            createCommand.Parameters.AddWithValue("$session", sessionId);
            createCommand.Parameters.AddWithValue("$channel", (long)AudioChannelKind.Microphone);
            createCommand.Parameters.AddWithValue("$role", (long)SpeakerRole.Me);
            target = new StoredSpeaker(
                (long)createCommand.ExecuteScalar()!,
                AudioChannelKind.Microphone,
                SpeakerRole.Me,
                Cluster: null,
                DisplayName: null);
        }
        else
        {
            // Роль и кластер снимаются после удаления остальных говорящих канала: у одного из них может
            // не быть кластера, а ключ (канал, кластер) в сессии уникален.
            target = me with { Role = SpeakerRole.Me, Cluster = null, DisplayName = null };
        }

        Execute(connection, transaction,
            "UPDATE utterances SET speaker_id = $target, speaker_source = $source WHERE session_id = $session AND channel = $channel",
            ("$target", target.Id),
            ("$source", (long)UtteranceSpeakerSource.Manual),
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone));

        Execute(connection, transaction,
            "DELETE FROM speakers WHERE session_id = $session AND channel = $channel AND id <> $meId",
            ("$session", sessionId),
            ("$channel", (long)AudioChannelKind.Microphone),
            ("$meId", target.Id));
        Execute(connection, transaction,
            "UPDATE speakers SET role = $role, cluster = NULL, display_name = NULL WHERE id = $id",
            ("$role", (long)SpeakerRole.Me),
            ("$id", target.Id));

        transaction.Commit();
    }

    /// <summary>
    /// The token goes only to RunAsync; the synchronous collapse it wraps never receives it.
    /// </summary>
    internal Task CollapseMicrophoneSpeakerToMeAsync(long sessionId, CancellationToken cancellationToken) =>
        RunAsync(() =>
        {
            CollapseMicrophoneSpeakerToMe(sessionId);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Создаёт в сессии <b>нового</b> говорящего для канала — под него можно перекинуть часть
    /// уже распознанных реплик.
    ///
    /// <para>
    /// На <b>микрофонном</b> канале второго говорящего создать нельзя, если диаризация микрофона
    /// в сессии выключена и на этом канале нет ни одного говорящего с кластером.
    /// </para>
    /// </summary>
    private StoredSpeaker CreateNewSpeaker(
        long sessionId,
        AudioChannelKind channel,
        CancellationToken cancellationToken)
    {
        var startedAt = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();

        EnsureIdleForManualEdit(connection, transaction, sessionId);

        var speakers = SpeakerRows.Read(connection, transaction, sessionId);
        // Example: microphone channel, mic_diarization 0, and the only microphone speaker is Me
        // with no cluster, so the request is refused. If any microphone speaker has a cluster, or
        // the channel is not the microphone, it passes.
        if (channel == AudioChannelKind.Microphone
            && GetSessionMicDiarization(connection, transaction, sessionId) == 0
            && !speakers.Any(static speaker => speaker.Channel == AudioChannelKind.Microphone && speaker.Cluster.HasValue))
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.SpeakerChannelMismatch,
                DatabasePath,
                "Нового говорящего можно создать только на канале собеседников: на канале микрофона говорящий один.");
        }

        // The number is derived from the speaker list read earlier in this same transaction, with
        // an empty set passed as the helpers' second argument.
        var speaker = channel == AudioChannelKind.Microphone
            ? SpeakerRows.InsertMicrophone(connection, transaction, sessionId,
                SpeakerRows.NextFreeMicNumber(speakers, new HashSet<int>()) - 1)
            : SpeakerRows.InsertRemote(connection, transaction, sessionId,
                SpeakerRows.NextFreeNumber(speakers, new HashSet<int>()) - 1);
        transaction.Commit();

        _logger.LogInformation(
            "В сессии #{SessionId} создан новый говорящий #{SpeakerId} ({Channel}) за {ElapsedMs} мс",
            sessionId,
            speaker.Id,
            channel,
            Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);

        return speaker;
    }

    /// <summary>
    /// Значение флага диаризации микрофона в сессии; если в колонке не число — <c>0</c>.
    /// </summary>
    private static long GetSessionMicDiarization(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT mic_diarization FROM sessions WHERE id = $session";
        command.Parameters.AddWithValue("$session", sessionId);
        var value = command.ExecuteScalar();
        // A missing session row makes ExecuteScalar return null, so it also reads as 0, meaning
        // microphone diarization is off.
        return value is long number ? number : 0;
    }

    /// <summary>
    /// Сбрасывает следы автоматического перемещения в моментах наложений для реплик сессии,
    /// отобранных условием <paramref name="utteranceFilter"/>.
    /// </summary>
    private static void ClearAutoMoveTraces(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string utteranceFilter,
        long sessionId,
        params (string Name, object? Value)[] parameters)
    {
        // The filter text is spliced into the SQL as given, and $traceSession is appended to the
        // caller's parameters, so the filter must not use that name. Only moments whose
        // moved_from_speaker_id is set are touched.
        Execute(connection, transaction,
            "UPDATE overlap_moments SET moved_from_speaker_id = NULL, moved_from_cluster = NULL\r\nWHERE moved_from_speaker_id IS NOT NULL\r\n  AND utterance_id IN (SELECT id FROM utterances WHERE session_id = $traceSession AND " + utteranceFilter + ")",
            [.. parameters, ("$traceSession", sessionId)]);
    }

    /// <summary>
    /// Блокирует ручную правку говорящих, пока в сессии идёт запись или диаризация.
    /// Проверка выполняется в той же транзакции, что и правка.
    /// </summary>
    private void EnsureIdleForManualEdit(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId)
    {
        // The guard is always read with the loopback channel, whichever channel the edit concerns,
        // and it throws if the session is recording.
        var guard = ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        EnsureNotRecording(guard, sessionId);
        // A NULL diarization column means diarization has never run, so only the recording check
        // applies.
        if (guard.DiarizationState is { } state)
        {
            EnsureNotDiarizing(guard, DiarizationRows.StateFromColumn(state), sessionId);
        }
    }

    /// <summary>Находит в этой сессии говорящего с таким номером или кидает исключение.</summary>
    private StoredSpeaker FindSpeaker(
        List<StoredSpeaker> speakers,
        long speakerId,
        long sessionId)
    {
        // Searches the list already loaded by the caller, so it adds no query and sees the
        // transaction's own view of speakers.
        var speaker = speakers.Find(speaker => speaker.Id == speakerId);
        if (speaker is null)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.SpeakerNotFound,
                DatabasePath,
                $"В сессии #{sessionId} нет говорящего с номером {speakerId}.");
        }

        return speaker;
    }

    /// <summary>
    /// Читает номер, канал и говорящего реплик по их <b>последовательным номерам</b> в сессии.
    /// Если какой-то реплики нет, кидает исключение.
    /// </summary>
    private List<(long Id, long Seq, AudioChannelKind Channel, long SpeakerId)> ReadUtterancesBySequence(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        long[] sequences)
    {
        var found = new Dictionary<long, (long Id, long Seq, AudioChannelKind Channel, long SpeakerId)>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT id, seq, channel, speaker_id FROM utterances WHERE session_id = $session AND seq = $seq";
        command.Parameters.AddWithValue("$session", sessionId);
        // One prepared command is reused, and only the $seq value is rebound for each requested
        // sequence number.
        var seqParameter = command.Parameters.Add("$seq", SqliteType.Integer);
        foreach (var sequence in sequences)
        {
            seqParameter.Value = sequence;
            using var reader = command.ExecuteReader();
            // The first missing sequence number throws before any result is returned; the message
            // assumes the caller rolls back everything it did in its transaction.
            if (!reader.Read())
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.UtteranceNotFound,
                    DatabasePath,
                    $"В сессии #{sessionId} нет реплики №{sequence}. Ничего не перенесено.");
            }

            // Results are keyed by sequence number, so duplicate input such as [5, 5] does one
            // lookup per occurrence and yields two identical tuples. If several rows share a seq,
            // only the first row read is used.
            found[sequence] = (reader.GetInt64(0), sequence,
                (AudioChannelKind)reader.GetInt64(2),
                reader.GetInt64(3));
        }

        // В том порядке, который запросили.
        return sequences.Select(sequence => found[sequence]).ToList();
    }

    /// <summary>
    /// Выполняет запрос с именованными параметрами и возвращает число затронутых строк.
    /// Значение <c>null</c> передаётся как <c>DBNull</c>.
    /// </summary>
    private static int Execute(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value becomes DBNull so the parameter binds as SQL NULL instead of failing.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        // The affected-row count is what the collapse methods return and log as their moved,
        // deleted-speaker and overlap figures.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the microphone gets the first label; every other channel, loopback included, gets the
    /// label for the other party.
    /// </summary>
    private static string ChannelName(AudioChannelKind channel) =>
        channel == AudioChannelKind.Microphone ? "микрофон" : "собеседники";

    public Task<bool> HasSavedSessionsAsync(CancellationToken cancellationToken) =>
        RunAsync(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // True only when some session that is not in state 'recording' has at least one
            // utterance; empty sessions and sessions still recording do not count.
            command.CommandText = """
                SELECT EXISTS (
                  SELECT 1 FROM sessions s
                  WHERE s.state <> 'recording'
                    AND EXISTS (SELECT 1 FROM utterances u WHERE u.session_id = s.id)
                )
                """;
            // Converting the EXISTS result with the invariant culture yields 0 or 1, so nonzero
            // means true.
            var value = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            return value != 0;
        }, cancellationToken);

    /// <summary>
    /// Holds a session's uid and state, the process id and start time of its owner, and its
    /// utterance count.
    /// </summary>
    private sealed record DeleteTarget(
        string Uid,
        StoredSessionState State,
        int? OwnerPid,
        DateTimeOffset? OwnerStartedAt,
        int Utterances);

    /// <summary>
    /// Состояние сессии и владельцы её рабочих потоков на момент запроса.
    ///
    /// <para>
    /// <paramref name="DiarizationState"/> — исходное значение колонки (<c>null</c>, если диаризация
    /// ещё не делалась).
    /// </para>
    /// </summary>
    private sealed partial record SessionGuard(
        string Uid,
        StoredSessionState State,
        int? OwnerPid,
        DateTimeOffset? OwnerStartedAt,
        string? DiarizationState,
        string? AudioPath,
        int? DiarizationOwnerPid,
        DateTimeOffset? DiarizationOwnerStartedAt,
        int? OverlapOwnerPid = null,
        DateTimeOffset? OverlapOwnerStartedAt = null);
}
