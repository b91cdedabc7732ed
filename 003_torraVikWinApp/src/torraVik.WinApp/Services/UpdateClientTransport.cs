/*
 * Adapts an UpdateClient to the IUpdateTransport port by passing each call and the
 * NetworkAvailable event straight through to the wrapped client, adding no logic of its own. The
 * adapter owns the client, so disposing the adapter disposes the client.
 */
using torraVik.Core.Update;
using torraVik.Network.Updates;

namespace torraVik.WinApp.Services;

/// <summary>
/// Адаптер <see cref="UpdateClient"/> к Core-порту <see cref="IUpdateTransport"/>.
/// </summary>
internal sealed class UpdateClientTransport : IUpdateTransport, IDisposable
{
    private readonly UpdateClient _client;

    public UpdateClientTransport(UpdateClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    /// <summary>
    /// Handlers are stored on the client, not here, so removal only works with the same delegate
    /// instance that was added.
    /// </summary>
    public event Action? NetworkAvailable
    {
        add => _client.NetworkAvailable += value;
        remove => _client.NetworkAvailable -= value;
    }

    public Task<UpdateCheckResult> CheckAsync(UpdateTrustedKeys keys,
        DateTimeOffset? lastAcceptedPublished, CancellationToken cancellationToken) =>
        _client.CheckAsync(keys, lastAcceptedPublished, cancellationToken);

    public Task<InstallerDownloadResult> DownloadInstallerAsync(ProductVersion version,
        UpdateFile file, string updatesDirectory,
        IProgress<InstallerDownloadProgress>? progress,
        CancellationToken cancellationToken) =>
        _client.DownloadInstallerAsync(version, file, updatesDirectory, progress,
            cancellationToken);

    /// <summary>
    /// Disposes the injected client, so no other code should keep using that client after this
    /// call.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
