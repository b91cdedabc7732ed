/*
 * Derives a recorder's start, stop and release timeouts from its buffer length, with fixed
 * minimums, plus guard and poll interval settings that have defaults.
 */
namespace torraVik.Windows.Audio;

internal readonly record struct RecorderTimeouts(TimeSpan Start, TimeSpan Stop, TimeSpan Release)
{
    private static readonly TimeSpan MinStart = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MinStop = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MinRelease = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StopMargin = TimeSpan.FromMilliseconds(500);

    public TimeSpan GuardLimit { get; init; } = TimeSpan.FromMinutes(10);

    public TimeSpan GuardPollInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    public TimeSpan GaveUpPollInterval { get; init; } = TimeSpan.FromSeconds(2);

    public static RecorderTimeouts For(int bufferMilliseconds)
    {
        // Stop allows three buffers plus 500 ms, at least 2 s, and release is the larger of stop
        // and 5 s. For example, 100 ms gives 0.8 s, raised to 2 s stop and 5 s release, while 2000
        // ms gives 6.5 s for both.
        var stop = TimeSpan.FromMilliseconds(3.0 * bufferMilliseconds) + StopMargin;
        if (stop < MinStop)
        {
            stop = MinStop;
        }

        return new RecorderTimeouts(MinStart, stop, stop > MinRelease ? stop : MinRelease);
    }
}
