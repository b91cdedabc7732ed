/*
 * Reconciles a session's stored overlap moments with the output of a detection pass, using the
 * connection and transaction the caller supplies. ApplyScan and ApplyDetections both go through
 * Merge. Merge maps each detection's utterance sequence number to an utterance id in one audio
 * channel and inserts, updates or resets the matching moment rows. It then flags or deletes the
 * moments that no detection reached, after which the session_overlaps row records the source and
 * time. Clear applies the same orphan-or-delete rule with no detections, and audio file paths of
 * removed or reset results are only collected and returned. ApplySecondVoiceAsync instead opens
 * its own connection and committed transaction to turn a moment's second-voice text into a new,
 * manually assigned utterance.
 */
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Overlaps;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Применение результатов детекции спорных моментов к строкам сессии в рамках переданной транзакции.
/// </summary>
internal static class OverlapApplier
{
    /// <summary>
    /// Повторная детекция. Совпавшему по реплике моменту обновляются только геометрия и голоса.
    /// Решения зрителя не трогаются, а при <see cref="SpeakerNamePolicy.Reset"/> у них сбрасывается
    /// ручной спикер. Прочие обработанные моменты возвращаются в состояние new. Невстреченный
    /// момент в состоянии done с правкой становится orphan, остальные удаляются. Возвращаются
    /// счётчики и пути аудиофайлов для удаления.
    /// </summary>
    public static (OverlapRecount Recount, IReadOnlyList<string> Erased) ApplyDetections(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, IReadOnlyList<OverlapDetection> detections, SpeakerNamePolicy names, TimeProvider time, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        ArgumentNullException.ThrowIfNull(detections);
        var erase = new List<string>();
        var recount = Merge(connection, transaction, sessionId, detections, names, erase, channel);
        // Unlike ApplyScan, no check for an existing list is made here: UpsertList inserts or
        // overwrites the list row, so repeated detection passes over the same session are allowed.
        UpsertList(connection, transaction, sessionId, OverlapListSource.Diarization, time);
        return (recount, erase);
    }

    /// <summary>
    /// Первое построение списка. Список сессии должен ещё не существовать.
    /// Возвращает число найденных моментов.
    /// </summary>
    public static int ApplyScan(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, IReadOnlyList<OverlapDetection> detections, TimeProvider time, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        ArgumentNullException.ThrowIfNull(detections);
        // ExecuteScalar yields null when the query returns no row, so any non-null result means
        // the session already has a list row; stored moment rows themselves are not checked.
        if (Scalar(connection, transaction, "SELECT 1 FROM session_overlaps WHERE session_id = $s", sessionId) is not null)
        {
            throw new SessionStoreException(
                StoreErrorCode.OverlapListExists, connection.DataSource, $"Список спорных моментов сессии #{sessionId} уже построен.");
        }
        // The scan always uses SpeakerNamePolicy.Keep, and the paths Merge collects go into a
        // local list that is not returned, so only the Found count leaves this method; any moments
        // already stored for the channel still go through the full merge.
        var recount = Merge(connection, transaction, sessionId, detections, SpeakerNamePolicy.Keep, new List<string>(), channel);
        UpsertList(connection, transaction, sessionId, OverlapListSource.Scan, time);
        return recount.Found;
    }

    /// <summary>
    /// Выбросить список. Моменты канала Loopback, кроме orphan, удаляются, а момент в состоянии
    /// done с правкой становится orphan. Пути аудиофайлов удалённых моментов возвращаются
    /// вызывающему для удаления после коммита.
    /// </summary>
    public static IReadOnlyList<string> Clear(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        var erase = new List<string>();
        // Traces are cleared before the rows are read, so moments turned orphan below also lose
        // their move and same-voice hints. Only the Loopback channel is touched, yet the session's
        // list row is deleted at the end regardless of other channels.
        ClearTraces(connection, transaction, sessionId, AudioChannelKind.Loopback);
        foreach (var row in ReadExisting(connection, transaction, sessionId, AudioChannelKind.Loopback))
        {
            // Rows already flagged orphan are left as they are, and their audio path is not
            // queued.
            if (row.Orphan)
            {
                continue;
            }
            // Only a Done moment with edited voice text is kept as an orphan; a manual speaker
            // choice alone, or any other state including Rejected, does not protect the row from
            // deletion.
            if (BecomesOrphan(row))
            {
                Exec(connection, transaction, "UPDATE overlap_moments SET orphan = 1 WHERE id = $id", ("$id", row.Id));
            }
            else
            {
                Delete(connection, transaction, row, erase);
            }
        }
        // The list row goes last, so after Clear the existence check in ApplyScan passes again for
        // this session.
        Exec(connection, transaction, "DELETE FROM session_overlaps WHERE session_id = $s", ("$s", sessionId));
        return erase;
    }

