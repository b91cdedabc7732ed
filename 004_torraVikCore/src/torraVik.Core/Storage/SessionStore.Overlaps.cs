/*
 * Runs the overlap-moment side of the session store on SQLite: it claims a processing run, saves
 * each moment's result, moves moments between states, releases a run that never started and erases
 * second-voice files. A run begins with ClaimOverlapProcessingAsync, which checks the session,
 * picks the moments, reads every utterance and stamps session_overlaps with this process's id and
 * start time, all in one transaction. SaveOverlapResultAsync then writes each result only if the
 * moment's revision and main speaker still match what was captured. Skip and restore bump the same
 * revision, so a result computed from an older row is dropped. ReleaseOverlapProcessingAsync
 * clears the owner stamp only when it still matches the claim.
 */
using System.Linq;
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
    // ---------- мелкие операции над строками ----------

    private static void SetUtteranceSpeaker(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long utteranceId,
        long speakerId,
        UtteranceSpeakerSource source)
        => Execute(connection, transaction,
            "UPDATE utterances SET speaker_id = $speaker, speaker_source = $source WHERE id = $id",
            ("$speaker", speakerId), ("$source", (int)source), ("$id", utteranceId));

    /// <summary>
    /// Переписать строку полнотекстового индекса голоса второго; без текста
    /// строка только удаляется.
    /// </summary>
    private static void WriteSearchRow(
        SqliteConnection connection, SqliteTransaction transaction, long momentId, string? text)
    {
        // The old row is removed first so the insert below can reuse the same rowid; with null
        // text the moment simply drops out of second-voice search.
        Execute(connection, transaction,
            "DELETE FROM overlap_voice_search WHERE rowid = $id",
            ("$id", momentId));
        if (text is not null)
        {
            Execute(connection, transaction,
                "INSERT INTO overlap_voice_search (rowid, terms) VALUES ($id, $terms)",
                ("$id", momentId), ("$terms", SearchText.Normalize(text)));
        }
    }

    /// <summary>
    /// Only checks that a row exists: ExecuteScalar returns null when the query yields no row,
    /// whatever the selected value.
    /// </summary>
    private static bool SessionExists(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM sessions WHERE id = $id";
        command.Parameters.AddWithValue("$id", sessionId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Filtering on session_id as well as id means a moment id from another session gives null,
    /// just like a missing one. Column positions must stay in step with the positional
    /// MomentForSave arguments below; nullable columns go through IsDBNull, and same_voice_hint
    /// counts as true when it is nonzero.
    /// </summary>
    private static MomentForSave? ReadMomentForSave(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, long momentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT m.revision, m.utterance_id, m.voice_path, m.moved_from_speaker_id, m.moved_from_cluster, m.auto_attempts,
                   m.move_hint_utterance_id, m.same_voice_hint, u.speaker_id, u.speaker_source, m.channel,
                   u.edited_at_ms, u.text
            FROM overlap_moments m JOIN utterances u ON u.id = m.utterance_id
            WHERE m.id = $id AND m.session_id = $session
            """;
        command.Parameters.AddWithValue("$id", momentId);
        command.Parameters.AddWithValue("$session", sessionId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        return new MomentForSave(
            reader.GetInt64(0),
            reader.GetInt64(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetInt64(3),
            reader.IsDBNull(4) ? null : (int)reader.GetInt64(4),
            (int)reader.GetInt64(5),
            reader.IsDBNull(6) ? null : reader.GetInt64(6),
            reader.GetInt64(7) != 0,
            reader.GetInt64(8),
            (UtteranceSpeakerSource)(int)reader.GetInt64(9),
            (AudioChannelKind)(int)reader.GetInt64(10),
            reader.IsDBNull(11) ? null : reader.GetInt64(11),
            reader.IsDBNull(12) ? null : reader.GetString(12));
    }

    // ---------- итог обработки момента ----------

    /// <summary>
    /// Записать итог обработки момента. Итог ложится, только если момент не изменился с захвата:
    /// та же ревизия и тот же говорящий основной реплики; иначе ничего не пишется и возвращается
    /// <see langword="false"/> (вызывающий стирает записанный файл голоса). Сессии нет —
    /// <see cref="StoreErrorCode.SessionNotFound"/>.
    /// </summary>
    internal Task<bool> SaveOverlapResultAsync(
        OverlapClaim claim, OverlapResultRecord record, CancellationToken cancellationToken)
    {
        // Only claim.SessionId is used from the claim; the moment and its expected revision come
        // from the record.
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(record);
        return RunAsync(() => SaveOverlapResult(claim.SessionId, record, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The order matters: session check, capture check, speaker move, main text, moment row, search
    /// row, commit, and only then file erasure. An exception before Commit leaves the transaction
    /// uncommitted, so it is rolled back when disposed and nothing partial is stored.
    /// </summary>
    private bool SaveOverlapResult(long sessionId, OverlapResultRecord record, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        // deferred: false starts an immediate transaction in Microsoft.Data.Sqlite. The write lock
        // is taken before the revision is read, so no other writer can change the row between the
        // check and the update.
        using var transaction = connection.BeginTransaction(deferred: false);
        // A missing session is an error, unlike a missing or changed moment, which only returns
        // false.
        if (!SessionExists(connection, transaction, sessionId))
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.SessionNotFound, DatabasePath, $"Сессии #{sessionId} нет в хранилище.");
        }
        var moment = ReadMomentForSave(connection, transaction, sessionId, record.MomentId);
        // This is the optimistic check. Suppose the run captured revision 4 with main speaker 7.
        // If the user skipped the moment meanwhile, the revision is 5; if the utterance was moved,
        // the speaker is no longer 7. Either way nothing is written and the caller gets false. A
        // moment that no longer exists in this session also ends here.
        if (moment is null || moment.Revision != record.ExpectedRevision || moment.SpeakerId != record.MainSpeakerIdAtStart)
        {
            _logger.LogInformation(
                "Момент #{MomentId} сессии #{SessionId} изменился во время обработки: итог не записан",
                record.MomentId, sessionId);
            return false;
        }

        // Перенос основной реплики: возврат прошлого автопереноса или новый автоперенос.
        long? movedFrom = moment.MovedFromSpeakerId;
        int? movedFromCluster = moment.MovedFromCluster;
        // Undoing an earlier auto-move puts the utterance back on its stored original speaker,
        // marked as diarization, and clears both moved-from fields. If no original is stored, the
        // restore request has no effect.
        if (record.RestoreFromAutoMove && movedFrom is { } original)
        {
            SetUtteranceSpeaker(connection, transaction, moment.UtteranceId, original, UtteranceSpeakerSource.Diarization);
            (movedFrom, movedFromCluster) = (null, null);
        }
        // ??= keeps the first origin of a chain of auto-moves. With no earlier move, main speaker
        // 7 and target 9, movedFrom becomes 7 and its cluster is looked up. If 7 had itself come
        // from speaker 3, movedFrom stays 3 with 3's stored cluster.
        if (record.TransferSpeakerId is { } target)
        {
            movedFrom ??= moment.SpeakerId;
            // The cluster is looked up only when none is stored yet, and it may stay null when the
            // speaker row or its cluster is missing.
            movedFromCluster ??= SpeakerCluster(connection, transaction, movedFrom.Value);
            SetUtteranceSpeaker(connection, transaction, moment.UtteranceId, target, UtteranceSpeakerSource.OverlapAuto);
        }

        // Уточнённый текст основной реплики меняет её текст сразу только в состоянии applied.
        if (record.MainRefinedState == OverlapRefinementState.Applied && record.MainRefinedText is { } refined)
            WriteUtteranceText(connection, transaction, moment.UtteranceId, refined);

        // One statement rewrites the whole result. revision + 1 makes any other capture of the old
        // revision fail its check. voice_text and voice_recognized_text get the same text, the
        // edit stamp and manual speaker choice are reset, and durations are cast to whole
        // milliseconds, so 1234.9 ms is stored as 1234. Speaker ids are stored as utterance ids
        // through UtteranceOfSpeaker.
        Execute(connection, transaction,
            """
            UPDATE overlap_moments SET state = $state, failure = $failure, revision = revision + 1, processed_at_ms = $now,
                voice_text = $text, voice_recognized_text = $text, voice_edited_at_ms = NULL,
                voice_start_ms = $voiceStart, voice_end_ms = $voiceEnd,
                voice_auto_speaker_utterance_id = $autoSpeaker, voice_manual_speaker = 0, voice_manual_speaker_utterance_id = NULL,
                voice_path = $path, voice_bytes = $bytes, voice_duration_ms = $duration, voice_generation = $generation,
                moved_from_speaker_id = $movedFrom, moved_from_cluster = $movedFromCluster,
                move_hint_utterance_id = $hint, same_voice_hint = $sameVoice,
                main_refined_text = $refinedText, main_refined_state = $refinedState, main_original_text = $originalText
            WHERE id = $id
            """,
            ("$state", OverlapRows.StateToColumn(record.State)),
            ("$failure", record.Failure is { } failure ? OverlapRows.FailureToColumn(failure) : null),
            ("$now", TimeProvider.GetUtcNow().ToUnixTimeMilliseconds()),
            ("$text", record.Text),
            ("$voiceStart", record.VoiceStart is { } start ? (long)start.TotalMilliseconds : null),
            ("$voiceEnd", record.VoiceEnd is { } end ? (long)end.TotalMilliseconds : null),
            ("$autoSpeaker", UtteranceOfSpeaker(connection, transaction, record.SecondSpeakerId, moment.UtteranceId)),
            ("$path", record.VoiceRelativePath),
            ("$bytes", record.VoiceBytes),
            ("$duration", record.VoiceDuration is { } length ? (long)length.TotalMilliseconds : null),
            ("$generation", record.VoiceGeneration),
            ("$movedFrom", movedFrom),
            ("$movedFromCluster", movedFromCluster),
            ("$hint", UtteranceOfSpeaker(connection, transaction, record.HintSpeakerId, moment.UtteranceId)),
            ("$sameVoice", record.SameVoiceHint ? 1 : 0),
            ("$refinedText", record.MainRefinedText),
            ("$refinedState", OverlapRows.RefinedStateToColumn(record.MainRefinedState)),
            ("$originalText", record.MainOriginalText),
            ("$id", record.MomentId));
        // Only a Done result is searchable; any other state removes the moment's search row, even
        // if text was recorded.
        WriteSearchRow(connection, transaction, record.MomentId,
            record.State == OverlapMomentState.Done ? record.Text : null);
        // A test or diagnostic hook that runs inside the open transaction, just before commit;
        // when it is unset, the null-conditional call does nothing.
        _beforeOverlapResultCommit?.Invoke(record.MomentId);
        // Files are erased only after the commit succeeds. If the commit throws, the row still
        // points at the old voice file, and that file is left on disk.
        transaction.Commit();

        // Прежний файл голоса заменён новым поколением или снят ошибкой.
        if (moment.VoicePath is { } previous && previous != record.VoiceRelativePath)
            EraseOverlapFiles(sessionId, [previous]);
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: итог {State}, перенос {Transfer}, автоматически {Automatic}",
            record.MomentId, sessionId, OverlapRows.StateToColumn(record.State), record.TransferSpeakerId is not null, record.Automatic);
        return true;
    }

    /// <summary>
    /// Returns null both when the speaker row is missing and when its cluster is NULL, because a
    /// NULL column comes back as DBNull, which fails the long pattern.
    /// </summary>
    private static int? SpeakerCluster(SqliteConnection connection, SqliteTransaction transaction, long speakerId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT cluster FROM speakers WHERE id = $id";
        command.Parameters.AddWithValue("$id", speakerId);
        return command.ExecuteScalar() is long cluster ? (int)cluster : null;
    }

    /// <summary>
    /// Говорящий в строке момента хранится репликой, по которой его находит протокол:
    /// первая реплика говорящего, кроме самой основной.
    /// </summary>
    private static long? UtteranceOfSpeaker(
        SqliteConnection connection, SqliteTransaction transaction, long? speakerId, long exceptUtteranceId)
    {
        // With no speaker requested, the column is written as NULL and no query runs.
        if (speakerId is null)
            return null;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Picks the speaker's earliest utterance by seq, skipping the main one. Say speaker 9 owns
        // the main utterance 40 at seq 3 and utterance 55 at seq 8: the result is 55. If 9 owns
        // only utterance 40, there is no row and the result is null.
        command.CommandText = "SELECT id FROM utterances WHERE speaker_id = $speaker AND id <> $except ORDER BY seq LIMIT 1";
        command.Parameters.AddWithValue("$speaker", speakerId.Value);
        command.Parameters.AddWithValue("$except", exceptUtteranceId);
        // With no matching row ExecuteScalar gives null, so the as-cast yields null rather than
        // throwing.
        return command.ExecuteScalar() as long?;
    }

    /// <summary>Текст основной реплики и её строка поиска.</summary>
    private static void WriteUtteranceText(
        SqliteConnection connection, SqliteTransaction transaction, long utteranceId, string text)
    {
        // Changes only text, not recognized text, so a later claim still sees the recognized text
        // through coalesce.
        Execute(connection, transaction, "UPDATE utterances SET text = $text WHERE id = $id", ("$text", text), ("$id", utteranceId));
        // The search row is deleted and inserted again under the same rowid, as in WriteSearchRow,
        // but here it is never left out because the text is never null.
        Execute(connection, transaction, "DELETE FROM utterance_search WHERE rowid = $id", ("$id", utteranceId));
        Execute(connection, transaction, "INSERT INTO utterance_search (rowid, terms) VALUES ($id, $terms)",
            ("$id", utteranceId), ("$terms", SearchText.Normalize(text)));
    }

    // ---------- действия над моментами и голос второго ----------

    /// <summary>
    /// Отложить новый момент: полный прогон его не берёт, но он остаётся
    /// виден; вернуть его можно восстановлением.
    /// </summary>
    public Task<OverlapMomentChange> SkipOverlapAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() => ChangeMomentState(sessionId, momentId, restore: false, cancellationToken),
            cancellationToken);

    /// <summary>
    /// The same transition routine as skip, run with restore set; the allowed moves are listed
    /// where the target state is chosen.
    /// </summary>
    public Task<OverlapMomentChange> RestoreOverlapAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() => ChangeMomentState(sessionId, momentId, restore: true, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Принять голос второго для спорного момента.
    /// </summary>
    public Task<ApplySecondVoiceResult> ApplySecondVoiceAsync(
        long sessionId,
        long momentId,
        long? targetSpeakerId = null,
        CancellationToken cancellationToken = default)
        => OverlapApplier.ApplySecondVoiceAsync(
            this, sessionId, momentId, targetSpeakerId, cancellationToken);

    // ---------- атомарный захват полного прогона ----------

    /// <summary>
    /// Захватить прогон обработки спорных моментов: проверки состояния
    /// сессии, отбор моментов и запись собственника в одной транзакции.
    /// Без набора <paramref name="momentIds"/> (null) — полный прогон по
    /// подходящим моментам; набор — точечный.
    /// </summary>
    internal Task<OverlapClaim> ClaimOverlapProcessingAsync(
        long sessionId, IReadOnlyList<long> momentIds, CancellationToken cancellationToken)
        => RunAsync(() => ClaimOverlapProcessing(sessionId, momentIds, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Отпустить прогон, который так и не начал работу: журнал сбрасывается,
    /// чтобы не было ложной занятости до перезапуска.
    /// </summary>
    internal Task ReleaseOverlapProcessingAsync(OverlapClaim claim, CancellationToken cancellationToken)
    {
        // The owner pid and start time in the claim are what identify the row to release.
        ArgumentNullException.ThrowIfNull(claim);
        return RunAsync(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Both owner pid and start time must match. A newer claim, from another process or
                // from a later start of a process with the same pid, is therefore left alone. When
                // nothing matches, zero rows change and the call still completes normally.
                command.CommandText =
                    """
                    UPDATE session_overlaps SET owner_pid = NULL, owner_started_at_ms = NULL
                    WHERE session_id = $s AND owner_pid = $pid AND owner_started_at_ms = $started
                    """;
                command.Parameters.AddWithValue("$s", claim.SessionId);
                command.Parameters.AddWithValue("$pid", claim.OwnerPid);
                command.Parameters.AddWithValue("$started", claim.OwnerStartedMs);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    // ---------- внутренности асинхронных действий ----------

    private OverlapMomentChange ChangeMomentState(
        long sessionId, long momentId, bool restore, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        // Throws OverlapNotFound if the moment is not in this session, so the transition code
        // below always has a row.
        var moment = ReadMoment(connection, transaction, sessionId, momentId);
        var (current, orphan, voiceText, revision) = moment;
        // Отложить можно только новый момент; вернуть — отложенный или отклонённый с голосом.
        var next = restore
            ? current switch
            {
                OverlapMomentState.Skipped when !orphan => OverlapMomentState.New,
                OverlapMomentState.Rejected when !orphan && voiceText is not null => OverlapMomentState.Done,
                _ => (OverlapMomentState?)null,
            }
            : !orphan && current == OverlapMomentState.New
                ? OverlapMomentState.Skipped
                : null;
        // The transitions allowed: restore turns Skipped into New, and Rejected with voice text
        // into Done; skip turns New into Skipped. Each requires the moment not to be an orphan.
        // Everything else, for example skipping a Failed moment or restoring a Rejected one
        // without text, ends in OverlapInvalidState with nothing written.
        if (next is not { } target)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapInvalidState,
                DatabasePath,
                $"Для момента #{momentId} это действие недоступно в состоянии «{OverlapRows.StateToColumn(current)}».");
        }
        // Bumping the revision makes any in-flight SaveOverlapResult for this moment, which
        // captured the old revision, refuse to write.
        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText =
                "UPDATE overlap_moments SET state = $state, revision = revision + 1 WHERE id = $id";
            update.Parameters.AddWithValue("$state", OverlapRows.StateToColumn(target));
            update.Parameters.AddWithValue("$id", momentId);
            update.ExecuteNonQuery();
        }
        // Снова видимый фрагмент возвращается в полнотекстовый индекс.
        if (target == OverlapMomentState.Done)
        {
            // Only the Rejected-to-Done path reaches here, and that path requires non-null voice
            // text, which is why the null-forgiving operator holds. Both statements run in one
            // command under the same transaction.
            using var search = connection.CreateCommand();
            search.Transaction = transaction;
            search.CommandText =
                """
                DELETE FROM overlap_voice_search WHERE rowid = $id;
                INSERT INTO overlap_voice_search (rowid, terms) VALUES ($id, $terms);
                """;
            search.Parameters.AddWithValue("$id", momentId);
            search.Parameters.AddWithValue("$terms", SearchText.Normalize(voiceText!));
            search.ExecuteNonQuery();
        }
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: {From} → {To}",
            momentId, sessionId, OverlapRows.StateToColumn(current), OverlapRows.StateToColumn(target));
        // The returned revision is the value read in this transaction plus one, which matches what
        // the update stored.
        return new OverlapMomentChange(sessionId, momentId, target, revision + 1);
    }

    /// <summary>
    /// The orphan column counts as true when it is nonzero; a null voice_text comes back as null.
    /// </summary>
    private (OverlapMomentState State, bool Orphan, string? VoiceText, long Revision) ReadMoment(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, long momentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT state, orphan, voice_text, revision FROM overlap_moments WHERE id = $id AND session_id = $s";
        command.Parameters.AddWithValue("$id", momentId);
        command.Parameters.AddWithValue("$s", sessionId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapNotFound,
                DatabasePath,
                $"В сессии #{sessionId} нет спорного момента #{momentId}.");
        }
        return (OverlapRows.StateFromColumn(reader.GetString(0)),
            reader.GetInt64(1) != 0,
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.GetInt64(3));
    }

    /// <summary>
    /// Everything from the guard checks to the owner stamp runs in one transaction, so a failed
    /// check leaves no owner written and no half-made claim.
    /// </summary>
    private OverlapClaim ClaimOverlapProcessing(
        long sessionId, IReadOnlyList<long>? momentIds, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        // The guard is read for the loopback channel; the recording, diarization and
        // running-overlap checks below all use this one snapshot.
        var guard = ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        EnsureNotRecording(guard, sessionId);
        // The diarization check runs only when the guard holds a diarization state.
        if (guard.DiarizationState is { } diarization)
            EnsureNotDiarizing(guard, DiarizationRows.StateFromColumn(diarization), sessionId);
        EnsureNotProcessingOverlaps(guard, sessionId);
        // Спорный момент — это список моментов: без списка обработка бессмысленна.
        if (!ListExists(connection, transaction, sessionId))
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapNotFound,
                DatabasePath,
                $"Список спорных моментов сессии #{sessionId} не построен: сначала разметка или поиск спорных моментов.");
        }
        // Both channels are looked up, and neither lookup fails here; whether the audio is usable
        // is decided below from the channels of the selected moments.
        var loopback = StoredAudioSelection.Find(
            connection, transaction, sessionId, RootDirectory, AudioChannelKind.Loopback);
        var microphone = StoredAudioSelection.Find(
            connection, transaction, sessionId, RootDirectory, AudioChannelKind.Microphone);
        var moments = SelectMoments(connection, transaction, sessionId, momentIds);
        var utterances = ReadClaimUtterances(connection, transaction, sessionId);
        bool loopbackMoment = moments.Any(m => m.Channel == AudioChannelKind.Loopback);
        bool microphoneMoment = moments.Any(m => m.Channel == AudioChannelKind.Microphone);
        // Refused only when every selected moment is on loopback and loopback audio is unusable.
        // With a microphone moment in the set, the claim goes ahead even without loopback. With no
        // moments at all both flags are false, so an empty claim is allowed.
        if (loopbackMoment && !microphoneMoment && !loopback.IsUsable)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapAudioUnavailable,
                DatabasePath,
                "Звук для обработки спорных моментов недоступен: " + loopback.MissingReason + ".");
        }
        // The process id together with this start time identifies the owner; a release must later
        // match both.
        var processStartedMs = ProcessStartMs.Value;
        using (var ownership = connection.CreateCommand())
        {
            ownership.Transaction = transaction;
            // The owner stamp is written without condition, since EnsureNotProcessingOverlaps
            // above already ran in this same transaction.
            ownership.CommandText =
                "UPDATE session_overlaps SET owner_pid = $pid, owner_started_at_ms = $started WHERE session_id = $s";
            ownership.Parameters.AddWithValue("$pid", Environment.ProcessId);
            ownership.Parameters.AddWithValue("$started", processStartedMs);
            ownership.Parameters.AddWithValue("$s", sessionId);
            ownership.ExecuteNonQuery();
        }
        transaction.Commit();
        _logger.LogInformation(
            "Обработка спорных моментов сессии #{SessionId} захвачена: моментов {Moments}, реплик {Utterances}",
            sessionId, moments.Count, utterances.Count);
        // Missing loopback audio is passed as an empty path and zero duration, while microphone
        // path and duration are passed through as they are and may be null.
        return new OverlapClaim(
            sessionId,
            guard.Uid,
            loopback.Path ?? string.Empty,
            loopback.Duration ?? TimeSpan.Zero,
            Environment.ProcessId,
            processStartedMs,
            utterances,
            moments,
            microphone.Path,
            microphone.Duration);
    }

    /// <summary>
    /// The session_overlaps row is the list itself: with no row there is nothing to process, and
    /// the owner update above would change nothing.
    /// </summary>
    private static bool ListExists(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM session_overlaps WHERE session_id = $s";
        command.Parameters.AddWithValue("$s", sessionId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Моменты к прогону: полный набор — подходящие для обработки
    /// (новые и неудачные, не сироты); точечный — выбранное, каждое в
    /// подходящем состоянии.
    /// </summary>
    private List<OverlapClaimMoment> SelectMoments(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        IReadOnlyList<long>? momentIds)
    {
        // Every moment of the session is read, ordered by overlap start and then id, and the
        // orphan flag is kept beside each moment rather than inside it. The returned list keeps
        // this order in both modes.
        var all = new List<(OverlapClaimMoment Moment, bool Orphan)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT m.id, u.seq, m.revision, m.state, m.moved_from_speaker_id, m.moved_from_cluster, m.voice_generation, m.orphan,
                       m.overlap_start_ms, m.overlap_ms, m.channel
                FROM overlap_moments m JOIN utterances u ON u.id = m.utterance_id
                WHERE m.session_id = $s ORDER BY m.overlap_start_ms, m.id
                """;
            command.Parameters.AddWithValue("$s", sessionId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Columns 8, 9 and 10 fill the moment after column 6, while column 7, orphan,
                // becomes the tuple's second item; reordering the SELECT means updating these
                // indices.
                all.Add((new OverlapClaimMoment(
                    reader.GetInt64(0),
                    reader.GetInt64(1),
                    reader.GetInt64(2),
                    OverlapRows.StateFromColumn(reader.GetString(3)),
                    reader.IsDBNull(4) ? null : reader.GetInt64(4),
                    reader.IsDBNull(5) ? null : (int)reader.GetInt64(5),
                    (int)reader.GetInt64(6),
                    reader.GetInt64(8),
                    reader.GetInt64(9),
                    (AudioChannelKind)(int)reader.GetInt64(10)), reader.GetInt64(7) != 0));
            }
        }
        // A full run takes only non-orphan moments that are New or Failed; Skipped, Done and
        // Rejected moments are left out.
        if (momentIds is null)
        {
            return all
                .Where(record => !record.Orphan
                    && record.Moment.State is OverlapMomentState.New or OverlapMomentState.Failed)
                .Select(record => record.Moment)
                .ToList();
        }
        // A targeted run checks every requested id. One unknown id, an orphan, or a Done or
        // Rejected moment fails the whole claim; a Skipped moment, left out of a full run, can be
        // picked this way.
        var lookup = all.ToDictionary(record => record.Moment.MomentId);
        var selected = new HashSet<long>();
        foreach (var momentId in momentIds)
        {
            if (!lookup.TryGetValue(momentId, out var record))
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.OverlapNotFound,
                    DatabasePath,
                    $"В сессии #{sessionId} нет спорного момента #{momentId}.");
            }
            if (record.Orphan
                || record.Moment.State is OverlapMomentState.Done or OverlapMomentState.Rejected)
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.OverlapInvalidState,
                    DatabasePath,
                    $"Момент #{momentId} обработать нельзя в состоянии «{(record.Orphan ? "сирота" : OverlapRows.StateToColumn(record.Moment.State))}».");
            }
            // The set drops duplicates: a request for 12, 5, 12 yields moments 5 and 12 once each,
            // ordered by overlap start, not by the request. An empty list gives an empty selection
            // without error.
            selected.Add(momentId);
        }
        return all.Where(record => selected.Contains(record.Moment.MomentId))
            .Select(record => record.Moment).ToList();
    }

    /// <summary>
    /// The inner join keeps only utterances whose speaker has a row in speakers. Column 7 is the
    /// recognized text, falling back to the current text, while column 10 is the current text
    /// alone, so the run can see both.
    /// </summary>
    private static List<OverlapClaimUtterance> ReadClaimUtterances(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        var utterances = new List<OverlapClaimUtterance>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT u.seq, u.id, u.start_ms, u.end_ms, u.speaker_id, sp.cluster, u.speaker_source, coalesce(u.recognized_text, u.text), u.channel, u.edited_at_ms, u.text
                FROM utterances u JOIN speakers sp ON sp.id = u.speaker_id
                WHERE u.session_id = $s ORDER BY u.seq
                """;
            command.Parameters.AddWithValue("$s", sessionId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                utterances.Add(new OverlapClaimUtterance(
                    reader.GetInt64(0),
                    reader.GetInt64(1),
                    reader.GetInt64(2),
                    reader.GetInt64(3),
                    reader.GetInt64(4),
                    reader.IsDBNull(5) ? null : (int)reader.GetInt64(5),
                    (UtteranceSpeakerSource)(int)reader.GetInt64(6),
                    reader.GetString(7),
                    (AudioChannelKind)(int)reader.GetInt64(8),
                    reader.IsDBNull(9) ? null : reader.GetInt64(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10)));
            }
        }
        return utterances;
    }

    // ---------- файлы голоса второго ----------

    /// <summary>
    /// Стереть файлы голоса второго и сохранённого рядом первого голоса;
    /// ошибка одного файла не мешает остальным.
    /// </summary>
    internal void EraseOverlapFiles(long sessionId, IReadOnlyList<string> relativePaths)
    {
        // Each path is handled on its own: an exception is logged as a warning and the loop goes
        // on with the next path.
        foreach (var relativePath in relativePaths)
        {
            try
            {
                // A path that does not resolve under the root directory is skipped without
                // touching anything.
                var path = DiarizationRows.ResolveAudioPath(RootDirectory, relativePath);
                if (path is null)
                    continue;
                var result = SecureFileErase.Erase(path, _erase);
                LogErase(_logger, $"сессия #{sessionId}", result);
                // The first-voice file is derived from the second-voice path and erased only if it
                // exists, so a moment without one just skips this step.
                var firstVoiceRelative = OverlapVoiceRecovery.FirstVoiceRelativePathOf(relativePath);
                var firstVoicePath = DiarizationRows.ResolveAudioPath(RootDirectory, firstVoiceRelative);
                if (firstVoicePath is not null && File.Exists(firstVoicePath))
                {
                    var firstVoiceResult = SecureFileErase.Erase(firstVoicePath, _erase);
                    LogErase(_logger, $"сессия #{sessionId} (первый голос)", firstVoiceResult);
                }
                // The folder is removed only when the second-voice erase came out clean; the
                // first-voice result is logged but not checked here.
                if (result.IsClean)
                    DiarizationRecovery.RemoveEmptyDirectory(Path.GetDirectoryName(path));
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Не удалось стереть файл второго голоса сессии #{SessionId}: остаток уберёт следующее открытие хранилища",
                    sessionId);
            }
        }
    }

    // ---------- поиск спорных моментов ----------

    internal Task<DiarizationClaim> ClaimOverlapScanAsync(long sessionId, CancellationToken cancellationToken)
        => ClaimOverlapScanAsync(sessionId, AudioChannelKind.Loopback, cancellationToken);

    /// <summary>
    /// Overlap scanning reuses the diarization claim routine for the given channel, passing true as
    /// its last argument; the channel-less overload uses loopback.
    /// </summary>
    internal Task<DiarizationClaim> ClaimOverlapScanAsync(
        long sessionId, AudioChannelKind channel, CancellationToken cancellationToken)
        => RunAsync(() => ClaimDiarization(sessionId, channel, cancellationToken, true),
            cancellationToken);

    /// <summary>
    /// Hands the scan's detections to ApplyOverlapScan, which runs under the same claim, and
    /// returns the count it reports.
    /// </summary>
    internal Task<int> ApplyOverlapScanAsync(
        DiarizationClaim claim, IReadOnlyList<OverlapDetection> detections, CancellationToken cancellationToken)
        => RunAsync(() => ApplyOverlapScan(claim, detections, cancellationToken),
            cancellationToken);
}
