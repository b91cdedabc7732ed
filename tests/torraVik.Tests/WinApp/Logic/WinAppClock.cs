namespace torraVik.Tests.WinApp.Logic;

/// <summary>Часы с заданным «сейчас» в поясе +03:00: полосы дат и периоды не зависят от машины.</summary>
internal sealed class WinAppClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// A fixed +03:00 zone with no daylight-saving rules keeps local midnight the same on every
    /// machine.
    /// </summary>
    private static readonly TimeZoneInfo Moscow = TimeZoneInfo.CreateCustomTimeZone("test+3", TimeSpan.FromHours(3), "test+3", "test+3");

    public override DateTimeOffset GetUtcNow() => now.ToUniversalTime();

    public override TimeZoneInfo LocalTimeZone => Moscow;
}
