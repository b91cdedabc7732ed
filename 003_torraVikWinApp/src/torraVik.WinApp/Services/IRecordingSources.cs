/*
 * Holds capture sources, an async per-channel description lookup, and an async release whose
 * callback and token are optional.
 */
using torraVik.Core.Audio;
using torraVik.Windows.Recording;

namespace torraVik.WinApp.Services;

public interface IRecordingSources
{
  IReadOnlyList<IAudioSource> Sources { get; }

  Task<IReadOnlyDictionary<AudioChannelKind, string>> DescribeAsync(CancellationToken cancellationToken);

  Task<CaptureReleaseReport> ReleaseAsync(Action? onWaiting = null, CancellationToken cancellationToken = default);
}
