/*
 * Walks one device through the StuckThreadRegistry states. It starts healthy, then runs a guard
 * while the gate blocks opens, is given up on so the gate reports GaveUp, and is released back to
 * healthy. It also checks case-insensitive device lookup, per-channel counts and the order of
 * Changed events. A throwing subscriber is counted in HandlerErrors without stopping the other
 * subscriber.
 */
using torraVik.Core.Audio;
using torraVik.Windows.Audio;

namespace torraVik.Tests.Windows.Audio;

public sealed class StuckThreadRegistryTests
{
    [Fact]
    public void Gate_blocks_a_device_while_its_guard_runs_reports_it_hung_after_give_up_and_frees_it_when_the_thread_ends()
    {
        var registry = new StuckThreadRegistry();
        var changes = new List<StuckChange>();
        registry.Changed += changes.Add;
        // This handler throws on every event, while the first handler keeps receiving them; both
        // throws are counted.
        registry.Changed += _ => throw new InvalidOperationException("сбой подписчика");

        Assert.Null(StuckDeviceGate.Check(registry, "dev", "Mic"));

        registry.Add(AudioChannelKind.Loopback, "dev");
        // A lookup with "DEV" finds "dev", so device ids compare without regard to case.
        Assert.Equal(DeviceHealth.GuardRunning, registry.GetDeviceHealth("DEV"));
        var blocked = StuckDeviceGate.Check(registry, "dev", "Mic")!;
        Assert.Equal(OpenStatus.Blocked, blocked.Status);
        Assert.Equal("dev", blocked.DeviceId);
        // The thread was added on Loopback, so the Microphone counts stay at zero.
        Assert.Equal(new ChannelStuck(0, 0), registry.GetChannelState(AudioChannelKind.Microphone));

        registry.GiveUp(AudioChannelKind.Loopback, "dev");
        Assert.Equal(OpenStatus.GaveUp, StuckDeviceGate.Check(registry, "dev", "Mic")!.Status);
        Assert.Equal(new ChannelStuck(1, 1), registry.GetChannelState(AudioChannelKind.Loopback));

        registry.Remove(AudioChannelKind.Loopback, "dev", wasGaveUp: true);
        Assert.Equal(DeviceHealth.Healthy, registry.GetDeviceHealth("dev"));
        Assert.Equal(0, registry.TotalThreads);
        // Add raises no Changed event; only GaveUp and Released appear, in that order.
        Assert.Equal(
            [new StuckChange(AudioChannelKind.Loopback, "dev", StuckChangeKind.GaveUp), new StuckChange(AudioChannelKind.Loopback, "dev", StuckChangeKind.Released)],
            changes);
        Assert.Equal(2, registry.HandlerErrors);
    }
}