    /// <summary>
    /// Returns OverlapRecount in the order found, added, orphans, reset, keptDone. Found counts
    /// distinct utterances hit by detections, so found always equals added plus the matched
    /// existing rows, which split into keptDone, reset and rows already in state new that are left
    /// uncounted.
    /// </summary>
    private static OverlapRecount Merge(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        IReadOnlyList<OverlapDetection> detections,
        SpeakerNamePolicy names,
        List<string> erase,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        // Only utterances of the requested channel are mapped, so a detection whose Sequence
        // belongs to another channel or to no utterance at all is skipped silently and not
        // counted.
        var utteranceOfSequence = ReadChannelUtterances(connection, transaction, sessionId, channel);
        // Move hints and same-voice flags from the previous pass are wiped for the whole channel
        // before any row is touched, so they never survive a rerun, whether or not the moment is
        // matched again.
        ClearTraces(connection, transaction, sessionId, channel);
        // Keyed by utterance id, which assumes at most one moment per utterance in the channel; a
        // duplicate would make ToDictionary throw and abort the merge. Orphan rows are included so
        // a returning detection can revive them.
        var existing = ReadExisting(connection, transaction, sessionId, channel).ToDictionary(e => e.UtteranceId);
        var matched = new HashSet<long>();
        int found = 0, added = 0, orphans = 0, reset = 0, keptDone = 0;
        foreach (var detection in detections)
        {
            // matched.Add returns false for an utterance already seen, so only the first detection
            // in list order is applied to each utterance. Example: detections with Sequence 7, 7,
            // 9 mapping to utterances 40, 40, 52 give found = 2.
            if (!utteranceOfSequence.TryGetValue(detection.Sequence, out var utteranceId) || !matched.Add(utteranceId))
            {
                continue;
            }
            found++;
            if (!existing.TryGetValue(utteranceId, out var current))
            {
                Insert(connection, transaction, sessionId, utteranceId, detection, utteranceOfSequence, channel);
                added++;
            }
            else
            {
                // Geometry and voices are refreshed for every matched row, even a viewer decision,
                // and UpdateDetection also resets the orphan flag so a previously orphaned moment
                // becomes a regular one again.
                UpdateDetection(connection, transaction, current.Id, detection, utteranceOfSequence);
                // A decision keeps its state and result. Under the Reset policy only the manual
                // speaker choice is cleared while text edits stay, and the row still counts in
                // keptDone even if the manual speaker was its only reason to be a decision.
                if (current.IsDecision)
                {
                    keptDone++;
                    if (names == SpeakerNamePolicy.Reset && current.ManualSpeaker)
                    {
                        Exec(connection, transaction,
                            "UPDATE overlap_moments SET voice_manual_speaker = 0, voice_manual_speaker_utterance_id = NULL WHERE id = $id",
                            ("$id", current.Id));
                    }
                }
                else if (current.State != OverlapMomentState.New)
                {
                    // Any state other than New that is not a decision, for example Done or
                    // Unintelligible without edits or a manual speaker, is returned to new and its
                    // audio path queued; moments already in new keep their columns and are not
                    // counted.
                    ResetResult(connection, transaction, current, erase);
                    reset++;
                }
            }
        }
        // The second pass covers stored moments whose utterance no detection reached. Already
        // orphaned rows are skipped without counting; every other unmatched row adds one to
        // orphans, whether it ends up flagged or deleted.
        foreach (var current in existing.Values.Where(e => !matched.Contains(e.UtteranceId)))
        {
            if (current.Orphan)
            {
                continue;
            }
            orphans++;
            if (BecomesOrphan(current))
            {
                Exec(connection, transaction, "UPDATE overlap_moments SET orphan = 1 WHERE id = $id", ("$id", current.Id));
            }
            else
            {
                Delete(connection, transaction, current, erase);
            }
        }
        return new OverlapRecount(found, added, orphans, reset, keptDone);
    }

