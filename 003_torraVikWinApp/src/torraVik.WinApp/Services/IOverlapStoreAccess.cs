/*
 * Internal async store contract for automatic overlap work: list the work, read a session
 * snapshot, and update per-session pending flags and per-moment attempt records, each call
 * cancellable.
 */
using torraVik.Core.Storage;

namespace torraVik.WinApp.Services;

internal interface IOverlapStoreAccess
{
  Task<OverlapSessionSnapshot> ReadSessionAsync(long sessionId, CancellationToken cancellationToken);

  Task<IReadOnlyList<OverlapAutoWork>> ListAutoWorkAsync(CancellationToken cancellationToken);

  Task SetAutoPendingAsync(long sessionId, bool pending, CancellationToken cancellationToken);

  Task<bool> RecordAutoAttemptAsync(long sessionId, long momentId, CancellationToken cancellationToken);
}
