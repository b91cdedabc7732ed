/*
 * Async contract running one overlap worker request, streaming progress messages and accepting
 * cancellation.
 */
using torraVik.Core.Overlaps.Worker;

namespace torraVik.WinApp.Services;

public interface IOverlapWorkerRunner
{
  Task<OverlapWorkerOutcome> RunAsync(
    OverlapWorkerRequest request,
    IProgress<OverlapWorkerMessage> progress,
    CancellationToken cancellationToken);
}