    /// <summary>
    /// Unlike IsDecision, only Done with edited text qualifies here: an unmatched Done moment with
    /// just a manual speaker, or a Rejected one, is deleted.
    /// </summary>
    private static bool BecomesOrphan(Existing row) => row.State == OverlapMomentState.Done && row.Edited;

    /// <summary>
    /// Снять следы прошлого прохода: перенос спикера, подсказку переноса и признак того же голоса.
    /// </summary>
    private static void ClearTraces(SqliteConnection connection, SqliteTransaction transaction, long sessionId, AudioChannelKind channel = AudioChannelKind.Loopback) =>
        Exec(connection, transaction,
            """
            UPDATE overlap_moments SET moved_from_speaker_id = NULL, moved_from_cluster = NULL, move_hint_utterance_id = NULL,
                                       same_voice_hint = 0
            WHERE session_id = $s AND channel = $channel AND (moved_from_speaker_id IS NOT NULL OR moved_from_cluster IS NOT NULL
                                       OR move_hint_utterance_id IS NOT NULL OR same_voice_hint <> 0)
            """,
            ("$s", sessionId), ("$channel", (int)channel));

    /// <summary>
    /// Inserts a moment in state new for the channel, then its voice rows, which need the new
    /// moment id.
    /// </summary>
    private static void Insert(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, long utteranceId,
        OverlapDetection detection, Dictionary<long, long> utteranceOfSequence, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        Exec(
            connection,
            transaction,
            """
            INSERT INTO overlap_moments (session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, state)
            VALUES ($s, $u, $ch, $start, $ms, $more, 'new')
            """,
            ("$s", sessionId),
            ("$u", utteranceId),
            ("$ch", (int)channel),
            ("$start", StartMs(detection)),
            ("$ms", DurationMs(detection)),
            ("$more", detection.MoreVoices ? 1 : 0));
        // last_insert_rowid is tracked per connection, so it has to be read on this connection
        // right after the INSERT and before InsertVoices adds more rows.
        var momentId = (long)Scalar(connection, transaction, "SELECT last_insert_rowid()")!;
        InsertVoices(connection, transaction, momentId, detection, utteranceOfSequence);
    }

    /// <summary>
    /// Overwrites start, duration and the more-voices flag, sets orphan back to 0 and replaces all
    /// voice rows; state, texts and audio columns are left for the caller to decide.
    /// </summary>
    private static void UpdateDetection(
        SqliteConnection connection, SqliteTransaction transaction, long momentId, OverlapDetection detection, Dictionary<long, long> utteranceOfSequence)
    {
        Exec(
            connection,
            transaction,
            "UPDATE overlap_moments SET overlap_start_ms = $start, overlap_ms = $ms, more_voices = $more, orphan = 0 WHERE id = $id",
            ("$id", momentId),
            ("$start", StartMs(detection)),
            ("$ms", DurationMs(detection)),
            ("$more", detection.MoreVoices ? 1 : 0));
        // Voice rows are deleted and rebuilt rather than compared, so a detection with fewer
        // interrupters leaves no stale ordinals behind.
        Exec(connection, transaction, "DELETE FROM overlap_moment_voices WHERE moment_id = $id", ("$id", momentId));
        InsertVoices(connection, transaction, momentId, detection, utteranceOfSequence);
    }

