/*
 * Drives RenderClock.Update with device positions and delivered frame counts at 20 ms steps and
 * collects clock events that are not None. The first test covers measuring the baseline lag and
 * adding the extra lag after a device change to the output position. The second covers
 * compensating a device position that jumps back, so the output never decreases.
 */
using torraVik.Windows.Playback;

namespace torraVik.Tests.Windows.Playback;

public sealed class RenderClockTests
{
    [Fact]
    public void Measures_the_baseline_lag_then_adds_the_extra_lag_after_a_device_change_to_the_position()
    {
        var clock = new RenderClock();
        clock.OnStarted();
        var events = new List<ClockEvent>();
        long output = 0;

        // Устройство играет 16 кадров в мс, доставлено на 1600 кадров больше сыгранного.
        for (var ms = 0; ms <= 1400; ms += 20)
        {
            // The device position advances 320 frames per 20 ms step, while delivered stays 1600
            // frames ahead.
            output = Step(clock, ms, 16L * ms, 16L * ms + 1600, events);
        }

        Assert.True(clock.IsTracking);
        Assert.Equal(1600, clock.Baseline);
        // Before any correction, the output equals the device position.
        Assert.Equal(16L * 1400, output);

        // Новое устройство держит на 1000 кадров больше: поправка догоняет к первой проверке.
        clock.NotifyDeviceChanged(TimeSpan.FromMilliseconds(1400));
        for (var ms = 1420; ms <= 2100; ms += 20)
        {
            // Delivered is now 2600 ahead, which is 1000 more than the baseline.
            output = Step(clock, ms, 16L * ms, 16L * ms + 2600, events);
        }

        Assert.Equal(
            [ClockEventKind.BaselineSet, ClockEventKind.LagCorrected],
            events.Select(e => e.Kind));
        Assert.Equal(1000, events[1].Frames);
        Assert.Equal(1000, clock.Offset);
        // The output is the device position plus the 1000-frame offset.
        Assert.Equal(16L * 2100 + 1000, output);
    }

    [Fact]
    public void A_device_position_reset_is_compensated_and_the_output_never_goes_back()
    {
        var clock = new RenderClock();
        clock.OnStarted();
        var events = new List<ClockEvent>();
        Step(clock, 0, 20_000, 30_000, events);

        // The device drops from 20000 to 100 over 20 ms. The offset becomes the old position minus
        // the new plus the 320 frames expected in 20 ms, so the output is 100 + 20220 = 20320.
        var afterReset = Step(clock, 20, 100, 30_400, events);

        Assert.Equal(ClockEventKind.StepBack, events.Single().Kind);
        Assert.Equal(20_000 - 100 + 320, clock.Offset);
        Assert.True(afterReset >= 20_000);
        // The device steps back again (100 to 50), and the output still does not fall below the
        // previous value.
        Assert.True(Step(clock, 40, 50, 30_800, events) >= afterReset);
    }

    /// <summary>
    /// Returns the output position and keeps only clock events that are not None.
    /// </summary>
    private static long Step(RenderClock clock, int ms, long device, long delivered, List<ClockEvent> events)
    {
        var output = clock.Update(device, delivered, TimeSpan.FromMilliseconds(ms), out var clockEvent);
        if (clockEvent.Kind is not ClockEventKind.None)
        {
            events.Add(clockEvent);
        }

        return output;
    }
}
