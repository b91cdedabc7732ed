/*
 * Tracks whether the home-page support banner is hidden and opens the support page. The only
 * persisted state is the banner's hide deadline in the shared settings. IsBannerHiddenAsync reads
 * that deadline and may write back a normalized value, and HideBannerAsync overwrites it.
 * OpenPageAsync calls HideBannerAsync first when the request comes from the banner, then passes
 * the address to the injected opener.
 */
using torraVik.Core.Settings;
using torraVik.Core.Support;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Состояние и переход поддержки. Помнит в параметрах только срок скрытия баннера.
/// </summary>
public sealed class SupportService
{
    private readonly SettingsService _settings;
    private readonly IExternalPageOpener _opener;
    private readonly TimeProvider _time;
    private readonly ILogger<SupportService> _logger;

    public SupportService(SettingsService settings, IExternalPageOpener opener, TimeProvider timeProvider, ILogger<SupportService> logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _settings = settings;
        _opener = opener;
        _time = timeProvider;
        _logger = logger;
    }

    /// <summary>Адрес страницы поддержки.</summary>
    public string Address => "https://pay.cloudtips.ru/p/00000000";

    /// <summary>Скрыт ли баннер на главной.</summary>
    public async Task<bool> IsBannerHiddenAsync(CancellationToken cancellationToken = default)
    {
        DateTimeOffset? stored = _settings.Current.Support.BannerHiddenUntil;
        // The schedule decides from the stored deadline and the current UTC time, and it may also
        // return a normalized deadline to persist.
        var hide = SupportBannerSchedule.Evaluate(stored, _time.GetUtcNow());
        if (hide.Normalized is { } normalized)
        {
            // Сохраненное значение обновляется, только если его не изменили между чтением и записью.
            await _settings.UpdateAsync(current => current.Support.BannerHiddenUntil == stored
                ? current with { Support = current.Support with { BannerHiddenUntil = normalized } }
                : current, cancellationToken).ConfigureAwait(false);
        }

        // The answer comes from the value read above, not from whatever the conditional write
        // ended up storing.
        return hide.Hidden;
    }

    /// <summary>Скрывает баннер до срока, заданного расписанием.</summary>
    public Task HideBannerAsync(CancellationToken cancellationToken = default)
    {
        DateTimeOffset until = SupportBannerSchedule.HideUntil(_time.GetUtcNow());
        return _settings.UpdateAsync(
            current => current with { Support = current.Support with { BannerHiddenUntil = until } },
            cancellationToken);
    }

    /// <summary>Переход к странице поддержки; при переходе из баннера баннер скрывается.</summary>
    public async Task<ExternalPageOpenResult> OpenPageAsync(SupportPlace place, CancellationToken cancellationToken = default)
    {
        if (place is SupportPlace.Banner)
        {
            // This call is awaited before the page is opened, so a failed settings write stops the
            // page from opening.
            await HideBannerAsync(cancellationToken).ConfigureAwait(false);
        }

        // Open runs on a pool thread so that a slow launch does not hold the calling thread.
        ExternalPageOpenResult result = await Task.Run(() => _opener.Open(Address)).ConfigureAwait(false);
        if (!result.Opened)
        {
            // Only the error type is logged, and the result is returned whether or not the page
            // opened.
            _logger.LogWarning("Поддержка: браузер не открыт ({ErrorType})", result.ErrorType);
        }

        return result;
    }
}
