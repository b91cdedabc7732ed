/*
 * Turns Core Audio device notifications from NAudio into `DeviceNotification` messages and hands
 * each one to a caller-supplied post callback. `Create` builds the enumerator and notification
 * client and wires four handlers. `Dispose` unhooks them and releases the client and the
 * enumerator, once. Every handler goes through `Forward`, which drops events with a null device id
 * and counts exceptions in diagnostics instead of letting them escape.
 */
using NAudio.CoreAudioApi;

namespace torraVik.Windows.Audio;

/// <summary>
/// Owns one <see cref="MMDeviceNotificationClient"/> and forwards its four
/// notifications as <see cref="DeviceNotification"/> messages.
/// </summary>
internal sealed class DeviceNotificationSubscription : IDisposable
{
    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDeviceNotificationClient _client;
    private readonly Action<DeviceNotification> _post;
    private readonly CaptureDiagnostics _diagnostics;
    /// <summary>
    /// Stays 0 until the first `Dispose` sets it to 1.
    /// </summary>
    private int _disposed;

    private DeviceNotificationSubscription(MMDeviceEnumerator enumerator, MMDeviceNotificationClient client,
        Action<DeviceNotification> post, CaptureDiagnostics diagnostics)
    {
        _enumerator = enumerator;
        _client = client;
        _post = post;
        _diagnostics = diagnostics;
    }

    public static DeviceNotificationSubscription Create(Action<DeviceNotification> post, CaptureDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(diagnostics);
        var enumerator = new MMDeviceEnumerator();
        // If wiring the handlers throws, the inner catch disposes the client and rethrows. The
        // outer catch then disposes the enumerator. If `CreateNotificationClient` itself throws,
        // only the enumerator is disposed.
        try
        {
            var client = enumerator.CreateNotificationClient();
            var subscription = new DeviceNotificationSubscription(enumerator, client, post, diagnostics);
            try
            {
                client.DefaultDeviceChanged += subscription.OnDefaultDeviceChanged;
                client.DeviceStateChanged += subscription.OnDeviceStateChanged;
                client.DeviceAdded += subscription.OnDeviceAdded;
                client.DeviceRemoved += subscription.OnDeviceRemoved;
                return subscription;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
        catch
        {
            enumerator.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // `Exchange` returns the previous value, so only the first caller sees 0. Later or
        // concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // A failure here is counted, not rethrown, so the enumerator below is still disposed.
        try
        {
            _client.DefaultDeviceChanged -= this.OnDefaultDeviceChanged;
            _client.DeviceStateChanged -= this.OnDeviceStateChanged;
            _client.DeviceAdded -= this.OnDeviceAdded;
            _client.DeviceRemoved -= this.OnDeviceRemoved;
            _client.Dispose();
        }
        catch (Exception)
        {
            _diagnostics.CountHandlerError();
        }

        try
        {
            _enumerator.Dispose();
        }
        catch (Exception)
        {
            _diagnostics.CountHandlerError();
        }
    }

    /// <summary>
    /// Any flow other than `Capture`, including `All`, is reported as `Render`.
    /// </summary>
    private void OnDefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs e) =>
        Forward(() => new DeviceNotification.DefaultChanged(
            e.Flow == DataFlow.Capture ? AudioDeviceFlow.Capture : AudioDeviceFlow.Render,
            MapRole(e.Role),
            e.DeviceId));

    /// <summary>
    /// Only `DeviceState.Active` gives true. Disabled, unplugged and not-present states all give
    /// false.
    /// </summary>
    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e) =>
        Forward(() => e.DeviceId is null
            ? null
            : new DeviceNotification.StateChanged(e.DeviceId, e.NewState == DeviceState.Active));

    private void OnDeviceAdded(object? sender, DeviceNotificationEventArgs e) =>
        Forward(() => e.DeviceId is null ? null : new DeviceNotification.Added(e.DeviceId));

    private void OnDeviceRemoved(object? sender, DeviceNotificationEventArgs e) =>
        Forward(() => e.DeviceId is null ? null : new DeviceNotification.Removed(e.DeviceId));

    /// <summary>
    /// The message is built inside the try, so an exception from building it or from `_post` is
    /// counted rather than thrown back into the notification callback. A null result means the
    /// event is dropped without posting.
    /// </summary>
    private void Forward(Func<DeviceNotification?> create)
    {
        try
        {
            var notification = create();
            if (notification is not null)
            {
                _post(notification);
            }
        }
        catch (Exception)
        {
            _diagnostics.CountHandlerError();
        }
    }

    /// <summary>
    /// `Console` and any unlisted role value both map to `DeviceRole.Console`.
    /// </summary>
    private static DeviceRole MapRole(Role role) => role switch
    {
        Role.Multimedia => DeviceRole.Multimedia,
        Role.Communications => DeviceRole.Communications,
        _ => DeviceRole.Console,
    };
}
