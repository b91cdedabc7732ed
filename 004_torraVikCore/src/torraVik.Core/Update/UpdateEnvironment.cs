namespace torraVik.Core.Update;

/// <summary>
/// Окружение решений об обновлении: установленная версия, трек, способ установки, язык MSI,
/// версия лицензионного соглашения текущей сборки и текущее время.
/// </summary>
public sealed record UpdateEnvironment(
    ProductVersion Installed,
    UpdateChannel Channel,
    UpdateTarget Target,
    string? MsiCulture,
    string EulaVersion,
    DateTimeOffset Now);
