/*
 * Handles the user's manual actions on overlap moments. These cover the second voice's text, its
 * speaker and rejection, the suggested refinement of the main utterance, and undoing an automatic
 * speaker move. Each action opens its own connection and transaction. It first reads the session
 * guard or the edit-idle check, then the moment, and then refuses when the moment is not in a
 * state that allows the action. It updates `overlap_moments` and increments `revision` there, and
 * commits before logging. The returned revision lets the caller tell whether its view is current.
 */
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>Отказ от второго голоса, правка его текста и говорящего, уточнение основной реплики и возврат автопереноса.</summary>
public sealed partial class SessionStore
{
    /// <summary>Заменяет текст готового второго голоса без сверки с прежним текстом.</summary>
    public Task<SecondVoiceEditOutcome> ReviseSecondVoiceAsync(
        long sessionId, long momentId, string text, CancellationToken cancellationToken)
        => EditSecondVoiceAsync(sessionId, momentId, text, null!, cancellationToken);

    /// <summary>Возвращает второму голосу распознанный текст.</summary>
    public Task<SecondVoiceEditOutcome> RevertSecondVoiceAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() => ChangeSecondVoiceText(sessionId, momentId, null, null, cancellationToken), cancellationToken);

    /// <summary>
    /// Ручной выбор говорящего второго голоса: говорящий канала момента или
    /// <see langword="null"/> — «говорящий не определён».
    /// </summary>
    public Task<OverlapMomentChange> SetSecondVoiceSpeakerAsync(
        long sessionId, long momentId, long? speakerId, CancellationToken cancellationToken)
        => RunAsync(() => SetSecondVoiceSpeaker(sessionId, momentId, speakerId, cancellationToken), cancellationToken);

    /// <summary>Принимает предложенное уточнение текста основной реплики.</summary>
    public Task<OverlapMomentChange> ApplyOverlapRefinementAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() => ChangeRefinement(sessionId, momentId, OverlapRefinementState.Applied, cancellationToken), cancellationToken);

    /// <summary>Отклоняет предложенное уточнение текста основной реплики.</summary>
    public Task<OverlapMomentChange> DismissOverlapRefinementAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() => ChangeRefinement(sessionId, momentId, OverlapRefinementState.Dismissed, cancellationToken), cancellationToken);

    /// <summary>Возвращает основной реплике текст, который был до применённого уточнения.</summary>
    public Task<OverlapMomentChange> RevertOverlapRefinementAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() => ChangeRefinement(sessionId, momentId, OverlapRefinementState.Reverted, cancellationToken), cancellationToken);

    /// <summary>
    /// Возвращает основную реплику момента говорящему, от которого её перенесла автопроверка;
    /// возврат — решение пользователя, и следующая проверка реплику уже не переносит.
    /// </summary>
    public Task<OverlapMomentChange> RevertAutoMoveAsync(
        long sessionId, long momentId, CancellationToken cancellationToken)
        => RunAsync(() =>
        {
            // Each call gets its own connection. The immediate transaction (`deferred: false`)
            // takes the write lock before the checks, so nothing else can change the moment
            // between the checks and the update.
            using var connection = OpenConnection();
            cancellationToken.ThrowIfCancellationRequested();
            using var transaction = connection.BeginTransaction(deferred: false);
            EnsureIdleForManualEdit(connection, transaction, sessionId);
            // A missing moment and a moment in the wrong state raise different errors:
            // `OverlapNotFound` versus `OverlapInvalidState`.
            var moment = ReadMomentForSave(connection, transaction, sessionId, momentId) ?? throw MomentNotFound(sessionId, momentId);
            // Only a main utterance moved by the automatic check can be moved back. It needs both
            // a recorded source speaker and the `OverlapAuto` source; a manual move or no move is
            // refused.
            if (moment.MovedFromSpeakerId is not { } original || moment.Source != UtteranceSpeakerSource.OverlapAuto)
                throw InvalidMomentAction(momentId);
            // The original speaker may no longer exist in this session, so the move is refused
            // instead of pointing the utterance at a missing row.
            if (!SpeakerExists(connection, transaction, sessionId, original))
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.SpeakerNotFound, DatabasePath, $"В сессии #{sessionId} нет говорящего #{original}.");
            }
            SetUtteranceSpeaker(connection, transaction, moment.UtteranceId, original, UtteranceSpeakerSource.Manual);
            // Clearing `moved_from_*` makes a repeated revert fail the check above. The revision
            // increment marks the moment as changed.
            Execute(connection, transaction,
                "UPDATE overlap_moments SET moved_from_speaker_id = NULL, moved_from_cluster = NULL, revision = revision + 1 WHERE id = $id",
                ("$id", momentId));
            // State and revision are re-read inside the transaction, so the result reflects the
            // update just made.
            var (state, _, _, revision) = ReadMoment(connection, transaction, sessionId, momentId);
            transaction.Commit();
            _logger.LogInformation(
                "Момент #{MomentId} сессии #{SessionId}: автоперенос основной реплики отменён", momentId, sessionId);
            return new OverlapMomentChange(sessionId, momentId, state, revision);
        }, cancellationToken);

    /// <summary>
    /// Records the user's choice for the second voice. A speaker id must name a speaker of this
    /// session on the moment's channel who has at least one utterance other than the moment's main
    /// one. A null speaker id stores "speaker not determined".
    /// </summary>
    private OverlapMomentChange SetSecondVoiceSpeaker(
        long sessionId, long momentId, long? speakerId, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        // Here `ReadGuard` is called only for its failure: it throws `SessionNotFound` when the
        // session is absent. Its result is not used.
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        var moment = ReadMomentForSave(connection, transaction, sessionId, momentId) ?? throw MomentNotFound(sessionId, momentId);
        var (state, orphan, voiceText, _) = ReadMoment(connection, transaction, sessionId, momentId);
        // Both an orphaned moment and a moment without second-voice text are refused before any
        // speaker lookup.
        if (orphan || voiceText is null)
            throw InvalidMomentAction(momentId);
        long? utteranceId = null;
        if (speakerId is { } speaker)
        {
            var found = SpeakerRows.Read(connection, transaction, sessionId).Find(item => item.Id == speaker)
                ?? throw StoreErrors.CreateRequest(
                    StoreErrorCode.SpeakerNotFound, DatabasePath, $"В сессии #{sessionId} нет говорящего #{speaker}.");
            // The speaker exists but belongs to the other audio channel, for example microphone
            // against loopback, so the choice is refused.
            if (found.Channel != moment.Channel)
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.SpeakerChannelMismatch, DatabasePath,
                    $"Говорящий #{speaker} из другого канала, чем момент #{momentId}.");
            }
            // The chosen speaker is represented by one of their utterances other than the main
            // one. A speaker whose only utterance is the main one cannot be chosen.
            utteranceId = UtteranceOfSpeaker(connection, transaction, speaker, moment.UtteranceId)
                ?? throw StoreErrors.CreateRequest(
                    StoreErrorCode.SpeakerNotFound, DatabasePath, $"У говорящего #{speaker} нет реплик, кроме основной реплики момента.");
        }
        // The manual flag is set even when the speaker id is null, so "not determined" is also
        // stored as a manual decision. In that case the utterance id is NULL.
        Execute(connection, transaction,
            "UPDATE overlap_moments SET voice_manual_speaker = 1, voice_manual_speaker_utterance_id = $utterance, revision = revision + 1 WHERE id = $id",
            ("$utterance", utteranceId), ("$id", momentId));
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: говорящий второго голоса выбран вручную", momentId, sessionId);
        // The revision is the value read before the update plus one, which matches the increment
        // the SQL applied in this same transaction.
        return new OverlapMomentChange(sessionId, momentId, state, moment.Revision + 1);
    }

    /// <summary>
    /// Переход уточнения основной реплики: suggested → applied или dismissed, applied → reverted.
    /// Применение ставит уточнённый текст в реплику и запоминает прежний; возврат ставит прежний обратно.
    /// </summary>
    private OverlapMomentChange ChangeRefinement(
        long sessionId, long momentId, OverlapRefinementState target, CancellationToken cancellationToken)
    {
        // Drives the refinement state machine for the main utterance. The utterance text is
        // swapped in and out, and the text it had before is kept in `main_original_text`.
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        var moment = ReadMomentForSave(connection, transaction, sessionId, momentId) ?? throw MomentNotFound(sessionId, momentId);
        OverlapRefinementState current;
        string? refined, original;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT main_refined_state, main_refined_text, main_original_text FROM overlap_moments WHERE id = $id";
            command.Parameters.AddWithValue("$id", momentId);
            using var reader = command.ExecuteReader();
            // The moment row exists here, since `ReadMomentForSave` found it in the same
            // transaction.
            reader.Read();
            current = OverlapRows.RefinedStateFromColumn(reader.GetString(0));
            refined = reader.IsDBNull(1) ? null : reader.GetString(1);
            original = reader.IsDBNull(2) ? null : reader.GetString(2);
        }
        // Apply and dismiss are allowed only from `Suggested` with refined text present. Revert is
        // allowed only from `Applied` with the earlier text saved. Any other target is refused.
        var allowed = target switch
        {
            OverlapRefinementState.Applied or OverlapRefinementState.Dismissed => current == OverlapRefinementState.Suggested && refined is not null,
            OverlapRefinementState.Reverted => current == OverlapRefinementState.Applied && original is not null,
            _ => false,
        };
        if (!allowed)
            throw InvalidMomentAction(momentId);
        // For example, the utterance reads "B" and the suggestion is "A". Apply stores "B" as the
        // original and writes "A" into the utterance. A later revert writes "B" back.
        if (target == OverlapRefinementState.Applied)
        {
            original = moment.UtteranceText;
            WriteUtteranceText(connection, transaction, moment.UtteranceId, refined!);
        }
        else if (target == OverlapRefinementState.Reverted)
        {
            WriteUtteranceText(connection, transaction, moment.UtteranceId, original!);
        }
        // `original` is written on every path. Dismiss writes back the value just read, and revert
        // keeps it as it was.
        Execute(connection, transaction,
            "UPDATE overlap_moments SET main_refined_state = $state, main_original_text = $original, revision = revision + 1 WHERE id = $id",
            ("$state", OverlapRows.RefinedStateToColumn(target)), ("$original", original), ("$id", momentId));
        // State and revision are re-read after the update, so the caller gets the values as
        // committed.
        var (state, _, _, revision) = ReadMoment(connection, transaction, sessionId, momentId);
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: уточнение основной реплики {From} → {To}",
            momentId, sessionId, OverlapRows.RefinedStateToColumn(current), OverlapRows.RefinedStateToColumn(target));
        return new OverlapMomentChange(sessionId, momentId, state, revision);
    }

    /// <summary>
    /// Scoped to the session, so a speaker id from another session counts as absent.
    /// </summary>
    private static bool SpeakerExists(SqliteConnection connection, SqliteTransaction transaction, long sessionId, long speakerId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM speakers WHERE id = $id AND session_id = $session";
        command.Parameters.AddWithValue("$id", speakerId);
        command.Parameters.AddWithValue("$session", sessionId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// This is a request error carrying the session and moment ids.
    /// </summary>
    private SessionStoreException MomentNotFound(long sessionId, long momentId) => StoreErrors.CreateRequest(
        StoreErrorCode.OverlapNotFound, DatabasePath, $"В сессии #{sessionId} нет спорного момента #{momentId}.");

    /// <summary>
    /// The message is the same for every refused action. It does not name the moment's current
    /// state.
    /// </summary>
    private SessionStoreException InvalidMomentAction(long momentId) => StoreErrors.CreateRequest(
        StoreErrorCode.OverlapInvalidState, DatabasePath, $"Для момента #{momentId} это действие сейчас недоступно.");

    /// <summary>Отклоняет готовый второй голос момента: фрагмент скрывается и уходит из поиска.</summary>
    /// <exception cref="SessionStoreException">Сессии или момента нет, либо момент не в состоянии «готово».</exception>
    private OverlapMomentChange RejectSecondVoice(long sessionId, long momentId, CancellationToken cancellationToken)
    {
        // Here the transaction is opened with the default `BeginTransaction()`, unlike the other
        // actions in this file, which pass `deferred: false`.
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        var (current, orphan, _, revision) = ReadMoment(connection, transaction, sessionId, momentId);
        // Only a finished second voice that still belongs to its utterance (not orphaned) can be
        // rejected. The error names the current state.
        if (orphan || current != OverlapMomentState.Done)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapInvalidState,
                DatabasePath,
                $"Для момента #{momentId} это действие недоступно в состоянии «{OverlapRows.StateToColumn(current)}».");
        }

        Execute(connection, transaction,
            "UPDATE overlap_moments SET state = $state, revision = revision + 1 WHERE id = $id",
            ("$state", OverlapRows.StateToColumn(OverlapMomentState.Rejected)), ("$id", momentId));
        // A null text removes the fragment from the search index, so a rejected voice can no
        // longer be found.
        WriteSearchRow(connection, transaction, momentId, null);
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: второй голос отклонён",
            momentId, sessionId);
        // The revision read before the update plus one matches the increment made in the SQL.
        return new OverlapMomentChange(sessionId, momentId, OverlapMomentState.Rejected, revision + 1);
    }

    /// <summary>
    /// Заменяет текст готового второго голоса, если он не изменился с момента, когда его видел
    /// пользователь (<paramref name="expectedText"/>). Текст, равный распознанному, снимает правку.
    /// </summary>
    /// <exception cref="SessionStoreException">
    /// Сессии или момента нет, момент не в состоянии «готово» или его текст уже изменён.
    /// </exception>
    private SecondVoiceEditOutcome ChangeSecondVoiceText(
        long sessionId, long momentId, string? text, string? expectedText, CancellationToken cancellationToken)
    {
        // Used both for editing and for reverting. A null `text` means revert, and a null
        // `expectedText` skips the conflict check.
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        var (current, orphan, voiceText, revision) = ReadMoment(connection, transaction, sessionId, momentId);
        // Editing requires a non-orphaned moment in `Done` with second-voice text present. The
        // error shows the current state.
        if (orphan || current != OverlapMomentState.Done || voiceText is null)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapInvalidState,
                DatabasePath,
                $"Текст второго голоса момента #{momentId} нельзя править в состоянии «{OverlapRows.StateToColumn(current)}».");
        }

        // This is an optimistic check. If the stored text differs from what the user saw,
        // ordinally, the edit is refused with `Conflict` so another change is not overwritten.
        if (expectedText is not null && !string.Equals(voiceText, expectedText, StringComparison.Ordinal))
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.Conflict,
                DatabasePath,
                $"Текст второго голоса момента #{momentId} уже изменён: обновите протокол и повторите правку.");
        }

        string? recognized;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT voice_recognized_text FROM overlap_moments WHERE id = $id";
            command.Parameters.AddWithValue("$id", momentId);
            // The recognized text is NULL in the column until one exists, and then `as string`
            // gives null.
            recognized = command.ExecuteScalar() as string;
        }

        // Без текста второй голос возвращается к распознанному.
        text ??= recognized ?? voiceText;
        // The edit counts as reverted when the new text equals the recognized one. For example,
        // with "hello" recognized, saving "hello" clears `voice_edited_at_ms`, while "hello!"
        // stamps the current UTC milliseconds.
        var reverted = string.Equals(text, recognized, StringComparison.Ordinal);
        Execute(connection, transaction,
            "UPDATE overlap_moments SET voice_text = $text, voice_edited_at_ms = $edited, revision = revision + 1 WHERE id = $id",
            ("$text", text),
            ("$edited", reverted ? null : TimeProvider.GetUtcNow().ToUnixTimeMilliseconds()),
            ("$id", momentId));
        // The search index is rewritten with the saved text, so search finds the edited words.
        WriteSearchRow(connection, transaction, momentId, text);
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: текст второго голоса {Action}",
            momentId, sessionId, reverted ? "возвращён к распознанному" : "исправлен");
        // The returned text is the one actually stored, which after a revert is the recognized
        // text.
        return new SecondVoiceEditOutcome(
            sessionId,
            momentId,
            reverted ? UtteranceEditStatus.Reverted : UtteranceEditStatus.Saved,
            text,
            revision + 1);
    }
}
