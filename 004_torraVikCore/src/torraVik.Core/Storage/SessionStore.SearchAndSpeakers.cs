/*
 * Runs full-text search over utterance text and over the voice text of finished overlap moments,
 * reads and saves the audio-saving setting, and applies manual speaker edits to a session. A
 * search runs both hit queries and a count query inside one transaction on one connection. The two
 * hit lists are merged, sorted with SearchRow.Compare and cut to the request limit, while the
 * count query reports totals without that limit. The merge, move and "Me" edits shown here share
 * one sequence: open a connection, check cancellation, begin a transaction, call
 * EnsureIdleForManualEdit, read the session's speakers, update rows, commit, then log the elapsed
 * time. The public async methods check their arguments first and then hand the work to RunAsync.
 */
using System.Diagnostics;
using torraVik.Core.Audio;
using torraVik.Core.Transcription;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
    /// <summary>
    /// Each source query returns at most request.Limit rows, so up to twice that many rows are
    /// merged before the cut. For example, with Limit 50, 50 utterance rows and 30 voice rows give
    /// 80 sorted rows, of which the first 50 become hits. The totals come from a separate unlimited
    /// count, so they can be larger than the number of hits.
    /// </summary>
    private SearchResults Search(SearchRequest request, SearchExpression expression)
    {
        // The same request filters are built twice, once per table alias, so that identical
        // conditions apply to utterances ("u") and to overlap moments ("m").
        var utteranceConditions = SearchConditions(request, "u");
        var momentConditions = SearchConditions(request, "m");
        // The count query joins sessions only when the requested period yields a condition. The
        // hit queries always join sessions because they read session columns.
        var usesPeriod = StartedPeriod.Condition(request.StartedFrom, request.StartedBefore).Length > 0;
        using var connection = OpenConnection();
        // Both hit queries and the count read inside this transaction. The transaction is disposed
        // without a commit, and only SELECT statements run in it.
        using var transaction = connection.BeginTransaction();
        var rows = ReadUtteranceHits(connection, transaction, request, expression, utteranceConditions);
        rows.AddRange(ReadVoiceHits(connection, transaction, request, expression, momentConditions));
        // The rows carry the session id, session start, utterance start, channel, sequence and
        // source kind. These are the values the merged comparison uses to interleave utterance and
        // voice hits.
        rows.Sort(SearchRow.Compare);
        // The capacity is the smaller of the row count and the limit, so no more than Limit hits
        // are ever allocated.
        var hits = new List<SearchHit>(Math.Min(rows.Count, request.Limit));
        for (var index = 0; index < rows.Count && index < request.Limit; index++)
            hits.Add(rows[index].Hit);

        using var count = connection.CreateCommand();
        count.Transaction = transaction;
        // The {0} placeholder is filled with the table alias through string.Format. An empty join
        // string formats to empty, which leaves both FROM clauses unchanged.
        var periodJoin = usesPeriod ? " JOIN sessions s ON s.id = {0}.session_id" : string.Empty;
        count.CommandText = $"""
SELECT count(*), count(DISTINCT session_id) FROM (
  SELECT u.session_id AS session_id
  FROM utterance_search f JOIN utterances u ON u.id = f.rowid{string.Format(periodJoin, "u")}
  WHERE utterance_search MATCH $match{utteranceConditions}
  UNION ALL
  SELECT m.session_id
  FROM overlap_voice_search f JOIN overlap_moments m ON m.id = f.rowid{string.Format(periodJoin, "m")}
  WHERE overlap_voice_search MATCH $match AND m.state = 'done'{momentConditions})
""";
        // The count binds the same $match and filter parameters as the hit queries but has no
        // $limit, because it counts every match.
        Bind(count, request, expression);
        using var reader = count.ExecuteReader();
        // count(*) always yields exactly one row, with zeros when nothing matches, so Read is not
        // checked. Both counts are narrowed from long to int.
        reader.Read();
        return new SearchResults(hits, (int)reader.GetInt64(0), (int)reader.GetInt64(1), expression.Terms);
    }

    /// <summary>
    /// The rows come ordered newest session first, and within a session by start time, channel and
    /// sequence. The inner join on speakers means only utterances whose speaker_id matches a
    /// speakers row can be returned.
    /// </summary>
    private static List<SearchRow> ReadUtteranceHits(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SearchRequest request,
        SearchExpression expression,
        string conditions)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT u.id, u.session_id, s.started_at_ms, s.utc_offset_min, s.title, u.seq, u.channel,
       sp.role, sp.cluster, sp.display_name, u.start_ms, u.end_ms, u.text
