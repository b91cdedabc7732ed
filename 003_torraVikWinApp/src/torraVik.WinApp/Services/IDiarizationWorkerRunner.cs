/*
 * Async contract turning one diarization worker request into an outcome, with progress messages
 * and cancellation.
 */
using torraVik.Core.Diarization.Worker;

namespace torraVik.WinApp.Services;

public interface IDiarizationWorkerRunner
{
  Task<DiarizationWorkerOutcome> RunAsync(
    DiarizationWorkerRequest request,
    IProgress<DiarizationWorkerMessage> progress,
    CancellationToken cancellationToken);
}