    private static void InsertVoices(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long momentId,
        OverlapDetection detection,
        Dictionary<long, long> utteranceOfSequence)
    {
        // The ordinal is the interrupter's index in the detection, starting at 0; ordinal 0, the
        // first interrupter, is the slot ApplySecondVoiceAsync later replaces.
        for (var ordinal = 0; ordinal < detection.Interrupters.Count; ordinal++)
        {
            // A voice links to an utterance only when its interrupter has a representative
            // sequence that maps to an utterance of the same channel; otherwise the row gets a
            // NULL utterance.
            var utteranceId = detection.Interrupters[ordinal].RepresentativeSequence is long seq &&
                              utteranceOfSequence.TryGetValue(seq, out var found)
                ? (long?)found
                : null;
            // DBNull.Value is passed explicitly so the parameter binds as SQL NULL.
            Exec(
                connection,
                transaction,
                "INSERT INTO overlap_moment_voices (moment_id, ordinal, utterance_id) VALUES ($m, $o, $u)",
                ("$m", momentId),
                ("$o", ordinal),
                ("$u", utteranceId is null ? DBNull.Value : utteranceId.Value));
        }
    }

    /// <summary>
    /// Сбросить результат обработки момента в состояние new; путь его аудиофайла
    /// добавляется к списку на удаление.
    /// </summary>
    private static void ResetResult(SqliteConnection connection, SqliteTransaction transaction, Existing row, List<string> erase)
    {
        // Besides returning the state to new, this wipes the failure, attempt count, processing
        // time, voice text and timing, both speaker links, the audio file columns and the refined
        // main text, and increments revision by one.
        Exec(
            connection,
            transaction,
            """
            UPDATE overlap_moments SET state = 'new', failure = NULL, auto_attempts = 0, revision = revision + 1, processed_at_ms = NULL,
                voice_text = NULL, voice_recognized_text = NULL, voice_edited_at_ms = NULL, voice_start_ms = NULL, voice_end_ms = NULL,
                voice_auto_speaker_utterance_id = NULL, voice_manual_speaker = 0, voice_manual_speaker_utterance_id = NULL,
                voice_path = NULL, voice_bytes = NULL, voice_duration_ms = NULL,
                main_refined_text = NULL, main_refined_state = 'none', main_original_text = NULL
            WHERE id = $id
            """,
            ("$id", row.Id));
        // The search row shares its rowid with the moment id, so deleting by the moment id drops
        // the reset voice text from overlap_voice_search.
        Exec(connection, transaction, "DELETE FROM overlap_voice_search WHERE rowid = $id", ("$id", row.Id));
        // Only the path is queued; the file itself stays on disk until the caller removes it.
        if (row.VoicePath is not null)
        {
            erase.Add(row.VoicePath);
        }
    }

    /// <summary>
    /// Removes only the overlap_moments row itself and queues its audio path for the caller.
    /// </summary>
    private static void Delete(SqliteConnection connection, SqliteTransaction transaction, Existing row, List<string> erase)
    {
        Exec(connection, transaction, "DELETE FROM overlap_moments WHERE id = $id", ("$id", row.Id));
        if (row.VoicePath is not null)
        {
            erase.Add(row.VoicePath);
        }
    }

    /// <summary>
    /// There is one list row per session: the conflict target session_id turns a second call into
    /// an update of source and timestamp, taken from the injected TimeProvider in Unix
    /// milliseconds.
    /// </summary>
    private static void UpsertList(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, OverlapListSource source, TimeProvider time) =>
        Exec(
            connection,
            transaction,
            """
            INSERT INTO session_overlaps (session_id, source, detected_at_ms) VALUES ($s, $source, $now)
            ON CONFLICT (session_id) DO UPDATE SET source = excluded.source, detected_at_ms = excluded.detected_at_ms
            """,
            ("$s", sessionId),
            ("$source", OverlapRows.SourceToColumn(source)),
            ("$now", time.GetUtcNow().ToUnixTimeMilliseconds()));

    /// <summary>
    /// Converts samples to milliseconds at 16 samples per millisecond with truncation; sample 48000
    /// gives 3000 ms and 47999 gives 2999 ms. Negative starts clamp to 0.
    /// </summary>
    private static long StartMs(OverlapDetection detection) => Math.Max(0L, detection.OverlapStartSample / 16L);

