/*
 * Checks RestartPolicy.Evaluate, which maps a device notification and a channel context to a
 * restart when non-null or to no action when null, and also checks RequiresMismatchCheck. The
 * cases cover default device changes by flow and role, explicitly chosen devices, and the echo
 * cancellation reference. They also cover devices being removed, deactivated or added, and process
 * capture.
 */
using torraVik.Core.Audio;
using torraVik.Windows.Audio;

namespace torraVik.Tests.Windows.Audio;

public sealed class RestartPolicyTests
{
    private const string MicA = "{0.0.1.00000000}.{a}";
    private const string MicB = "{0.0.1.00000000}.{b}";
    private const string SpeakerA = "{0.0.0.00000000}.{a}";
    private const string SpeakerB = "{0.0.0.00000000}.{b}";

    /// <summary>
    /// A microphone following the default communications device, currently capturing MicA.
    /// </summary>
    private static readonly ChannelContext Microphone = new(AudioChannelKind.Microphone, DeviceSelector.DefaultCommunications, MicA);

    [Fact]
    public void Default_device_change_restarts_only_on_the_watched_flow_and_role_when_the_endpoint_differs()
    {
        Assert.NotNull(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Capture, DeviceRole.Communications, MicB), Microphone));
        // The same endpoint in upper case counts as no change, so ids compare without regard to
        // case.
        Assert.Null(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Capture, DeviceRole.Communications, MicA.ToUpperInvariant()), Microphone));
        // A Console role change is ignored by a channel following Communications, and a render
        // change is ignored by this capture channel.
        Assert.Null(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Capture, DeviceRole.Console, MicB), Microphone));
        Assert.Null(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Render, DeviceRole.Communications, SpeakerB), Microphone));

        // Явно выбранное устройство не следует за умолчанием, но канал без устройства перезапускается.
        var chosen = Microphone with { Selector = new DeviceSelector(DeviceSelectorKind.ByName, "USB") };
        Assert.Null(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Capture, DeviceRole.Communications, MicB), chosen));
        // With no current device, even a channel with a chosen device restarts on a default
        // change.
        Assert.NotNull(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Capture, DeviceRole.Communications, MicB), chosen with { CurrentDeviceId = null }));

        var loopback = new ChannelContext(AudioChannelKind.Loopback, DeviceSelector.DefaultConsole, SpeakerA);
        Assert.NotNull(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Render, DeviceRole.Console, SpeakerB), loopback));
        // A Communications render change on loopback calls for a mismatch check, but a Console
        // render change on the microphone does not.
        Assert.True(RestartPolicy.RequiresMismatchCheck(Changed(AudioDeviceFlow.Render, DeviceRole.Communications, SpeakerB), AudioChannelKind.Loopback));
        Assert.False(RestartPolicy.RequiresMismatchCheck(Changed(AudioDeviceFlow.Render, DeviceRole.Console, SpeakerB), AudioChannelKind.Microphone));
    }

    [Fact]
    public void Render_default_change_restarts_the_echo_cancelled_microphone_only_when_its_reference_changes()
    {
        // An echo-cancelled microphone whose reference is SpeakerA.
        var aec = Microphone with { EchoCancellation = true, AecReferenceId = SpeakerA };
        Assert.NotNull(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Render, DeviceRole.Console, SpeakerB), aec));
        Assert.Null(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Render, DeviceRole.Console, SpeakerA), aec));
        // Without echo cancellation, a render default change leaves the microphone alone.
        Assert.Null(RestartPolicy.Evaluate(Changed(AudioDeviceFlow.Render, DeviceRole.Console, SpeakerB), Microphone));
    }

    [Fact]
    public void Losing_the_current_device_or_gaining_one_of_the_own_flow_restarts_except_for_process_capture()
    {
        Assert.NotNull(RestartPolicy.Evaluate(new DeviceNotification.Removed(MicA), Microphone));
        Assert.NotNull(RestartPolicy.Evaluate(new DeviceNotification.StateChanged(MicA, IsActive: false), Microphone));
        // Removing another device, or adding one, is ignored while a device is captured.
        Assert.Null(RestartPolicy.Evaluate(new DeviceNotification.Removed(MicB), Microphone));
        Assert.Null(RestartPolicy.Evaluate(new DeviceNotification.Added(MicB), Microphone));

        var idle = Microphone with { CurrentDeviceId = null };
        Assert.NotNull(RestartPolicy.Evaluate(new DeviceNotification.Added(MicB), idle));
        Assert.NotNull(RestartPolicy.Evaluate(new DeviceNotification.StateChanged(MicB, IsActive: true), idle));
        // An idle microphone ignores the arrival of a speaker.
        Assert.Null(RestartPolicy.Evaluate(new DeviceNotification.Added(SpeakerB), idle));

        var process = new ChannelContext(AudioChannelKind.Loopback, DeviceSelector.DefaultConsole, null, ProcessCapture: true);
        // Process capture ignores added devices even with no current device.
        Assert.Null(RestartPolicy.Evaluate(new DeviceNotification.Added(SpeakerB), process));
    }

    private static DeviceNotification Changed(AudioDeviceFlow flow, DeviceRole role, string id) =>
        new DeviceNotification.DefaultChanged(flow, role, id);
}