FROM utterance_search f
JOIN utterances u ON u.id = f.rowid
JOIN sessions s ON s.id = u.session_id
JOIN speakers sp ON sp.id = u.speaker_id
WHERE utterance_search MATCH $match
"""
            + conditions
            + """

ORDER BY s.started_at_ms DESC, s.id DESC, u.start_ms, u.channel, u.seq
LIMIT $limit
""";
        Bind(command, request, expression);
        command.Parameters.AddWithValue("$limit", request.Limit);

        var rows = new List<SearchRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The column indexes follow the SELECT list: 0 is u.id, 7 to 9 are the speaker role,
            // cluster and display name, and 12 is the text.
            var text = reader.GetString(12);
            var role = (SpeakerRole)reader.GetInt64(7);
            int? cluster = reader.IsDBNull(8) ? null : (int)reader.GetInt64(8);
            string? displayName = reader.IsDBNull(9) ? null : reader.GetString(9);
            // The label is composed from role, cluster and display name. A null cluster or name is
            // passed through as null.
            var label = SpeakerLabels.For(role, cluster, displayName);
            // The epoch milliseconds and offset minutes read from sessions become a DateTimeOffset
            // in the session's own offset.
            var startedAt = StartedAt(reader.GetInt64(2), reader.GetInt64(3));
            var start = TimeSpan.FromMilliseconds(reader.GetInt64(10));
            var hit = new SearchHit(
                SessionId: reader.GetInt64(1),
                SessionStartedAt: startedAt,
                SessionTitle: reader.IsDBNull(4) ? null : reader.GetString(4),
                UtteranceId: reader.GetInt64(0),
                Sequence: reader.GetInt64(5),
                Channel: (AudioChannelKind)reader.GetInt64(6),
                Role: role,
                SpeakerLabel: label,
                Start: start,
                End: TimeSpan.FromMilliseconds(reader.GetInt64(11)),
                Text: text,
                Highlights: expression.Highlight(text),
                SpeakerCluster: cluster,
                SpeakerDisplayName: displayName);
            // The sort keys are taken from the raw columns: session id, started_at_ms, start_ms,
            // channel and seq, with Utterance as the source kind.
            rows.Add(new SearchRow(
                hit,
                reader.GetInt64(1),
                reader.GetInt64(2),
                reader.GetInt64(10),
                reader.GetInt64(6),
                reader.GetInt64(5),
                SearchSourceKind.Utterance));
        }

        return rows;
    }

    /// <summary>
    /// Each voice hit takes its id, sequence, channel and times from the utterance the moment
    /// belongs to, but its text from voice_text. Only moments in state "done" that have voice text
    /// are returned. The LEFT JOINs keep moments that have no attributed speaker.
    /// </summary>
    private static List<SearchRow> ReadVoiceHits(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SearchRequest request,
        SearchExpression expression,
        string conditions)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Голос наложения всегда приписан реплике своего канала, а место момента внутри
        // неё равно месту её текста: хронология и подсветка общие с набором
        // реплик. label — роль и имя говорящего, приписанного к голосу наложения:
        // вручную, при его отсутствии — автоматически, иначе — «не определён».
        command.CommandText = """
SELECT m.id, m.session_id, s.started_at_ms, s.utc_offset_min, s.title, u.id, u.seq, u.channel, u.start_ms, u.end_ms,
       m.voice_text, sp.role, sp.cluster, sp.display_name
FROM overlap_voice_search f
JOIN overlap_moments m ON m.id = f.rowid
JOIN utterances u ON u.id = m.utterance_id
JOIN sessions s ON s.id = m.session_id
LEFT JOIN utterances ru ON ru.id = CASE WHEN m.voice_manual_speaker = 1
                                        THEN m.voice_manual_speaker_utterance_id ELSE m.voice_auto_speaker_utterance_id END
LEFT JOIN speakers sp ON sp.id = ru.speaker_id
WHERE overlap_voice_search MATCH $match AND m.state = 'done' AND m.voice_text IS NOT NULL
"""
            + conditions
            + """

