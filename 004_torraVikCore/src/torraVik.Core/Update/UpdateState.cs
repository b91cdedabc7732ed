/*
 * Keeps the stored update state as records with init-only properties, so changing the state means
 * making a copy with a with-expression. UpdateState holds check times, an optional notice and at
 * most one PendingUpdate. PendingUpdate pairs the chosen file's identity, size and hash with
 * progress flags and an InstallFailure.
 */
using System;

namespace torraVik.Core.Update;

/// <summary>
/// Сохраняемое состояние обновлений (<c>updates.json</c>).
/// <c>LastAcceptedPublished</c> — дата публикации последнего принятого
/// релиза.
/// </summary>
public sealed record UpdateState
{
    public const int CurrentFormat = 1;

    public DateTimeOffset? LastSuccessfulCheck { get; init; }
    public DateTimeOffset? LastAcceptedPublished { get; init; }
    public PendingUpdate? Pending { get; init; }

    /// <summary>Уведомление для пользователя.</summary>
    public UpdateNotice? Notice { get; init; }
}

/// <summary>
/// Активная попытка обновления. <c>Downloaded</c> — файл скачан.
/// </summary>
public sealed record PendingUpdate(
    ProductVersion Version, UpdateChannel Channel, string Culture,
    string FileName, long Size, string Sha256, long InstalledSize,
    DateTimeOffset Published,
    string EulaVersion, string NotesRu, string NotesEn)
{
    public bool Answered { get; init; }
    public bool Downloaded { get; init; }
    public int FailedAttempts { get; init; }
    public InstallFailure? LastFailure { get; init; }
    public DateTimeOffset? InstallLaunchedAt { get; init; }
    public InstallMode? InstallLaunchedMode { get; init; }
    public bool RebootRequired { get; init; }
}

/// <summary>
/// MsiExitCode is nullable, so a failure can be recorded without an exit code.
/// </summary>
public sealed record InstallFailure(
    InstallFailureKind Kind, int? MsiExitCode, DateTimeOffset At);
