namespace torraVik.Core.Update;

/// <summary>
/// Итог одной проверки обновлений: принятый манифест (или <see langword="null"/>), причина неудачи,
/// имя источника, давшего манифест, и отказы всех опрошенных источников.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateManifest? Manifest,
    CheckFailure Failure,
    string? Source,
    IReadOnlyList<SourceFailure> Failures);
