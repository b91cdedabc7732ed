using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

// When the two default endpoints for a flow differ, one of them must be
// chosen explicitly. This check says nothing while the caller captures from
// an explicitly chosen device: that selection ignores any default device.
internal static class DefaultDeviceMismatch
{
    public static (string Message, string Signature)? Evaluate(
        IReadOnlyList<AudioDeviceInfo> devices,
        AudioChannelKind channel,
        DeviceSelector selector)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(selector);
        // Only the channel's own default selector is checked. Any explicit or other selector
        // returns null.
        if (selector != RestartPolicy.DefaultSelectorFor(channel))
        {
            return null;
        }
        // Only the console and communications defaults of the channel's flow
        // are compared.
        var flow = RestartPolicy.FlowOf(channel);
        // If several devices claim a role, only the first one in list order is compared.
        var console = devices.FirstOrDefault(d => d.Flow == flow && d.IsDefaultConsole);
        var communications = devices.FirstOrDefault(d => d.Flow == flow && d.IsDefaultCommunications);
        // When either role is missing, no warning is produced.
        if (console is null || communications is null || RestartPolicy.SameDevice(console.Id, communications.Id))
        {
            return null;
        }
        var message = channel == AudioChannelKind.Loopback
            ? $"Устройства вывода по умолчанию различаются: основное — «{console.FriendlyName}», для связи — «{communications.FriendlyName}». "
                + $"Системный звук захватывается с «{console.FriendlyName}»; если приложение созвона выводит звук на «{communications.FriendlyName}», "
                + "собеседника не будет слышно: выберите для захвата устройство связи или используйте захват звука процесса."
            : $"Устройства захвата по умолчанию различаются: основное — «{console.FriendlyName}», для связи — «{communications.FriendlyName}». "
                + $"Микрофон записывается с устройства связи «{communications.FriendlyName}».";
        // The signature is the pair of ids, for example "A|B". DeviceSupervisor warns again only
        // when this value changes.
        return (message, console.Id + "|" + communications.Id);
    }
}
