using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

// Threads that overran a stop and could not be joined, counted per device and
// channel. One microphone must not prevent retry of an unrelated system-audio
// device.
internal sealed class StuckThreadRegistry
{
    public const int DefaultChannelLimit = 2;
    /// <summary>
    /// One slot per enum value, indexed by (int)kind. For values 0 and 1 this gives 2 slots, which
    /// assumes the values are non-negative.
    /// </summary>
    private static readonly int ChannelCount = Enum.GetValues<AudioChannelKind>().Max(kind => (int)kind) + 1;
    private long _handlerErrors;

    // Changed fires after the registry lock is released. Exception-safe
    // dispatch: a throwing handler only increments HandlerErrors.
    public event Action<StuckChange>? Changed;

    // Number of exceptions thrown by Changed subscribers.
    public long HandlerErrors => Interlocked.Read(ref _handlerErrors);

    // One registry per process.
    public static StuckThreadRegistry Shared { get; } = new();

    private sealed class DeviceStuck
    {
        public readonly ChannelStuck[] ByChannel = new ChannelStuck[ChannelCount];
        public int Threads => ByChannel.Sum(slot => slot.Threads);
        public int GaveUp => ByChannel.Sum(slot => slot.GaveUp);
    }

    private readonly Lock _gate = new();
    /// <summary>
    /// Device IDs that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, DeviceStuck> _devices = new(StringComparer.OrdinalIgnoreCase);

    public StuckThreadRegistry(int channelLimit = DefaultChannelLimit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channelLimit, 1);
        ChannelLimit = channelLimit;
    }

    // Concurrently stuck threads after which a capture gives up instead of
    // counting yet another one.
    public int ChannelLimit { get; }

    public int TotalThreads
    {
        get { lock (_gate) { return _devices.Values.Sum(stuck => stuck.Threads); } }
    }

    public ChannelStuck GetChannelState(AudioChannelKind channel)
    {
        lock (_gate)
        {
            int threads = 0;
            int gaveUp = 0;
            foreach (var stuck in _devices.Values)
            {
                var slot = stuck.ByChannel[(int)channel];
                threads += slot.Threads;
                gaveUp += slot.GaveUp;
            }
            return new ChannelStuck(threads, gaveUp);
        }
    }

    public DeviceHealth GetDeviceHealth(string deviceId)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var stuck) || stuck.Threads <= 0)
            {
                return DeviceHealth.Healthy;
            }
            // GaveUp never exceeds Threads in any slot, so it only matters while threads remain.
            return stuck.GaveUp > 0 ? DeviceHealth.GaveUp : DeviceHealth.GuardRunning;
        }
    }

    public int ThreadsOn(string deviceId)
    {
        lock (_gate)
        {
            return _devices.TryGetValue(deviceId, out var stuck) ? stuck.Threads : 0;
        }
    }

    // Called from the capture object's background thread after the guard
    // expires without the join ever completing.
    public void Add(AudioChannelKind channel, string deviceId) => Adjust(channel, deviceId, threads: 1, gaveUp: 0);

    // Called when a capture object that timed out finally finished its Wait;
    // the gave-up debt of that same object goes with it, so counter and
    // removal can never disagree.
    public void Remove(AudioChannelKind channel, string deviceId, bool wasGaveUp)
    {
        Adjust(channel, deviceId, threads: -1, gaveUp: wasGaveUp ? -1 : 0);
        // Adjust has already released the lock, so subscribers may call back into the registry.
        RaiseChanged(new StuckChange(channel, deviceId, StuckChangeKind.Released));
    }

    // The channel's stack reached its limit: the device stays blocked because
    // this system keeps no inventory of stuck native threads.
    public void GiveUp(AudioChannelKind channel, string deviceId)
    {
        Adjust(channel, deviceId, threads: 0, gaveUp: 1);
        RaiseChanged(new StuckChange(channel, deviceId, StuckChangeKind.GaveUp));
    }

    // Both counters move inside one locked region and prune to baseline: the
    // removal that drives a device back to zero drops its entry together
    // with the gave-up counter, so TotalThreads and a 'no stuck devices'
    // report cannot diverge from GetDeviceHealth.
    private void Adjust(AudioChannelKind channel, string deviceId, int threads, int gaveUp)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var stuck))
            {
                // An entry is created even for a decrement; the zero check below drops it again.
                _devices[deviceId] = stuck = new DeviceStuck();
            }
            ref var slot = ref stuck.ByChannel[(int)channel];
            int nextThreads = Math.Max(0, slot.Threads + threads);
            // For example, slot (2,1) with Remove(wasGaveUp) becomes (1,0). A GiveUp on a slot
            // with no threads is clamped back to 0.
            slot = new ChannelStuck(nextThreads, Math.Clamp(slot.GaveUp + gaveUp, 0, nextThreads));
            // Counts the whole device across channels; other channels keep the entry alive.
            if (stuck.Threads == 0)
            {
                _devices.Remove(deviceId);
            }
        }
    }

    private void RaiseChanged(StuckChange change)
    {
        // The local copy keeps a concurrent unsubscribe from nulling the handler between the check
        // and the call.
        var handler = Changed;
        if (handler is null)
        {
            return;
        }
        // Each subscriber is invoked separately, so a throwing one does not stop later ones.
        foreach (Action<StuckChange> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(change);
            }
            catch (Exception)
            {
                Interlocked.Increment(ref _handlerErrors);
            }
        }
    }
}

// Per-channel stuck aggregate.
internal readonly record struct ChannelStuck(int Threads, int GaveUp);
