/*
 * Models audio endpoint notifications as nested records derived from one abstract base, each
 * naming the affected device by its id string.
 */
namespace torraVik.Windows.Audio;

// One endpoint-notification value.
internal abstract record DeviceNotification
{
    /// <summary>
    /// Names the flow and role whose default endpoint became this device.
    /// </summary>
    public sealed record DefaultChanged(AudioDeviceFlow Flow, DeviceRole Role, string DeviceId) : DeviceNotification;

    public sealed record StateChanged(string DeviceId, bool IsActive) : DeviceNotification;

    public sealed record Added(string DeviceId) : DeviceNotification;

    public sealed record Removed(string DeviceId) : DeviceNotification;
}
