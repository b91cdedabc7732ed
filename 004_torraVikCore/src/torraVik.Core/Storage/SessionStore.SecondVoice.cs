using torraVik.Core.Audio;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>Отказ от второго голоса и правка его текста.</summary>
public sealed partial class SessionStore
{
    /// <summary>Отклоняет готовый второй голос момента: фрагмент скрывается и уходит из поиска.</summary>
    /// <exception cref="SessionStoreException">Сессии или момента нет, либо момент не в состоянии «готово».</exception>
    private OverlapMomentChange RejectSecondVoice(long sessionId, long momentId, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction();
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        var (current, orphan, _, revision) = ReadMoment(connection, transaction, sessionId, momentId);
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
        WriteSearchRow(connection, transaction, momentId, null);
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: второй голос отклонён",
            momentId, sessionId);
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
        long sessionId, long momentId, string text, string expectedText, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        ReadGuard(connection, transaction, sessionId, AudioChannelKind.Loopback);
        var (current, orphan, voiceText, revision) = ReadMoment(connection, transaction, sessionId, momentId);
        if (orphan || current != OverlapMomentState.Done || voiceText is null)
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.OverlapInvalidState,
                DatabasePath,
                $"Текст второго голоса момента #{momentId} нельзя править в состоянии «{OverlapRows.StateToColumn(current)}».");
        }

        if (!string.Equals(voiceText, expectedText, StringComparison.Ordinal))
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
            recognized = command.ExecuteScalar() as string;
        }

        var reverted = string.Equals(text, recognized, StringComparison.Ordinal);
        Execute(connection, transaction,
            "UPDATE overlap_moments SET voice_text = $text, voice_edited_at_ms = $edited, revision = revision + 1 WHERE id = $id",
            ("$text", text),
            ("$edited", reverted ? null : TimeProvider.GetUtcNow().ToUnixTimeMilliseconds()),
            ("$id", momentId));
        WriteSearchRow(connection, transaction, momentId, text);
        transaction.Commit();
        _logger.LogInformation(
            "Момент #{MomentId} сессии #{SessionId}: текст второго голоса {Action}",
            momentId, sessionId, reverted ? "возвращён к распознанному" : "исправлен");
        return new SecondVoiceEditOutcome(
            sessionId,
            momentId,
            reverted ? UtteranceEditStatus.Reverted : UtteranceEditStatus.Saved,
            text,
            revision + 1);
    }
}
