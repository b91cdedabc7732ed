/*
 * Drives DeviceSupervisor with an opener whose result depends on the call number and with a sink
 * that queues statuses, warnings and completion. A process watch can optionally be supplied. The
 * tests cover reopening after the current device is removed, and retrying a missing device. They
 * then wait, after a give-up, until the stuck thread on that same device ends. They also cover
 * permanently closing a process loopback channel when the process exits. The supervisor works on
 * its own tasks, so assertions either poll with Until or wait fixed delays and then check that
 * nothing more happened.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Audio.Capture;
using torraVik.Core.Transcription;
using torraVik.Windows.Audio;

namespace torraVik.Tests.Windows.Audio;

public sealed class DeviceSupervisorTests
{
    /// <summary>
    /// Two capture ids that differ only in their last part, so a notification for one does not
    /// match the other.
    /// </summary>
    private const string MicA = "{0.0.1.00000000}.{a}";
    private const string MicB = "{0.0.1.00000000}.{b}";

    [Fact]
    public async Task Reopens_on_the_new_device_after_the_current_one_is_removed()
    {
        var first = new FakeAttempt(MicA);
        var second = new FakeAttempt(MicB);
        // The first open captures on MicA and every later open on MicB.
        var opener = new FakeOpener(call => call == 1 ? Capturing(first) : Capturing(second));
        var sink = new FakeSink();
        var supervisor = Create(Options(), sink, opener, new StuckThreadRegistry());

        await supervisor.StartAsync(CancellationToken.None);
        Assert.True(first.Activated);

        // Removing the device currently captured triggers one restart.
        supervisor.Post(new DeviceNotification.Removed(MicA));
        await Until(() => second.Activated);

        Assert.Equal(2, opener.Calls);
        Assert.True(first.Disposed);
        Assert.Equal(1, supervisor.Restarts);
        // Reconnecting is reported between the two Capturing statuses.
        Assert.Equal(
            [AudioSourceState.Capturing, AudioSourceState.Reconnecting, AudioSourceState.Capturing],
            sink.Statuses.Select(status => status.State));
        // Stopping disposes the attempt in use.
        await supervisor.StopAsync();
        Assert.True(second.Disposed);
    }

    [Fact]
    public async Task Retries_a_missing_device_then_waits_after_the_guard_gave_up_until_the_stuck_thread_ends()
    {
        var registry = new StuckThreadRegistry();
        var attempt = new FakeAttempt(MicA);
        // Calls 1 and 2 find no device, and call 3 reports that the guard gave up on a stuck
        // thread for MicA. Call 4 onward captures.
        var opener = new FakeOpener(call => call switch
        {
            1 or 2 => new OpenResult(OpenStatus.NoDevice, null!, "нет"),
            3 => new OpenResult(OpenStatus.GaveUp, "Mic", "завис", DeviceId: MicA),
            _ => Capturing(attempt),
        });
        var sink = new FakeSink();
        var supervisor = Create(Options(), sink, opener, registry);

        await supervisor.StartAsync(CancellationToken.None);
        await Until(() => opener.Calls == 3);
        // The pause gives the supervisor time to retry again; the count staying at 3 shows it
        // stopped retrying after the give-up.
        await Task.Delay(200);
        Assert.Equal(3, opener.Calls);
        // Only the two NoDevice results count as open failures.
        Assert.Equal(2, supervisor.OpenFailures);
        Assert.Equal(AudioSourceState.Failed, sink.Statuses.Last().State);

        // Зависший поток на другом устройстве не будит канал, на ожидаемом — будит.
        registry.Add(AudioChannelKind.Microphone, MicB);
        // A thread ending on MicB does not wake the channel.
        registry.Remove(AudioChannelKind.Microphone, MicB, wasGaveUp: false);
        await Task.Delay(100);
        Assert.Equal(3, opener.Calls);
        // A thread ending on MicA, the device named in the give-up, wakes the channel, and the
        // fourth open captures.
        registry.Add(AudioChannelKind.Microphone, MicA);
        registry.Remove(AudioChannelKind.Microphone, MicA, wasGaveUp: false);
        await Until(() => attempt.Activated);
        await supervisor.StopAsync();
    }

    [Fact]
    public async Task Closes_the_channel_for_good_when_the_captured_process_exits()
    {
        var attempt = new FakeAttempt("process:42");
        var opener = new FakeOpener(_ => Capturing(attempt));
        var sink = new FakeSink();
        var watch = new FakeProcessWatch();
        // The with expression keeps the 10 ms timings and switches to loopback of process 42.
        var options = Options() with { Channel = AudioChannelKind.Loopback, ProcessId = 42 };
        var supervisor = Create(options, sink, opener, new StuckThreadRegistry(), watch);

        await supervisor.StartAsync(CancellationToken.None);
        // After the exit, the supervisor disposes the attempt, reports ProcessExited, warns and
        // completes.
        watch.Exit();
        await Until(() => sink.Completed);

        Assert.True(attempt.Disposed);
        Assert.Equal(AudioSourceState.ProcessExited, sink.Statuses.Last().State);
        Assert.Contains(PipelineWarningCode.ProcessLoopbackTargetExited, sink.Warnings);
        // A newly added render device does not reopen the closed channel, so the opener stays at
        // one call.
        supervisor.Post(new DeviceNotification.Added("{0.0.0.00000000}.{x}"));
        await Task.Delay(100);
        Assert.Equal(1, opener.Calls);
        await supervisor.StopAsync();
        // Stopping also disposes the process watch.
        Assert.True(watch.Disposed);
    }

    /// <summary>
    /// A single 10 ms backoff and a 10 ms debounce keep each restart quick.
    /// </summary>
    private static WasapiCaptureOptions Options() => new()
    {
        Channel = AudioChannelKind.Microphone,
        RetryBackoff = [TimeSpan.FromMilliseconds(10)],
        RestartDebounce = TimeSpan.FromMilliseconds(10),
    };

    private static DeviceSupervisor Create(
        WasapiCaptureOptions options, FakeSink sink, FakeOpener opener, StuckThreadRegistry registry, IProcessWatch? watch = null) =>
        new(options, sink, opener, new FakeDirectory(), TimeProvider.System, NullLogger.Instance,
            new CaptureDiagnostics(registry, options.Channel), watch);

    private static OpenResult Capturing(FakeAttempt attempt) =>
        new(OpenStatus.Capturing, "Mic " + attempt.DeviceId, "формат", attempt, attempt.DeviceId);

    /// <summary>
    /// Polls every 5 ms and fails the test if the condition is not met within 5 seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "условие не наступило за 5 с");
            await Task.Delay(5);
        }
    }

    /// <summary>
    /// Calls are counted with Interlocked and the 1-based number is passed to the open function.
    /// Volatile reads let the test thread see increments made elsewhere.
    /// </summary>
    private sealed class FakeOpener(Func<int, OpenResult> open) : ICaptureOpener
    {
        private int _calls;

        public int Calls => Volatile.Read(ref _calls);

        public Task<OpenResult> OpenAsync(OpenRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(open(Interlocked.Increment(ref _calls)));
    }

    private sealed class FakeAttempt(string deviceId) : ICaptureAttempt
    {
        private volatile bool _activated;
        private volatile bool _disposed;

        public string DeviceId => deviceId;

        public bool Activated => _activated;

        public bool Disposed => _disposed;

        public CapturePacketCounters Counters => default;

        public void Activate() => _activated = true;

        public ValueTask DisposeAsync()
        {
            _disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    private sealed class FakeDirectory : IDeviceDirectory
    {
        public Task<IReadOnlyList<AudioDeviceInfo>> GetActiveDevicesAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<AudioDeviceInfo>>([]);
    }

    private sealed class FakeProcessWatch : IProcessWatch
    {
        /// <summary>
        /// Asynchronous continuations keep code awaiting WaitForExitAsync from running inline
        /// inside Exit on the test thread.
        /// </summary>
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool HasExited => _exited.Task.IsCompleted;

        public bool Disposed { get; private set; }

        public void Exit() => _exited.TrySetResult();

        public Task WaitForExitAsync(CancellationToken cancellationToken) => _exited.Task.WaitAsync(cancellationToken);

        public void Dispose() => Disposed = true;
    }

    private sealed class FakeSink : IAudioSink
    {
        /// <summary>
        /// Concurrent queues let the supervisor report from its tasks while the test reads array
        /// snapshots.
        /// </summary>
        private readonly ConcurrentQueue<AudioSourceStatus> _statuses = new();
        private readonly ConcurrentQueue<PipelineWarningCode> _warnings = new();
        private volatile bool _completed;

        public IReadOnlyList<AudioSourceStatus> Statuses => _statuses.ToArray();

        public IReadOnlyList<PipelineWarningCode> Warnings => _warnings.ToArray();

        public bool Completed => _completed;

        public bool TryWriteAudio(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags) => true;

        public ValueTask WriteAudioAsync(ReadOnlyMemory<float> samples, long timestamp100ns, AudioPacketFlags flags, CancellationToken cancellationToken) =>
            ValueTask.CompletedTask;

        public void ReportStatus(AudioSourceStatus status) => _statuses.Enqueue(status);

        public void ReportWarning(PipelineWarningCode code, string message) => _warnings.Enqueue(code);

        public void ReportCompleted(Exception? error) => _completed = true;
    }
}