ORDER BY s.started_at_ms DESC, s.id DESC, u.start_ms, u.channel, u.seq
LIMIT $limit
""";
        Bind(command, request, expression);
        command.Parameters.AddWithValue("$limit", request.Limit);

        var rows = new List<SearchRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var text = reader.GetString(10);
            // Column 11 is null when either LEFT JOIN finds no row, which means no attributed
            // utterance or no speaker for it. In that case the role falls back to Microphone, the
            // label to UndeterminedVoiceLabel, and the cluster and name stay null.
            var determined = !reader.IsDBNull(11);
            var role = determined ? (SpeakerRole)reader.GetInt64(11) : SpeakerRole.Microphone;
            int? cluster = reader.IsDBNull(12) ? null : (int)reader.GetInt64(12);
            string? displayName = reader.IsDBNull(13) ? null : reader.GetString(13);
            var label = determined ? SpeakerLabels.For(role, cluster, displayName) : UndeterminedVoiceLabel;
            var startedAt = StartedAt(reader.GetInt64(2), reader.GetInt64(3));
            var start = TimeSpan.FromMilliseconds(reader.GetInt64(8));
            // UtteranceId here is the owning utterance's id (column 5), and the moment's own id
            // goes into OverlapMomentId.
            var hit = new SearchHit(
                SessionId: reader.GetInt64(1),
                SessionStartedAt: startedAt,
                SessionTitle: reader.IsDBNull(4) ? null : reader.GetString(4),
                UtteranceId: reader.GetInt64(5),
                Sequence: reader.GetInt64(6),
                Channel: (AudioChannelKind)reader.GetInt64(7),
                Role: role,
                SpeakerLabel: label,
                Start: start,
                End: TimeSpan.FromMilliseconds(reader.GetInt64(9)),
                Text: text,
                Highlights: expression.Highlight(text),
                SpeakerCluster: cluster,
                SpeakerDisplayName: displayName,
                OverlapMomentId: reader.GetInt64(0));
            // The sort keys use the owning utterance's start, channel and sequence, so a voice hit
            // sorts at the same position as its utterance. The OverlappingSpeech kind tells the
            // two rows apart.
            rows.Add(new SearchRow(
                hit,
                reader.GetInt64(1),
                reader.GetInt64(2),
                reader.GetInt64(8),
                reader.GetInt64(7),
                reader.GetInt64(6),
                SearchSourceKind.OverlappingSpeech));
        }

        return rows;
    }

    /// <summary>
    /// For example, startedAtMs 0 with an offset of 180 minutes gives 1970-01-01 03:00 at +03:00,
    /// the same instant shown in local time.
    /// </summary>
    private static DateTimeOffset StartedAt(long startedAtMs, long utcOffsetMinutes)
        => DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).ToOffset(TimeSpan.FromMinutes(utcOffsetMinutes));

    /// <summary>
    /// The same binding is shared by the hit queries and the count. $session is added only when the
    /// request names a session. The period and speaker-name parameters are delegated to their
    /// filter helpers.
    /// </summary>
    private static void Bind(SqliteCommand command, SearchRequest request, SearchExpression expression)
    {
        command.Parameters.AddWithValue("$match", expression.ToMatchQuery());
        if (request.SessionId is { } sessionId) command.Parameters.AddWithValue("$session", sessionId);
        StartedPeriod.Bind(command, request.StartedFrom, request.StartedBefore);
        SpeakerNameFilter.Bind(command, request.SpeakerNames);
    }

    /// <summary>
    /// The setting is read on a fresh connection in the RunAsync worker and passes through
    /// ReadSettings, so a damaged stored value surfaces as a Corrupted error.
    /// </summary>
    public Task<StoreSettings> GetSettingsAsync(CancellationToken cancellationToken)
        => RunAsync(() =>
        {
            using var connection = OpenConnection();
            return ReadSettings(connection);
        }, cancellationToken);

    /// <summary>
    /// The null check runs before RunAsync, so a null argument throws at the call itself rather
    /// than inside the task.
    /// </summary>
    public Task<StoreSettings> SaveSettingsAsync(StoreSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync(() =>
        {
            using var connection = OpenConnection();
            using (var transaction = connection.BeginTransaction())
            {
                // The value is stored as the string "1" or "0", which are the only two values
                // ReadSettings accepts.
                StoreMeta.Set(connection, "save_audio", settings.SaveAudio ? "1" : "0", transaction);
                transaction.Commit();
            }
            _logger.LogInformation("Настройка хранилища {Key} = {Value}", "save_audio", settings.SaveAudio ? "1" : "0");
            // The returned settings are read back after the commit, so the caller gets what is
            // stored and validated by ReadSettings, with SaveAudioIsDefault now false.
            return ReadSettings(connection);
        }, cancellationToken);
    }

    // Отсутствующая запись — настройки по умолчанию; «0» отключает сохранение аудио;
    // «1» включает; любое иное значение — повреждение.
    private StoreSettings ReadSettings(SqliteConnection connection)
        => StoreMeta.Get(connection, "save_audio") switch
        {
            null => new StoreSettings(),
            "1" => new StoreSettings { SaveAudio = true, SaveAudioIsDefault = false },
            "0" => new StoreSettings { SaveAudio = false, SaveAudioIsDefault = false },
            _ => throw StoreErrors.Create(StoreErrorCode.Corrupted, DatabasePath,
                "значение настройки save_audio повреждено (ожидалось «0» или «1»)",
                "Задайте настройку заново: прежнее значение будет перезаписано."),
        };

    /// <summary>
    /// The self-merge check runs before RunAsync, so it throws synchronously at the call and never
    /// reaches the database.
    /// </summary>
    public Task<StoredSpeaker> MergeSpeakersAsync(long sessionId, long sourceSpeakerId, long targetSpeakerId, CancellationToken cancellationToken = default)
    {
        if (sourceSpeakerId == targetSpeakerId)
            throw new ArgumentException("Нельзя слить говорящего с самим собой.");

        return RunAsync(() => MergeSpeakers(sessionId, sourceSpeakerId, targetSpeakerId, cancellationToken), cancellationToken);
    }

    public Task<SpeakerMoveOutcome> MoveUtterancesAsync(
        long sessionId,
        IReadOnlyList<long> sequences,
        long? targetSpeakerId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sequences);
        if (sequences.Count == 0)
            throw new ArgumentException("Не указано ни одной реплики для переноса.");

        // Duplicate sequences are removed before the move, so [3, 3, 5] becomes [3, 5] and is
        // counted as two selected utterances.
        return RunAsync(() => MoveUtterances(sessionId, sequences.Distinct().ToArray(), targetSpeakerId, cancellationToken), cancellationToken);
    }

    public Task<AssignMeResult> AssignMeSpeakerAsync(long sessionId, long speakerId, CancellationToken cancellationToken = default)
    {
        return RunAsync(() => AssignMeSpeaker(sessionId, speakerId, cancellationToken), cancellationToken);
    }

    public Task<CollapseMicResult> CollapseMicrophoneToMeAsync(long sessionId, CancellationToken cancellationToken = default)
    {
        return RunAsync(() => CollapseMicrophoneToMe(sessionId, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Without a channel argument, the new speaker is created on the Loopback channel.
    /// </summary>
    public Task<StoredSpeaker> CreateNewSpeakerAsync(long sessionId, CancellationToken cancellationToken = default)
        => CreateNewSpeakerAsync(sessionId, AudioChannelKind.Loopback, cancellationToken);

    public Task<StoredSpeaker> CreateNewSpeakerAsync(long sessionId, AudioChannelKind channel, CancellationToken cancellationToken = default)
    {
        return RunAsync(() => CreateNewSpeaker(sessionId, channel, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Cancellation is checked once, after the connection opens and before the transaction starts.
    /// After that point the merge runs to its commit. Both speakers are looked up among the
    /// session's speakers, and speakers from different channels cannot be merged.
    /// </summary>
    private StoredSpeaker MergeSpeakers(long sessionId, long sourceId, long targetId, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        EnsureIdleForManualEdit(connection, transaction, sessionId);

        var speakers = SpeakerRows.Read(connection, transaction, sessionId);
        var source = FindSpeaker(speakers, sourceId, sessionId);
        var target = FindSpeaker(speakers, targetId, sessionId);
        if (source.Channel != target.Channel)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.SpeakerChannelMismatch,
                DatabasePath,
                $"Cannot merge speakers from different audio channels: {ChannelName(source.Channel)} and {ChannelName(target.Channel)}.");
        }
        // Роль «Я» достаётся целевому говорящему, если её носил любой из двух.
        var sourceIsMe = source.Role == SpeakerRole.Me;
        // For example, a source with role Me and a target with role Microphone give mergedRole Me.
        // Two non-Me speakers keep the target's role.
        var targetIsMe = target.Role == SpeakerRole.Me;
        var mergedRole = sourceIsMe || targetIsMe ? SpeakerRole.Me : target.Role;
        // Имя переносится со сливаемого говорящего, только если целевой безымянный.
        var mergedName = target.DisplayName ?? source.DisplayName;
        // Явная правка перекрывает авто-следы сливаемого: его реплики переходят
        // к целевому как ручное назначение.
        ClearAutoMoveTraces(connection, transaction, "speaker_id = $source", sessionId, ("$source", sourceId));
        // Роль «Я» переходит со сливаемого говорящего на целевого.
        if (sourceIsMe && !targetIsMe)
        {
            // The source is demoted before the target is promoted, so the session never holds two
            // Me rows, even inside the transaction.
            Execute(
                connection,
                transaction,
                "UPDATE speakers SET role = $roleMic WHERE id = $source",
                ("$roleMic", (int)SpeakerRole.Microphone),
                ("$source", sourceId));
            Execute(
                connection,
                transaction,
                "UPDATE speakers SET role = $roleMe WHERE id = $target",
                ("$roleMe", (int)SpeakerRole.Me),
                ("$target", targetId));
        }
        // moved is the number of affected rows. The utterances are moved to the target before the
        // source row is deleted, so none of them is left pointing at a removed speaker.
        var moved = Execute(
            connection,
            transaction,
            "UPDATE utterances SET speaker_id = $target, speaker_source = $manual WHERE session_id = $session AND speaker_id = $source",
            ("$target", targetId),
            ("$manual", (int)UtteranceSpeakerSource.Manual),
            ("$session", sessionId),
            ("$source", sourceId));
        Execute(
            connection,
            transaction,
            "DELETE FROM speakers WHERE id = $source AND session_id = $session",
            ("$source", sourceId),
            ("$session", sessionId));
        // A name write happens only when the target had no name and the source had one. A named
        // target always keeps its own name.
        if (mergedName != target.DisplayName)
        {
            Execute(
                connection,
                transaction,
                "UPDATE speakers SET display_name = $name WHERE id = $target",
                ("$name", mergedName),
                ("$target", targetId));
        }

        transaction.Commit();
        _logger.LogInformation(
            "Говорящие {Source} и {Target} сессии #{SessionId} слиты за {ElapsedMs} мс: реплик {Utterances}",
            sourceId, targetId, sessionId, Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds, moved);
        // The result is the target as read before the edit, with only the role and name replaced
        // by the merged values.
        return target with { Role = mergedRole, DisplayName = mergedName };
    }

    /// <summary>
    /// A null targetId means a new speaker is created on the channel of the selected utterances.
    /// Every selected utterance must share one channel.
    /// </summary>
    private SpeakerMoveOutcome MoveUtterances(
        long sessionId,
        long[] sequences,
        long? targetId,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        EnsureIdleForManualEdit(connection, transaction, sessionId);

        var selected = ReadUtterancesBySequence(connection, transaction, sessionId, sequences);
        var speakers = SpeakerRows.Read(connection, transaction, sessionId);
        var channel = selected[0].Channel;
        if (selected.Any(utterance => utterance.Channel != channel))
            throw StoreErrors.CreateRequest(StoreErrorCode.SpeakerChannelMismatch, DatabasePath, "Cannot move utterances across audio channels.");

        StoredSpeaker target;
        if (targetId is { } existingTargetId)
        {
            target = FindSpeaker(speakers, existingTargetId, sessionId);
        }
        else if (channel == AudioChannelKind.Microphone)
        {
            // Пока канал микрофона не разбит на говорящих, нового микрофонного
            // говорящего создать нельзя.
            if (GetSessionMicDiarization(connection, transaction, sessionId) == 0)
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.SpeakerChannelMismatch,
                    DatabasePath,
                    "Нового говорящего можно создать только на канале собеседников: на канале микрофона говорящий один.");
            }

            target = SpeakerRows.InsertMicrophone(
                connection,
                transaction,
                sessionId,
                SpeakerRows.NextFreeMicNumber(speakers, new HashSet<int>()) - 1);
        }
        else
        {
            target = SpeakerRows.InsertRemote(
                connection,
                transaction,
                sessionId,
                SpeakerRows.NextFreeNumber(speakers, new HashSet<int>()) - 1);
        }
        // This check also covers an explicitly chosen existing target, which may sit on a channel
        // other than the utterances' channel.
        if (target.Channel != channel)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.SpeakerChannelMismatch,
                DatabasePath,
                $"Cannot move utterances across audio channels: {ChannelName(channel)} and {ChannelName(target.Channel)}.");
        }

        var moved = 0;
        // Utterances that already belong to the target are skipped. For example, with 4 selected
        // and 1 already on the target, moved is 3 and 1 is reported as unchanged.
        foreach (var utterance in selected.Where(utterance => utterance.SpeakerId != target.Id))
        {
            // Явная правка перекрывает авто-следы: перенос фиксируется как ручной.
            ClearAutoMoveTraces(connection, transaction, "id = $utterance", sessionId, ("$utterance", utterance.Id));
            Execute(
                connection,
                transaction,
                "UPDATE utterances SET speaker_id = $target, speaker_source = $manual WHERE id = $id",
                ("$target", target.Id),
                ("$manual", (int)UtteranceSpeakerSource.Manual),
                ("$id", utterance.Id));
            moved++;
        }

        // This runs after all moves and inside the same transaction, so whatever it removes is
        // committed together with the moves.
        SpeakerRows.DeleteEmptyUnnamed(connection, transaction, sessionId);
        transaction.Commit();
        _logger.LogInformation(
            "В сессии #{SessionId} перенесено реплик {Moved} из {Total} к говорящему {Target} за {ElapsedMs} мс",
            sessionId, moved, selected.Count, target.Id, Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds);
        // The last two values are the moved count and the count of utterances left in place.
        // Together they always add up to the number of selected utterances.
        return new SpeakerMoveOutcome(sessionId, target, moved, selected.Count - moved);
    }

    /// <summary>
    /// Only a microphone-channel speaker can become Me. Any other Me speaker in the session is
    /// demoted to Microphone, and the chosen speaker's utterances are marked as manual. If the
    /// target already is Me, no role rows change, demoted stays null, and only the utterance
    /// marking runs again.
    /// </summary>
    private AssignMeResult AssignMeSpeaker(long sessionId, long speakerId, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        EnsureIdleForManualEdit(connection, transaction, sessionId);

        var speakers = SpeakerRows.Read(connection, transaction, sessionId);
        var target = FindSpeaker(speakers, speakerId, sessionId);
        if (target.Channel != AudioChannelKind.Microphone)
            throw new InvalidOperationException("Cannot assign 'Me' role to a remote speaker.");

        StoredSpeaker? demoted = null;
        // Find returns the first Me speaker in the list read from the session.
        var previousMe = speakers.Find(s => s.Role == SpeakerRole.Me);
        if (previousMe is not null && previousMe.Id != target.Id)
        {
            Execute(connection, transaction, "UPDATE speakers SET role = $role WHERE id = $id", 
                ("$role", (int)SpeakerRole.Microphone), ("$id", previousMe.Id));
            demoted = previousMe with { Role = SpeakerRole.Microphone };
        }

        if (target.Role != SpeakerRole.Me)
        {
            Execute(connection, transaction, "UPDATE speakers SET role = $role WHERE id = $id", 
                ("$role", (int)SpeakerRole.Me), ("$id", target.Id));
            target = target with { Role = SpeakerRole.Me };
        }

        // Реплики говорящего «Я» фиксируются как ручная правка.
        Execute(
            connection,
            transaction,
            "UPDATE utterances SET speaker_source = $manual WHERE session_id = $session AND speaker_id = $speaker",
            ("$manual", (int)UtteranceSpeakerSource.Manual),
            ("$session", sessionId),
            ("$speaker", target.Id));

        transaction.Commit();
        _logger.LogInformation(
            "В сессии #{SessionId} говорящий #{SpeakerId} назначен 'Me' за {ElapsedMs} мс",
            sessionId, speakerId, Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds);
        // The result carries the target with role Me and, when a different speaker lost the role,
        // that speaker with role Microphone.
        return new AssignMeResult(target, demoted);
    }
}
