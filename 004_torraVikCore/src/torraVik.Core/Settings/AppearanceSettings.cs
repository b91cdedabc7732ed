namespace torraVik.Core.Settings;

/// <summary>
/// Настройки внешнего вида.
/// </summary>
public sealed record AppearanceSettings
{
    /// <summary>Тема оформления.</summary>
    public ThemeChoice Theme { get; init; } = ThemeChoice.Follow;

    /// <summary>Язык интерфейса.</summary>
    public LanguageChoice Language { get; init; } = LanguageChoice.Follow;
}
