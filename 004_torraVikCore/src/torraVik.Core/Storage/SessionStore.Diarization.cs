/*
 * Runs one diarization pass for one channel of a session, using a row per session and channel in
 * session_diarization as shared state. ClaimDiarization checks that row and sets it to running
 * inside one immediate transaction, recording the process id and process start time as the owner.
 * The returned claim then feeds either ApplyDiarization, which writes the results and marks the
 * row completed, or ReleaseDiarization, which sets it to pending, failed or skipped. Both accept
 * only a running row whose owner matches the claim. ClearDiarization and DiscardDiarizationAudio
 * undo or abandon a channel's diarization, and the erase and forget methods remove the working
 * audio file and then the row's reference to it.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Overlaps;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore
{
    /// <summary>Снимает учётную ссылку на рабочий звук канала.</summary>
    internal async Task ForgetDiarizationAudioAsync(
        long sessionId, AudioChannelKind channel, CancellationToken cancellationToken)
    {
        // The lambda's true is discarded, because only completion and exceptions matter to the
        // caller.
        await RunAsync(() =>
            {
                ForgetDiarizationAudio(sessionId, channel);
                return true;
            }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Стирает рабочий звук захваченного прогона и снимает ссылку на него. <c>false</c> — стереть не
    /// удалось или стирать было нечего: остаток уберёт следующее открытие хранилища.
    /// </summary>
    internal async Task<bool> EraseDiarizationAudioAsync(DiarizationClaim claim)
    {
        try
        {
            // A claim without an audio path counts as nothing to erase. The synchronous secure
            // erase runs on the thread pool so the caller's async flow does not block on file I/O.
            var erased = claim.AudioPath is null
                ? EraseResult.None
                : await Task.Run(() => SecureFileErase.Erase(claim.AudioPath, _erase))
                    .ConfigureAwait(false);
            LogErase(_logger, $"сессия #{claim.SessionId} канал {claim.Channel}", erased);
            // When the erase is not clean, the row keeps its audio_path and audio_bytes, so the
            // leftover file is still recorded for later cleanup.
            if (!erased.IsClean) return false;
            try
            {
                // CancellationToken.None is used because the file is already gone, and the row
                // must stop pointing at it even if the caller is cancelling.
                await ForgetDiarizationAudioAsync(claim.SessionId, claim.Channel, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (SessionStoreException exception) when (exception.Code == StoreErrorCode.SessionNotFound)
            {
                // Сессию успели удалить: удаление забрало строку вместе с ней.
            }
            // A clean erase of zero bytes also returns false, which matches the summary's "nothing
            // to erase" case.
            return erased.Bytes > 0;
        }
        catch (Exception exception)
        {
            // Any other failure, including a forget error with another store code, is logged and
            // turned into false, so the caller never sees an exception from this method.
            _logger.LogWarning(exception,
                "Не удалось довести стирание рабочего звука сессии #{SessionId}: остаток уберёт следующее открытие хранилища",
                claim.SessionId);
            return false;
        }
    }

    /// <summary>
    /// Захватывает разметку: сверяет состояние канала и меняет его на running одной транзакцией. Если
    /// прогон уже завершён или рабочего файла нет, звук берётся из сохранённой записи канала.
    /// </summary>
    private DiarizationClaim ClaimDiarization(
        long sessionId, AudioChannelKind channel, CancellationToken cancellationToken, bool scan = false)
    {
        // Each store operation opens its own connection and disposes it on return.
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        // deferred: false starts an immediate transaction that takes the write lock at once. This
        // keeps another writer from changing the row between the guard checks and the update
        // below.
        using var transaction = connection.BeginTransaction(deferred: false);

        // The checks run in a fixed order: first no active recording, then no overlap processing,
        // then a diarization row exists, then no run already in progress.
        var guard = ReadGuard(connection, transaction, sessionId, channel);
        EnsureNotRecording(guard, sessionId);
        EnsureNotProcessingOverlaps(guard, sessionId);
        // A null state means the session has no diarization row for this channel, so there is no
        // audio to diarize.
        if (guard.DiarizationState is null)
        {
            throw new DiarizationException(DiarizationErrorCode.AudioMissing, sessionId,
                channel == AudioChannelKind.Microphone
                    ? "У сессии нет звука микрофона для разметки."
                    : "У сессии нет звука собеседников для разметки: она записана без разметки или до её появления.");
        }
        var state = DiarizationRows.StateFromColumn(guard.DiarizationState);
        EnsureNotDiarizing(guard, state, sessionId);

        // A completed or skipped row has already used up its working input. Such a run can only go
        // ahead from the stored recording.
        var inputDone = state is DiarizationState.Completed or DiarizationState.Skipped;
        var utterances = ReadChannelUtterances(connection, transaction, sessionId, channel);
        // The extra scan check runs only for overlap searches. It sees the same state and
        // utterance count that the claim uses.
        if (scan) EnsureScanAllowed(connection, transaction, sessionId, state, utterances.Count, channel);
        var audioPath = guard.AudioPath is null
            ? null
            : DiarizationRows.ResolveAudioPath(RootDirectory, guard.AudioPath);
        // Без реплик и при завершённом прогоне размечать нечего.
        if (utterances.Count == 0 && inputDone)
        {
            transaction.Rollback();
            return new DiarizationClaim(sessionId, guard.Uid, AudioPath: null,
                Environment.ProcessId, ProcessStartMs.Value, utterances,
                DiarizationSource.WorkingAudio, null, null, NothingToRun: true,
                null, null, channel);
        }
        // Сохранённый звук записи берётся, когда прогон уже завершён или рабочего файла нет.
        var source = DiarizationSource.WorkingAudio;
        var storedAudio = default(StoredAudioChoice);
        // Example: a completed row with 12 utterances takes the stored recording. A pending row
        // whose working file exists keeps WorkingAudio. A pending row whose file is missing and
        // has no usable stored recording also stays WorkingAudio and is not rejected here.
        if (utterances.Count > 0 && (inputDone || audioPath is null || !File.Exists(audioPath)))
        {
            storedAudio = StoredAudioSelection.Find(connection, transaction, sessionId, RootDirectory, channel);
            if (storedAudio.IsUsable)
            {
                source = DiarizationSource.StoredAudio;
            }
            else if (inputDone)
            {
                throw new DiarizationException(DiarizationErrorCode.AudioMissing, sessionId,
                    storedAudio.MissingReason);
            }
        }
        var names = ReadChannelNames(connection, transaction, sessionId, channel);
        // The process start time is read once and used for both the row and the claim, so later
        // ownership checks compare the exact same value.
        var ownerStartedMs = ProcessStartMs.Value;
        var now = TimeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // For a stored-audio run, the current state and reason are kept in prior_* so a
            // release can restore them, and started_at_ms is left alone. A row that was still
            // running is saved as pending/interrupted. For a working-audio run, prior_* is cleared
            // and started_at_ms is set to now.
            update.CommandText = """
                UPDATE session_diarization SET
                  prior_state = CASE WHEN $stored = 0 THEN NULL WHEN state = 'running' THEN 'pending' ELSE state END,
                  prior_reason = CASE WHEN $stored = 0 THEN NULL WHEN state = 'running' THEN 'interrupted' ELSE reason END,
                  state = 'running', reason = NULL, owner_pid = $pid, owner_started_at_ms = $started,
                  started_at_ms = CASE WHEN $stored = 0 THEN $now ELSE started_at_ms END
                WHERE session_id = $session AND channel = $channel
                """;
            update.Parameters.AddWithValue("$stored", source == DiarizationSource.StoredAudio ? 1 : 0);
            update.Parameters.AddWithValue("$pid", Environment.ProcessId);
            // Together with the pid, the process start time tells apart a later process that
            // reuses the same pid.
            update.Parameters.AddWithValue("$started", ownerStartedMs);
            update.Parameters.AddWithValue("$now", now);
            update.Parameters.AddWithValue("$session", sessionId);
            update.Parameters.AddWithValue("$channel", (int)channel);
            update.ExecuteNonQuery();
        }
        // Собеседники нужны только поиску спорных моментов.
        var remoteNames = scan ? ReadRemoteSpeakers(connection, transaction, sessionId, channel) : null;
        transaction.Commit();

        _logger.LogInformation(
            "Разметка сессии #{SessionId} захвачена (канал {Channel}): реплик {Utterances}, источник {Source}{Purpose}",
            sessionId, channel, utterances.Count, source, scan ? ", поиск спорных моментов" : string.Empty);
        // When stored audio was not chosen, storedAudio is still the default value, so its Path
        // and Duration come through as their defaults.
        return new DiarizationClaim(sessionId, guard.Uid, audioPath, Environment.ProcessId, ownerStartedMs,
            utterances, source, storedAudio.Path, storedAudio.Duration,
            NothingToRun: false, names, remoteNames, channel);
    }

    /// <summary>Названные собеседники канала.</summary>
    private static List<ClaimedSpeakerName> ReadChannelNames(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        // Only speakers that have a display name are returned. The channel defaults to Loopback.
        var names = new List<ClaimedSpeakerName>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT id, display_name FROM speakers
            WHERE session_id = $session AND channel = $channel AND display_name IS NOT NULL
            """;
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        using var reader = command.ExecuteReader();
        while (reader.Read()) names.Add(new ClaimedSpeakerName(reader.GetInt64(0), reader.GetString(1)));
        return names;
    }

    /// <summary>Реплики канала по порядку.</summary>
    private static List<ClaimedUtterance> ReadChannelUtterances(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        // Rows come back in seq order. A channel with no utterances gives an empty list, which the
        // claim uses to decide whether anything needs to run.
        var utterances = new List<ClaimedUtterance>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT seq, start_ms, end_ms FROM utterances WHERE session_id = $session AND channel = $channel ORDER BY seq";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        using var reader = command.ExecuteReader();
        while (reader.Read())
            utterances.Add(new ClaimedUtterance(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2)));
        return utterances;
    }

    /// <summary>Вводит назначения и результат прогона одной транзакцией, освобождая захват.</summary>
    private DiarizationApplyOutcome ApplyDiarization(
        DiarizationClaim claim, DiarizationApplyRequest request, CancellationToken cancellationToken)
    {
        // Elapsed time is measured from before the connection opens, so the logged duration
        // includes waiting for the write lock.
        var started = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);

        // This is checked inside the immediate transaction. If the row was deleted, claimed by
        // another owner, or is no longer running, nothing is written and the caller gets
        // SessionNotFound.
        if (!OwnsRunningRow(connection, transaction, claim))
        {
            throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, DatabasePath,
                $"Сессии #{claim.SessionId} нет в хранилище или её разметку ведёт другой процесс.");
        }

        var assignments = new Dictionary<long, int?>(request.Assignments.Count);
        // When a sequence appears more than once, its last assignment wins. A null cluster is
        // stored as given.
        foreach (var assignment in request.Assignments) assignments[assignment.Sequence] = assignment.Cluster;

        var namesReset = 0;
        // The reset must come before Apply, because Apply's speaker-name handling runs on the
        // names left after the reset.
        if (request.Options.SpeakerNames == SpeakerNamePolicy.Reset)
        {
            // Имена сбрасываются до применения назначений.
            namesReset = DiarizationApplier.ResetNames(
                connection, transaction, claim.SessionId, claim.RemoteNames ?? []);
            // This optional hook fires between the reset and the apply, while the transaction is
            // still open.
            _afterSpeakerNamesReset?.Invoke();
        }

        // Apply's own NamesReset value is replaced with the count from the reset step.
        var outcome = DiarizationApplier.Apply(connection, transaction, claim.SessionId,
            assignments, request.Options.SpeakerNames, claim.Channel) with { NamesReset = namesReset };

        IReadOnlyList<string> stale = Array.Empty<string>();
        // Overlap detections are optional. Without them, Recount stays as Apply returned it and no
        // files are marked stale.
        if (request.OverlapDetections is { } detections)
        {
            var (applied, staleOverlapFiles) = OverlapApplier.ApplyDetections(connection, transaction,
                claim.SessionId, detections, request.Options.SpeakerNames, TimeProvider, claim.Channel);
            stale = staleOverlapFiles;
            outcome = outcome with { Recount = applied };
            _afterOverlapRecount?.Invoke();
        }

        // Writing the completed state also clears owner_pid and owner_started_at_ms, so the claim
        // is released in the same commit as the results.
        WriteCompleted(connection, transaction, claim, request, outcome);
        transaction.Commit();
        // Stale overlap files are erased only after the commit. If the transaction had failed, the
        // files would still be referenced and must stay on disk.
        EraseOverlapFiles(claim.SessionId, stale);

        _logger.LogInformation(
            "Разметка сессии #{SessionId} применена за {ElapsedMs} мс: собеседников {Speakers}, назначено {Assigned}, якорей {Kept}, без звука {Unassigned}, имён сброшено {NamesReset}, ручных переносов сброшено {ManualReset}, названных {Named}, без реплик {NamesEmptied}",
            claim.SessionId, Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            outcome.Speakers, outcome.Assigned, outcome.Kept, outcome.Unassigned,
            outcome.NamesReset, outcome.ManualReset, outcome.Names?.Count ?? 0,
            outcome.Names?.Count(n => n.UtterancesAfter == 0) ?? 0);

        // The recount line is logged only when detections were applied.
        if (outcome.Recount is { } recount)
        {
            _logger.LogInformation(
                "Спорные моменты сессии #{SessionId}: найдено {Found}, новых {Added}, исчезло {Gone}, результатов сброшено {ResultsReset}, решений сохранено {DecisionsKept}",
                claim.SessionId, recount.Found, recount.Added, recount.Gone, recount.ResultsReset, recount.DecisionsKept);
        }
        return outcome;
    }

    /// <summary>
    /// Marks the claimed channel completed with the run's settings, counts and models, and clears
    /// both the owner and the prior_* columns.
    /// </summary>
    private void WriteCompleted(SqliteConnection connection, SqliteTransaction transaction,
        DiarizationClaim claim, DiarizationApplyRequest request, DiarizationApplyOutcome outcome)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // For a stored-audio run, the working-audio columns are nulled. Its started_at_ms was
        // never reset at claim time, so it is rebuilt as now minus processing time. Example: now
        // 1,000,000 and processing 4,000 give 996,000.
        command.CommandText = """
            UPDATE session_diarization SET
              state = 'completed', reason = NULL, source = $source, prior_state = NULL, prior_reason = NULL,
              audio_path = CASE WHEN $source = 'stored' THEN NULL ELSE audio_path END,
              audio_bytes = CASE WHEN $source = 'stored' THEN NULL ELSE audio_bytes END,
              threshold = $threshold, requested_speakers = $requested, speakers = $speakers, assigned = $assigned, unassigned = $unassigned, input_ms = $input, processing_ms = $processing,
              segmentation_model = $segmentation, embedding_model = $embedding, completed_at_ms = $now,
              started_at_ms = CASE WHEN $source = 'stored' THEN $now - $processing ELSE started_at_ms END,
              owner_pid = NULL, owner_started_at_ms = NULL
            WHERE session_id = $session AND channel = $channel
            """;
        command.Parameters.AddWithValue("$source", DiarizationRows.SourceToColumn(claim.Source));
        command.Parameters.AddWithValue("$threshold", request.Options.Threshold);
        // A null requested speaker count is written as NULL through DBNull.
        command.Parameters.AddWithValue("$requested",
            (object?)request.Options.Speakers ?? DBNull.Value);
        command.Parameters.AddWithValue("$speakers", outcome.Speakers);
        command.Parameters.AddWithValue("$assigned", outcome.Assigned);
        command.Parameters.AddWithValue("$unassigned", outcome.Unassigned);
        // The casts to long drop any fractional milliseconds from the two durations.
        command.Parameters.AddWithValue("$input", (long)request.Input.TotalMilliseconds);
        command.Parameters.AddWithValue("$processing", (long)request.Processing.TotalMilliseconds);
        command.Parameters.AddWithValue("$segmentation", request.SegmentationModelId);
        command.Parameters.AddWithValue("$embedding", request.EmbeddingModelId);
        command.Parameters.AddWithValue("$now", TimeProvider.GetUtcNow().ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$session", claim.SessionId);
        command.Parameters.AddWithValue("$channel", (int)claim.Channel);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when a running row owned by this claim was updated. Any other row is left
    /// untouched, and the method then returns false.
    /// </summary>
    private bool ReleaseDiarization(
        DiarizationClaim claim, DiarizationState state, DiarizationReason reason, TimeSpan? input)
    {
        // A release can end only in pending, failed or skipped. Completion goes through
        // ApplyDiarization instead.
        if (state is not (DiarizationState.Pending or DiarizationState.Failed or DiarizationState.Skipped))
        {
            throw new ArgumentOutOfRangeException(nameof(state), state,
                "Прогон освобождается в pending, failed или skipped.");
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Прогон над сохранённым звуком, кроме пропуска, возвращает состояние, бывшее до захвата.
        var stored = claim.Source == DiarizationSource.StoredAudio && state != DiarizationState.Skipped;
        // Пропуск над сохранённым звуком оставляет завершённую разметку, если она была.
        var keepCompleted = claim.Source == DiarizationSource.StoredAudio &&
                            state == DiarizationState.Skipped;
        // Освобождается только прогон, захваченный этим владельцем.
        command.CommandText = stored
            ? """
            UPDATE session_diarization SET state = prior_state, reason = prior_reason, prior_state = NULL, prior_reason = NULL,
                               owner_pid = NULL, owner_started_at_ms = NULL
            WHERE session_id = $session AND channel = $channel AND state = 'running' AND owner_pid = $pid AND owner_started_at_ms = $started
              AND prior_state IS NOT NULL
            """
            : keepCompleted
            ? """
            UPDATE session_diarization SET
              state = CASE WHEN prior_state = 'completed' THEN 'completed' ELSE 'skipped' END,
              reason = CASE WHEN prior_state = 'completed' THEN prior_reason ELSE $reason END,
              input_ms = CASE WHEN prior_state = 'completed' THEN input_ms ELSE coalesce($input, input_ms) END,
              audio_path = CASE WHEN prior_state = 'completed' THEN audio_path ELSE NULL END,
              audio_bytes = CASE WHEN prior_state = 'completed' THEN audio_bytes ELSE NULL END,
              prior_state = NULL, prior_reason = NULL, owner_pid = NULL, owner_started_at_ms = NULL
            WHERE session_id = $session AND channel = $channel AND state = 'running' AND owner_pid = $pid AND owner_started_at_ms = $started
            """
            : """
            UPDATE session_diarization SET state = $state, reason = $reason, input_ms = coalesce($input, input_ms),
                               owner_pid = NULL, owner_started_at_ms = NULL
            WHERE session_id = $session AND channel = $channel AND state = 'running' AND owner_pid = $pid AND owner_started_at_ms = $started
            """;
        // Only the parameters that the chosen statement refers to are bound. The restore branch
        // uses none of $reason, $state or $input.
        if (!stored) command.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(reason));
        if (!stored && !keepCompleted) command.Parameters.AddWithValue("$state", DiarizationRows.ToColumn(state));
        if (!stored)
        {
            // A null input keeps the stored input_ms through coalesce.
            command.Parameters.AddWithValue("$input", (object?)(long?)input?.TotalMilliseconds ?? DBNull.Value);
        }
        command.Parameters.AddWithValue("$session", claim.SessionId);
        command.Parameters.AddWithValue("$channel", (int)claim.Channel);
        command.Parameters.AddWithValue("$pid", claim.OwnerPid);
        command.Parameters.AddWithValue("$started", claim.OwnerStartedMs);
        // The transaction is committed even when no row matched, because nothing was changed in
        // that case.
        var released = command.ExecuteNonQuery() > 0;
        transaction.Commit();
        if (released)
        {
            _logger.LogInformation(
                "Разметка сессии #{SessionId} (канал {Channel}) освобождена: {State} ({Reason})",
                claim.SessionId, claim.Channel, DiarizationRows.ToColumn(state), reason);
        }
        return released;
    }

    /// <summary>Снимает учётную ссылку на звук захваченного прогона.</summary>
    private void ForgetDiarizationAudio(long sessionId, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        // The uid is read in the same transaction as the update, so the directory cleanup matches
        // the session that was present when the reference was cleared.
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction(deferred: false);
        string? uid;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT uid FROM sessions WHERE id = $session";
            command.Parameters.AddWithValue("$session", sessionId);
            // A missing session gives a null uid. The update then changes no rows, and no
            // directories are touched.
            uid = command.ExecuteScalar() as string;
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE session_diarization SET audio_path = NULL, audio_bytes = NULL WHERE session_id = $session AND channel = $channel";
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$channel", (int)channel);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        if (uid is not null)
        {
            // Only directories that are empty are removed. This runs after the commit, so a
            // failure here cannot undo the cleared reference.
            DiarizationRecovery.RemoveEmptyDirectory(Path.Combine(RootDirectory, AudioDirectoryName, uid));
            DiarizationRecovery.RemoveEmptyDirectory(Path.Combine(RootDirectory, "diarization", uid));
        }
    }

    /// <summary>Снимает разметку канала и помечает её отменённой.</summary>
    private int ClearDiarization(long sessionId, AudioChannelKind channel, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);

        // The guard is always read for the Loopback row, whichever channel is being cleared, so
        // the recording and overlap checks use that row.
        var guard = ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        EnsureNotRecording(guard, sessionId);
        EnsureNotProcessingOverlaps(guard, sessionId);
        // Clearing the microphone channel only marks its row skipped with reason cleared. It
        // changes no utterances and returns the number of rows updated, 0 or 1.
        if (channel == AudioChannelKind.Microphone)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE session_diarization SET state = 'skipped', reason = $reason, source = NULL WHERE session_id = $session AND channel = 0
                """;
            command.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(DiarizationReason.Cleared));
            command.Parameters.AddWithValue("$session", sessionId);
            var changed = command.ExecuteNonQuery();
            transaction.Commit();
            return changed;
        }
        var state = guard.DiarizationState is null
            ? null : (DiarizationState?)DiarizationRows.StateFromColumn(guard.DiarizationState);
        if (state is not null) EnsureNotDiarizing(guard, state.Value, sessionId);
        // A loopback channel that is not completed returns 0. The transaction is disposed without
        // a commit, so nothing changes.
        if (state != DiarizationState.Completed) return 0;

        // Utterances and overlap data are cleared in the same transaction that marks the row
        // skipped, so either all of these changes are saved or none are.
        var utterances = DiarizationApplier.Clear(connection, transaction, sessionId);
        var overlapFiles = OverlapApplier.Clear(connection, transaction, sessionId);
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE session_diarization SET state = 'skipped', reason = $reason, source = NULL WHERE session_id = $session AND channel = 1
                """;
            command.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(DiarizationReason.Cleared));
            command.Parameters.AddWithValue("$session", sessionId);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // Overlap files are erased only after the commit, for the same reason as in
        // ApplyDiarization.
        EraseOverlapFiles(sessionId, overlapFiles);
        _logger.LogInformation(
            "Разметка сессии #{SessionId} отменена за {ElapsedMs} мс: реплик возвращено {Utterances}",
            sessionId, Stopwatch.GetElapsedTime(started).TotalMilliseconds, utterances);
        // The return value is the number of utterances handed back by the clear, not the number of
        // rows updated.
        return utterances;
    }

    /// <summary>
    /// Отказ от разметки канала: ждущий или упавший прогон становится skipped, а его рабочий звук стирается.
    /// </summary>
    private long DiscardDiarizationAudio(long sessionId, AudioChannelKind channel, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();

        // The path is captured inside the transaction, but the file is erased after the
        // transaction is disposed, so the lock is not held during disk I/O.
        string? audioPath;
        using (var transaction = connection.BeginTransaction(deferred: false))
        {
            var guard = ReadGuard(connection, transaction, sessionId, channel);
            EnsureNotRecording(guard, sessionId);
            var state = guard.DiarizationState is null
                ? null : (DiarizationState?)DiarizationRows.StateFromColumn(guard.DiarizationState);
            if (state is not null) EnsureNotDiarizing(guard, state.Value, sessionId);
            // Only a pending or failed row with a recorded working file is discarded. Every other
            // case returns 0 without a commit.
            if (state is not (DiarizationState.Pending or DiarizationState.Failed)
                || guard.AudioPath is null)
            {
                return 0;
            }
            audioPath = DiarizationRows.ResolveAudioPath(RootDirectory, guard.AudioPath);

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE session_diarization SET state = 'skipped', reason = $reason WHERE session_id = $session AND channel = $channel
                """;
            command.Parameters.AddWithValue("$reason", DiarizationRows.ReasonToColumn(DiarizationReason.Discarded));
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$channel", (int)channel);
            command.ExecuteNonQuery();
            // The state becomes skipped before the file is erased, so a failed erase still leaves
            // the channel marked as discarded.
            transaction.Commit();
        }

        var result = audioPath is null ? EraseResult.None : SecureFileErase.Erase(audioPath, _erase);
        LogErase(_logger, $"сессия #{sessionId} канал {channel}", result);
        // The reference is dropped only after a clean erase. Otherwise the row keeps pointing at
        // the leftover file.
        if (result.IsClean) ForgetDiarizationAudio(sessionId, channel);
        _logger.LogInformation(
            "Рабочий звук сессии #{SessionId} (канал {Channel}) стёрт по отказу от разметки: {Bytes} Б",
            sessionId, channel, result.Bytes);
        // The return value is the number of bytes erased, which can be 0 even after the state
        // changed.
        return result.Bytes;
    }

    /// <summary>
    /// Returns true when the row for the claim's session and channel is running and both owner
    /// values match the claim.
    /// </summary>
    private static bool OwnsRunningRow(SqliteConnection connection, SqliteTransaction transaction,
        DiarizationClaim claim)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT 1 FROM session_diarization
            WHERE session_id = $session AND channel = $channel AND state = 'running' AND owner_pid = $pid AND owner_started_at_ms = $started
            """;
        command.Parameters.AddWithValue("$session", claim.SessionId);
        command.Parameters.AddWithValue("$channel", (int)claim.Channel);
        command.Parameters.AddWithValue("$pid", claim.OwnerPid);
        command.Parameters.AddWithValue("$started", claim.OwnerStartedMs);
        return command.ExecuteScalar() is not null;
    }
}
