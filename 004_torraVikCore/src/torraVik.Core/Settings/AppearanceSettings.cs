namespace torraVik.Core.Settings;

/// <summary>
/// Настройки внешнего вида.
/// </summary>
public sealed record AppearanceSettings
{
}
