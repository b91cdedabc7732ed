using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Remaining time for the whole queue. Before anything has been measured it is
/// the prior, two real-time seconds per audio second; after each moment the
/// estimate follows the average of what this machine has actually needed.
/// </summary>
public static class OverlapEta
{
    public const double PriorRate = 2.0;

    public static readonly TimeSpan PriorStartup = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan PriorCap = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan PerMoment = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The estimate before anything has been measured: each moment's audio,
    /// capped at ten seconds, at the prior rate, plus a fixed startup time.
    /// </summary>
    public static TimeSpan Prior(IReadOnlyList<TimeSpan> mainDurations)
    {
        ArgumentNullException.ThrowIfNull(mainDurations);
        // Negative lengths count as zero and long ones as ten seconds: 4 s and 25 s give 14 s,
        // times 2 plus 10 gives 38 s.
        double total = mainDurations.Sum(duration =>
            Math.Min(Math.Max(duration.TotalSeconds, 0), PriorCap.TotalSeconds));
        return PriorStartup + TimeSpan.FromSeconds(PriorRate * total);
    }

    /// <summary>
    /// No estimate while nothing has been measured or the measured moments have
    /// no audio to weigh.
    /// </summary>
    public static TimeSpan? Remaining(
        IReadOnlyList<(TimeSpan Audio, TimeSpan Milliseconds)> done,
        IReadOnlyList<TimeSpan> pendingAudio)
    {
        ArgumentNullException.ThrowIfNull(done);
        ArgumentNullException.ThrowIfNull(pendingAudio);

        double measured = done.Sum(item => item.Audio.TotalSeconds);
        // The measured-audio check keeps the rate below from dividing by zero.
        if (done.Count == 0 || measured <= 0)
        {
            return null;
        }
        // Measured time per audio second, applied to pending audio, plus one second per pending
        // moment: 10 s done in 15 s and 20 s over 2 moments gives 32 s.
        double remaining = done.Sum(item => item.Milliseconds.TotalSeconds) / measured
            * pendingAudio.Sum(item => item.TotalSeconds)
            + PerMoment.TotalSeconds * pendingAudio.Count;
        return TimeSpan.FromSeconds(remaining);
    }

    public static string Text(TimeSpan remaining, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        if (remaining < TimeSpan.FromSeconds(60))
        {
            return UiText.Get("Overlaps_Remaining_LessMinute", culture);
        }
        // Rounds to the nearest minute, so 90 s shows as 2.
        long minutes = (long)Math.Floor(remaining.TotalSeconds / 60 + 0.5);
        return UiText.Format("Overlaps_Remaining_Minutes", culture, minutes);
    }
}
