/*
 * Checks when a support banner the user hid comes back. `HideUntil` gives the return time, and
 * `Evaluate` reports whether the banner is still hidden, along with a corrected stamp when the
 * stored one lies too far ahead.
 */
using torraVik.Core.Support;

namespace torraVik.Tests.Core.Support;

// Когда скрытый пользователем баннер поддержки возвращается.
public sealed class SupportBannerScheduleTests
{
    /// <summary>
    /// The instant has half a second and a +03:00 offset, so the expected value shows both the UTC
    /// conversion and the rounding.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 10, 5, 9, 30, 15, 500, TimeSpan.FromHours(3));

    [Fact]
    public void HiddenBannerReturnsAfterThePeriodAndAFarStampIsPulledBack()
    {
        // The test expects 30 days later in UTC, with the fraction of a second dropped: 09:30:15.5
        // at +03:00 becomes 06:30:15 UTC.
        var until = SupportBannerSchedule.HideUntil(Now);
        Assert.Equal(new DateTimeOffset(2026, 11, 4, 6, 30, 15, TimeSpan.Zero), until);

        // With no stamp, the banner is shown and nothing is corrected.
        Assert.Equal(new SupportBannerHide(false, null), SupportBannerSchedule.Evaluate(null, Now));
        // After 29 days the banner is still hidden.
        Assert.Equal(new SupportBannerHide(true, null), SupportBannerSchedule.Evaluate(until, Now.AddDays(29)));
        // At the stamp itself the banner is shown again, so the hide ends at that instant.
        Assert.Equal(new SupportBannerHide(false, null), SupportBannerSchedule.Evaluate(until, until));
        // Часы ушли назад: срок дальше полного периода укорачивается до него.
        Assert.Equal(new SupportBannerHide(true, until), SupportBannerSchedule.Evaluate(until.AddYears(1), Now));
    }
}
