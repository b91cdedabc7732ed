/*
 * Adds up speaking time under a lock. Remote time counts as others, and any other role counts as
 * mine. Percent turns both totals into whole percentages that add up to 100.
 */
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>Доли речи в разговоре: моя сторона (я и голоса у микрофона) и собеседники.</summary>
public sealed class SpeechShares
{
    private readonly object _sync = new();
    private TimeSpan _me;
    private TimeSpan _others;

    public void Add(SpeakerRole role, TimeSpan duration)
    {
        // Zero and negative durations are ignored, so the totals never decrease.
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        lock (_sync)
        {
            if (role == SpeakerRole.Remote)
            {
                _others += duration;
            }
            else
            {
                _me += duration;
            }
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _me = TimeSpan.Zero;
            _others = TimeSpan.Zero;
        }
    }

    /// <summary>Проценты (в сумме 100); пока никто не говорил — null.</summary>
    public (int Me, int Others)? Percent
    {
        get
        {
            lock (_sync)
            {
                var total = _me + _others;
                if (total <= TimeSpan.Zero)
                {
                    return null;
                }

                // The others' share is 100 minus mine, so the sum is exactly 100. For 1 s mine and
                // 2 s others, 33.3 rounds to 33 and others get 67; for 1 s of 8, 12.5 rounds away
                // from zero to 13.
                var me = (int)Math.Round(100.0 * _me.Ticks / total.Ticks, MidpointRounding.AwayFromZero);
                return (me, 100 - me);
            }
        }
    }
}
