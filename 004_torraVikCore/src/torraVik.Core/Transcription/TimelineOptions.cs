/*
 * Holds immutable timing settings for the timeline, each with a default. Being an init-only
 * record, callers override single values with an object initializer or a with-expression, and
 * equal settings compare equal.
 */
namespace torraVik.Core.Transcription;

/// <summary>
/// Tunables of the single-clock discontinuity timeline.
/// </summary>
public sealed record TimelineOptions {
    public TimeSpan GapTolerance { get; init; } = TimeSpan.FromMilliseconds(20);

    public TimeSpan OverlapTolerance { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan MaxSilenceFill { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan IdleThreshold { get; init; } = TimeSpan.FromMilliseconds(200);

    public TimeSpan IdleLag { get; init; } = TimeSpan.FromMilliseconds(100);

    public TimeSpan IdleTimerPeriod { get; init; } = TimeSpan.FromMilliseconds(100);
}
