using System;

namespace torraVik.Core.Support;

/// <summary>
/// Schedule for when the support banner should come back after being postponed by the user.
/// </summary>
public static class SupportBannerSchedule
{
    /// <summary>How long "Not now" hides the banner before it is shown again.</summary>
    public static readonly TimeSpan HidePeriod = TimeSpan.FromDays(30);

    /// <summary>The instant, at second resolution, at which a banner hidden at <paramref name="now"/> comes back.</summary>
    public static DateTimeOffset HideUntil(DateTimeOffset now)
    {
        var until = now.ToUniversalTime() + HidePeriod;
        return new DateTimeOffset(until.Ticks - (until.Ticks % TimeSpan.TicksPerSecond), TimeSpan.Zero);
    }

    /// <summary>Evaluates what the app should do at <paramref name="now"/> given the stored postponement.</summary>
    public static SupportBannerHide Evaluate(DateTimeOffset? hiddenUntil, DateTimeOffset now)
    {
        if (hiddenUntil is not { } until || now >= until)
        {
            return new SupportBannerHide(false, null);
        }

        var expected = HideUntil(now);
        return until > expected ? new(true, expected) : new(true, null);
    }
}
