namespace torraVik.Core.Support;

/// <summary>
/// Состояние скрытия напоминания о поддержке: признак скрытия и отметка времени.
/// </summary>
public sealed record SupportBannerHide(bool Hidden, DateTimeOffset? Normalized);
