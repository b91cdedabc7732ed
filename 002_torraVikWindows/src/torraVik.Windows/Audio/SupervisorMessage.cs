/*
 * Defines the closed set of messages a supervisor receives: device notifications, recorder stops
 * and silence-renderer failures tagged with a generation number, stuck-state changes, and process
 * exit.
 */
namespace torraVik.Windows.Audio;

internal abstract record SupervisorMessage
{
    public sealed record Device(DeviceNotification Notification) : SupervisorMessage;
    public sealed record RecorderStopped(int Generation, Exception? Error) : SupervisorMessage;
    public sealed record SilenceRendererFailed(int Generation, Exception Error) : SupervisorMessage;
    public sealed record StuckChanged(StuckChange Change) : SupervisorMessage;
    public sealed record ProcessExited : SupervisorMessage;
}
