/*
 * Runs the blocking catalog device lookup on the thread pool; cancellation only stops a run that
 * has not started.
 */
namespace torraVik.Windows.Audio;

internal sealed class CatalogDeviceDirectory : IDeviceDirectory
{
    public Task<IReadOnlyList<AudioDeviceInfo>> GetActiveDevicesAsync(CancellationToken cancellationToken)
        => Task.Run(AudioDeviceCatalog.GetActiveDevices, cancellationToken);
}
