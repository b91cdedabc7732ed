using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>Ручная правка названия созвона.</summary>
public sealed partial class SessionStore
{
    /// <summary>
    /// Записывает название созвона; пустое или <see langword="null"/> снимает его, и созвон снова называется
    /// по умолчанию. Возвращает сохранённое (нормализованное) название.
    /// </summary>
    /// <exception cref="ArgumentException">Название длиннее допустимого.</exception>
    /// <exception cref="SessionStoreException">Сессии нет, сессия записывается или размечается.</exception>
    public Task<string?> RenameSessionAsync(long sessionId, string? title, CancellationToken cancellationToken)
    {
        if (!TranscriptEditRules.TryNormalizeSessionTitle(title, out var normalized, out var failure, out _))
            throw new ArgumentException(failure, nameof(title));

        return RunAsync(() => RenameSession(sessionId, normalized, cancellationToken), cancellationToken);
    }

    /// <summary>Меняет название в одной транзакции с проверкой занятости сессии.</summary>
    private string? RenameSession(long sessionId, string? title, CancellationToken cancellationToken)
    {
        using var connection = OpenConnection();
        cancellationToken.ThrowIfCancellationRequested();
        using var transaction = connection.BeginTransaction(deferred: false);
        EnsureIdleForManualEdit(connection, transaction, sessionId);
        Execute(connection, transaction, "UPDATE sessions SET title = $title WHERE id = $id",
            ("$title", title), ("$id", sessionId));
        transaction.Commit();
        _logger.LogInformation(
            "Сессия #{SessionId}: название {Action}", sessionId, title is null ? "снято" : "записано");
        return title;
    }
}
