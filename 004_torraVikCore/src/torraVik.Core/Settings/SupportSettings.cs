namespace torraVik.Core.Settings;

/// <summary>
/// Настройки поддержки.
/// </summary>
public sealed record SupportSettings
{
    /// <summary>До какого момента скрыт баннер поддержки; <c>null</c> — не скрыт.</summary>
    public DateTimeOffset? BannerHiddenUntil { get; init; }
}
