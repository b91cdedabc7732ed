using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>Ручные правки протокола: текст реплики, возврат к распознанному и имя говорящего.</summary>
public sealed partial class SessionStore
{
    /// <summary>
    /// Заменяет текст реплики с номером <paramref name="sequence"/>, если он не изменился с момента, когда его
    /// видел пользователь (<paramref name="expectedText"/>). Текст, равный распознанному, снимает правку.
    /// </summary>
    /// <exception cref="ArgumentException">Текст пуст или слишком длинный.</exception>
    /// <exception cref="SessionStoreException">
    /// Сессии или реплики нет, сессия записывается или размечается, либо текст реплики уже изменён.
    /// </exception>
    public Task<UtteranceEditOutcome> EditUtteranceAsync(
        long sessionId, long sequence, string text, string expectedText, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(expectedText);
        if (!TranscriptEditRules.TryNormalizeUtteranceText(text, out var normalized, out var failure))
            throw new ArgumentException(failure, nameof(text));

        return RunAsync(
            () => ChangeUtteranceText(sessionId, sequence, normalized, expectedText, cancellationToken),
            cancellationToken);
    }

    /// <summary>Возвращает реплике распознанный текст и снимает отметку правки.</summary>
    /// <exception cref="SessionStoreException">Сессии или реплики нет, сессия записывается или размечается.</exception>
    public Task<UtteranceEditOutcome> RevertUtteranceAsync(
        long sessionId, long sequence, CancellationToken cancellationToken)
        => RunAsync(() => ChangeUtteranceText(sessionId, sequence, null, null, cancellationToken), cancellationToken);

    /// <summary>
    /// Записывает имя говорящего; <see langword="null"/> возвращает имя по умолчанию.
    /// </summary>
    /// <exception cref="ArgumentException">Имя пусто или длиннее допустимого.</exception>
    /// <exception cref="SessionStoreException">Сессии или говорящего нет, сессия записывается или размечается.</exception>
    public Task<StoredSpeaker> RenameSpeakerAsync(
        long sessionId, long speakerId, string? name, CancellationToken cancellationToken)
    {
        string? normalized = null;
        if (name is not null && !TranscriptEditRules.TryNormalizeSpeakerName(name, out normalized, out var failure))
            throw new ArgumentException(failure, nameof(name));

        return RunAsync(() => RenameSpeaker(sessionId, speakerId, normalized, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Меняет текст реплики в одной транзакции с проверкой занятости сессии и переписывает её запись в
    /// индексе поиска. <paramref name="text"/> = <see langword="null"/> — возврат к распознанному тексту.
    /// </summary>
    private UtteranceEditOutcome ChangeUtteranceText(
        long sessionId, long sequence, string? text, string? expectedText, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        EnsureIdleForManualEdit(connection, transaction, sessionId);

        long id;
        string current;
        string recognized;
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT id, text, coalesce(recognized_text, text) FROM utterances WHERE session_id = $session AND seq = $seq";
            select.Parameters.AddWithValue("$session", sessionId);
            select.Parameters.AddWithValue("$seq", sequence);
            using var reader = select.ExecuteReader();
            if (!reader.Read())
            {
                throw StoreErrors.CreateRequest(
                    StoreErrorCode.UtteranceNotFound,
                    DatabasePath,
                    $"В сессии #{sessionId} нет реплики №{sequence}.");
            }

            (id, current, recognized) = (reader.GetInt64(0), reader.GetString(1), reader.GetString(2));
        }

        if (expectedText is not null && !string.Equals(current, expectedText, StringComparison.Ordinal))
        {
            throw StoreErrors.CreateRequest(
                StoreErrorCode.Conflict,
                DatabasePath,
                $"Текст реплики №{sequence} сессии #{sessionId} уже изменён: обновите протокол и повторите правку.");
        }

        var reverted = text is null || string.Equals(text, recognized, StringComparison.Ordinal);
        var saved = reverted ? recognized : text!;
        Execute(connection, transaction,
            "UPDATE utterances SET text = $text, recognized_text = $recognized, edited_at_ms = $edited WHERE id = $id",
            ("$text", saved),
            ("$recognized", reverted ? null : recognized),
            ("$edited", reverted ? null : TimeProvider.GetUtcNow().ToUnixTimeMilliseconds()),
            ("$id", id));
        Execute(connection, transaction, "DELETE FROM utterance_search WHERE rowid = $id", ("$id", id));
        Execute(connection, transaction, "INSERT INTO utterance_search (rowid, terms) VALUES ($id, $terms)",
            ("$id", id), ("$terms", SearchText.Normalize(saved)));

        StoredUtterance utterance;
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = $"SELECT {UtteranceColumns} FROM utterances WHERE id = $id";
            select.Parameters.AddWithValue("$id", id);
            using var reader = select.ExecuteReader();
            reader.Read();
            utterance = MapUtterance(reader);
        }

        transaction.Commit();
        _logger.LogInformation(
            "Реплика №{Sequence} сессии #{SessionId}: текст {Action}",
            sequence, sessionId, reverted ? "возвращён к распознанному" : "исправлен");
        return new UtteranceEditOutcome(
            sessionId, reverted ? UtteranceEditStatus.Reverted : UtteranceEditStatus.Saved, utterance);
    }

    private StoredSpeaker RenameSpeaker(long sessionId, long speakerId, string? name, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        EnsureIdleForManualEdit(connection, transaction, sessionId);
        var speaker = FindSpeaker(SpeakerRows.Read(connection, transaction, sessionId), speakerId, sessionId);
        Execute(connection, transaction, "UPDATE speakers SET display_name = $name WHERE id = $id",
            ("$name", name), ("$id", speakerId));
        transaction.Commit();
        _logger.LogInformation(
            "Говорящий {SpeakerId} сессии #{SessionId}: имя {Action}",
            speakerId, sessionId, name is null ? "сброшено" : "записано");
        return speaker with { DisplayName = name };
    }
}
