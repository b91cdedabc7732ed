namespace torraVik.Core.Settings;

/// <summary>
/// Настройки окон.
/// </summary>
public sealed record WindowSettings
{
}
