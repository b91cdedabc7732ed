/*
 * Checks RetryPacer. Open retries step through the backoff list and then stay at its last entry
 * until Reset. After an unexpected stop, a life at least as long as the threshold restarts after
 * the debounce, while repeated short lives step through the backoff.
 */
using torraVik.Windows.Audio;

namespace torraVik.Tests.Windows.Audio;

public sealed class RetryPacerTests
{
    private static readonly TimeSpan[] Backoff = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5)];

    [Fact]
    public void Open_retries_grow_and_repeat_the_last_delay_until_reset()
    {
        var pacer = new RetryPacer(Backoff, TimeSpan.FromSeconds(5));
        // The delays run 1, 2 and 5, then 5 again because the list is exhausted.
        Assert.Equal([1, 2, 5, 5], Enumerable.Range(0, 4).Select(_ => pacer.NextOpenRetry().TotalSeconds));
        pacer.Reset();
        Assert.Equal(TimeSpan.FromSeconds(1), pacer.NextOpenRetry());
    }

    [Fact]
    public void Unexpected_stop_after_a_stable_life_restarts_after_the_debounce_and_a_short_life_backs_off()
    {
        var pacer = new RetryPacer(Backoff, TimeSpan.FromSeconds(5));
        var debounce = TimeSpan.FromSeconds(1.5);
        // The first short life (1 s, under the 5 s threshold) still gets the debounce; only
        // repeated short lives move to 2 s and then 5 s.
        Assert.Equal(debounce, pacer.DelayAfterUnexpectedStop(TimeSpan.FromSeconds(1), debounce));
        Assert.Equal(TimeSpan.FromSeconds(2), pacer.DelayAfterUnexpectedStop(TimeSpan.FromSeconds(1), debounce));
        Assert.Equal(TimeSpan.FromSeconds(5), pacer.DelayAfterUnexpectedStop(TimeSpan.FromSeconds(1), debounce));
        // A 5 s life equals the threshold and counts as stable: the debounce is returned and
        // Failures goes back to 0.
        Assert.Equal(debounce, pacer.DelayAfterUnexpectedStop(TimeSpan.FromSeconds(5), debounce));
        Assert.Equal(0, pacer.Failures);
    }
}
