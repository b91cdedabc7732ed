/*
 * Disposable update transport: a check that uses trusted keys and the last accepted publish time,
 * an installer download that reports progress, and a network-available event.
 */
using torraVik.Core.Update;
using torraVik.Network.Updates;

namespace torraVik.WinApp.Services;

internal interface IUpdateTransport : IDisposable
{
  event Action? NetworkAvailable;

  Task<UpdateCheckResult> CheckAsync(
    UpdateTrustedKeys keys,
    DateTimeOffset? lastAcceptedPublished,
    CancellationToken cancellationToken);

  Task<InstallerDownloadResult> DownloadInstallerAsync(
    ProductVersion version,
    UpdateFile file,
    string updatesDirectory,
    IProgress<InstallerDownloadProgress> progress,
    CancellationToken cancellationToken);
}
