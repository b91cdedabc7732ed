namespace torraVik.Core.Settings;

/// <summary>
/// Настройки поддержки.
/// </summary>
public sealed record SupportSettings
{
}
