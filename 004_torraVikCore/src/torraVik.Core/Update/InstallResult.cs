namespace torraVik.Core.Update;

/// <summary>
/// Результат одной попытки установки — файл <c>install-result.json</c>,
/// по которому проверяется, что обновление действительно началось и чем завершилось.
/// <see cref="MsiExitCode"/> равен <c>null</c>, когда кода выхода нет.
/// </summary>
public sealed record InstallResult(
    ProductVersion TargetVersion,
    InstallMode Mode,
    UpdaterOutcome Outcome,
    int? MsiExitCode,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt)
{
    /// <summary>Формат файла.</summary>
    public const int CurrentFormat = 1;
}
