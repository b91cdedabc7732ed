namespace torraVik.WinApp.Logic;

/// <summary>
/// Decides whether a screen reader should be allowed to hear a notification now.
///
/// <para>
/// Announcing every notification while a long meeting runs turns a shadow that stays out of the
/// way into a background stream of speech. So the caller asks whether enough time has passed
/// since the last announcement and only reports what the policy finds.
/// </para>
///
/// <para>
/// Time comes from the injected <see cref="TimeProvider"/> rather than from the process clock
/// directly.
/// </para>
/// </summary>
public sealed class AnnouncementThrottle(TimeProvider timeProvider)
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private long _lastTimestamp;
    /// <summary>
    /// This flag keeps "never announced" apart from a zero timestamp, so the first call always
    /// succeeds.
    /// </summary>
    private bool _announced;

    /// <summary>
    /// <c>true</c> when the caller should announce. Recording the attempt is part of asking:
    /// a denied announcement must not be retried in a tight loop, it has to wait its turn again.
    /// </summary>
    public bool TryAnnounce()
    {
        // Exactly Interval elapsed is enough to announce again.
        if (_announced && timeProvider.GetElapsedTime(_lastTimestamp) < Interval)
        {
            return false;
        }

        _announced = true;
        _lastTimestamp = timeProvider.GetTimestamp();
        return true;
    }
}
