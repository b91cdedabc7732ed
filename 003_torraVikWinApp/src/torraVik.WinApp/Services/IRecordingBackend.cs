/*
 * Groups speech engine loading, capture source creation, channel readiness flags and memory and
 * free-disk queries behind one interface.
 */
using torraVik.Core.Models;
using torraVik.Core.Settings;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

public interface IRecordingBackend
{
  Task<ISpeechEngine> LoadEngineAsync(VerifiedModelSet models, ILoggerFactory loggerFactory, CancellationToken cancellationToken);

  IRecordingSources CreateSources(RecordingSettings settings, TimeProvider timeProvider, ILoggerFactory loggerFactory);

  (bool MicrophoneReady, bool LoopbackReady) Channels { get; }

  long TotalAvailableMemoryBytes { get; }

  /// <summary>
  /// The result is nullable, so callers must handle a missing value.
  /// </summary>
  long? FreeDiskBytes(string rootDirectory);
}