    /// <summary>
    /// The duration uses the same division but never drops below 1 ms, so a 10-sample overlap,
    /// which divides to 0, is stored as 1 ms.
    /// </summary>
    private static long DurationMs(OverlapDetection detection) => Math.Max(1, detection.OverlapSamples / 16);

    /// <summary>
    /// Reads every moment of the session in one channel, orphans included, in ascending id order.
    /// </summary>
    private static List<Existing> ReadExisting(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        var result = new List<Existing>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The fifth column is a boolean expression that gives 1 when the voice text has an edit
        // timestamp; it becomes Existing.Edited.
        command.CommandText =
            """
            SELECT id, utterance_id, state, orphan, voice_edited_at_ms IS NOT NULL, voice_manual_speaker, voice_path
            FROM overlap_moments WHERE session_id = $s AND channel = $channel ORDER BY id
            """;
        command.Parameters.AddWithValue("$s", sessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new Existing(
                reader.GetInt64(0),
                reader.GetInt64(1),
                OverlapRows.StateFromColumn(reader.GetString(2)),
                reader.GetInt64(3) != 0,
                reader.GetInt64(4) != 0,
                reader.GetInt64(5) != 0,
                reader.IsDBNull(6) ? null : reader.GetString(6)));
        }
        return result;
    }

    /// <summary>
    /// Maps utterance seq to utterance id for one channel of the session; Merge and InsertVoices
    /// resolve detection sequences through it.
    /// </summary>
    private static Dictionary<long, long> ReadChannelUtterances(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, AudioChannelKind channel)
    {
        var result = new Dictionary<long, long>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT seq, id FROM utterances WHERE session_id = $s AND channel = $channel";
        command.Parameters.AddWithValue("$s", sessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Assigning by index means a repeated seq keeps the last id read instead of throwing.
            result[reader.GetInt64(0)] = reader.GetInt64(1);
        }
        return result;
    }

    /// <summary>
    /// Runs a single-value query; $s is bound only when a session id is given, so parameterless SQL
    /// such as last_insert_rowid() works through the same helper.
    /// </summary>
    private static object? Scalar(
        SqliteConnection connection, SqliteTransaction transaction, string sql, long? session = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        if (session.HasValue)
        {
            command.Parameters.AddWithValue("$s", session.Value);
        }
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Runs a statement with named parameters on the caller's transaction; values are bound as
    /// given, which is why callers pass DBNull.Value for NULL.
    /// </summary>
    private static void Exec(
        SqliteConnection connection, SqliteTransaction transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Вынести второй голос момента в отдельную реплику выбранного или нового говорящего
    /// и закрепить её за моментом как ручной выбор спикера.
    /// </summary>
    public static async Task<ApplySecondVoiceResult> ApplySecondVoiceAsync(
        SessionStore store,
        long sessionId,
        long momentId,
        long? targetSpeakerId = null,
        CancellationToken cancellationToken = default)
    {
        // Argument and cancellation checks run before any work is queued; the token is also handed
        // to RunAsync.
        ArgumentNullException.ThrowIfNull(store);
        cancellationToken.ThrowIfCancellationRequested();
        return await store.RunAsync(() =>
        {
            // Unlike the other methods, this one owns its connection and transaction. Disposing
            // the transaction without reaching Commit rolls it back, so every throw below leaves
            // the database unchanged.
            using var connection = store.OpenConnection();
            // deferred: false begins an immediate transaction that takes the write lock up front,
            // so the max(seq) read and the speaker numbering below cannot race with another writer
            // before the inserts.
            using var transaction = connection.BeginTransaction(deferred: false);

            AudioChannelKind channel;
            string? voiceText;
            string? recognizedText;
            long? voiceStartMs;
            long? voiceEndMs;
            long utteranceStartMs, utteranceEndMs;
            List<StoredSpeaker> speakers;
            StoredSpeaker onSpeaker;

            using (var metaCommand = connection.CreateCommand())
            {
                metaCommand.Transaction = transaction;
                // The moment must belong to the given session; the join also brings in the bounds
                // of the moment's own utterance as fallback timing.
                metaCommand.CommandText =
                    """
                    SELECT m.utterance_id, m.channel, m.voice_text, m.voice_recognized_text,
                           m.voice_start_ms, m.voice_end_ms, u.start_ms, u.end_ms
                    FROM overlap_moments m
                    JOIN utterances u ON u.id = m.utterance_id
                    WHERE m.id = $id AND m.session_id = $session
                    """;
                metaCommand.Parameters.AddWithValue("$id", momentId);
                metaCommand.Parameters.AddWithValue("$session", sessionId);
                using var reader = metaCommand.ExecuteReader();
                if (!reader.Read())
                {
                    throw new SessionStoreException(
                        StoreErrorCode.OverlapNotFound, connection.DataSource, $"В сессии #{sessionId} нет спорного момента #{momentId}.");
                }

                channel = (AudioChannelKind)reader.GetInt64(1);
                voiceText = reader.IsDBNull(2) ? null : reader.GetString(2);
                recognizedText = reader.IsDBNull(3) ? null : reader.GetString(3);
                voiceStartMs = reader.IsDBNull(4) ? null : reader.GetInt64(4);
                voiceEndMs = reader.IsDBNull(5) ? null : reader.GetInt64(5);
                utteranceStartMs = reader.GetInt64(6);
                utteranceEndMs = reader.GetInt64(7);
            }

            // Only a non-blank second-voice text can become an utterance; whitespace-only text is
            // rejected the same way as null.
            if (string.IsNullOrWhiteSpace(voiceText))
            {
                throw new SessionStoreException(
                    StoreErrorCode.OverlapInvalidState, connection.DataSource, $"Момент #{momentId} не имеет текста второго голоса.");
            }

            speakers = SpeakerRows.Read(connection, transaction, sessionId);
            // An explicit target must be a speaker of this session on the same channel as the
            // moment; a speaker from another channel is refused rather than mixed across channels.
            if (targetSpeakerId.HasValue)
            {
                var targetId = targetSpeakerId.Value;
                var found = speakers.Find(s => s.Id == targetId)
                    ?? throw new SessionStoreException(
                        StoreErrorCode.SpeakerNotFound, connection.DataSource, $"В сессии #{sessionId} нет говорящего #{targetId}.");
                if (found.Channel != channel)
                {
                    throw new SessionStoreException(
                        StoreErrorCode.SpeakerChannelMismatch,
                        connection.DataSource,
                        $"Cannot assign second voice to speaker from different channel: moment is {channel}, speaker is {found.Channel}.");
                }
                onSpeaker = found;
            }
            else
            {
                // Without a target a new speaker is created: a microphone speaker for the
                // Microphone channel and a remote one for any other channel, each given the
                // helper's next free number minus one as its argument.
                onSpeaker = channel == AudioChannelKind.Microphone
                    ? SpeakerRows.InsertMicrophone(connection, transaction, sessionId, SpeakerRows.NextFreeMicNumber(speakers, new HashSet<int>()) - 1)
                    : SpeakerRows.InsertRemote(connection, transaction, sessionId, SpeakerRows.NextFreeNumber(speakers, new HashSet<int>()) - 1);
                speakers.Add(onSpeaker);
            }

            long nextSeq;
            using (var seqCommand = connection.CreateCommand())
            {
                seqCommand.Transaction = transaction;
                // Sequence numbers are taken across the whole session, not per channel: max(seq) +
                // 1, or 1 for a session with no utterances.
                seqCommand.CommandText = "SELECT coalesce(max(seq), 0) + 1 FROM utterances WHERE session_id = $session";
                seqCommand.Parameters.AddWithValue("$session", sessionId);
                nextSeq = (long)seqCommand.ExecuteScalar()!;
            }

            // Stored voice bounds win, and each missing bound falls back separately to the
            // moment's utterance; with voice start NULL, voice end 5200 and utterance 4000..6000
            // the result is 4000..5200.
            var startMs = voiceStartMs ?? utteranceStartMs;
            var endMs = voiceEndMs ?? utteranceEndMs;
            var now = store.TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            long utteranceId;
            using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = transaction;
                // The new utterance gets a manual speaker source and is published now;
                // recognized_text falls back to the voice text when none was stored, and RETURNING
                // yields the id without a second query.
                insertCommand.CommandText =
                    """
                    INSERT INTO utterances (session_id, seq, channel, speaker_id, speaker_source, start_ms, end_ms, published_ms, text, recognized_text)
                    VALUES ($session, $seq, $channel, $speakerId, $source, $start, $end, $now, $text, $recognized)
                    RETURNING id;
                    """;
                insertCommand.Parameters.AddWithValue("$session", sessionId);
                insertCommand.Parameters.AddWithValue("$seq", nextSeq);
                insertCommand.Parameters.AddWithValue("$channel", (int)channel);
                insertCommand.Parameters.AddWithValue("$speakerId", onSpeaker.Id);
                insertCommand.Parameters.AddWithValue("$source", (int)UtteranceSpeakerSource.Manual);
                insertCommand.Parameters.AddWithValue("$start", startMs);
                insertCommand.Parameters.AddWithValue("$end", endMs);
                insertCommand.Parameters.AddWithValue("$now", now);
                insertCommand.Parameters.AddWithValue("$text", voiceText);
                insertCommand.Parameters.AddWithValue("$recognized", (object?)recognizedText ?? voiceText);
                utteranceId = (long)insertCommand.ExecuteScalar()!;
            }

            using (var updateCommand = connection.CreateCommand())
            {
                updateCommand.Transaction = transaction;
                // Three statements in one command: ordinal 0 is repointed to the new utterance,
                // and the moment records it as the manual speaker choice and bumps revision. With
                // voice_manual_speaker set, a later detection pass treats a Done or Unintelligible
                // moment as a decision unless it runs with SpeakerNamePolicy.Reset.
                updateCommand.CommandText =
                    """
                    DELETE FROM overlap_moment_voices WHERE moment_id = $momentId AND ordinal = 0;
                    INSERT INTO overlap_moment_voices (moment_id, ordinal, utterance_id) VALUES ($momentId, 0, $utteranceId);
                    UPDATE overlap_moments SET
                        voice_manual_speaker = 1,
                        voice_manual_speaker_utterance_id = $utteranceId,
                        revision = revision + 1
                    WHERE id = $momentId;
                    """;
                updateCommand.Parameters.AddWithValue("$momentId", momentId);
                updateCommand.Parameters.AddWithValue("$utteranceId", utteranceId);
                updateCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            // The returned utterance is built after the commit from values already in hand, not
            // read back from the database.
            var utterance = new StoredUtterance(
                utteranceId,
                nextSeq,
                channel,
                onSpeaker.Id,
                TimeSpan.FromMilliseconds(startMs),
                TimeSpan.FromMilliseconds(endMs),
                TimeSpan.FromMilliseconds(startMs),
                null,
                voiceText,
                recognizedText,
                null,
                UtteranceSpeakerSource.Manual);
            return new ApplySecondVoiceResult(momentId, utterance, onSpeaker);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds what Merge and Clear need from a stored moment. IsDecision holds for Rejected and
    /// Failed in every case, but for Done or Unintelligible only with an edit or a manual speaker;
    /// a Done moment with neither is therefore reset by a matching detection.
    /// </summary>
    private sealed record Existing(
        long Id, long UtteranceId, OverlapMomentState State, bool Orphan, bool Edited, bool ManualSpeaker, string? VoicePath)
    {
        /// <summary>
        /// Решение зрителя, которое детекция не сбрасывает: принятый результат целиком,
        /// а прочие обработанные моменты — при правке текста или ручном выборе спикера.
        /// </summary>
        public bool IsDecision => State is OverlapMomentState.Rejected or OverlapMomentState.Failed
            || (State is OverlapMomentState.Done or OverlapMomentState.Unintelligible && (Edited || ManualSpeaker));
    }
}
