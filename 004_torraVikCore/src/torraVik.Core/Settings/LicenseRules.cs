using System.Text.RegularExpressions;

namespace torraVik.Core.Settings;

/// <summary>Правила лицензионного соглашения.</summary>
public static partial class LicenseRules
{
    /// <summary>
    /// Версия соглашения — год и месяц выпуска с необязательной меткой: <c>2026.10</c>, <c>2026.10-beta1</c>.
    /// </summary>
    public static bool IsValidEulaVersion(string? version) =>
        version is { Length: <= 32 } && EulaVersionPattern().IsMatch(version);

    // \z вместо $: завершающий перевод строки не допускается.
    [GeneratedRegex(@"^[0-9]{4}\.(0?[1-9]|1[0-2])(-[a-z0-9]+)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex EulaVersionPattern();
}
