/*
 * Fifteen queue kinds with implicit values zero to fourteen; Queued is the default.
 */
namespace torraVik.WinApp.Services;

public enum OverlapQueueKind
{
  Queued,
  Running,
  Paused,
  Finished,
  Stopped,
  Failed,
  Working,
  Preparing,
  Listing,
  Processing,
  Finishing,
  Interrupted,
  CancelledUser,
  CancelledRecord,
  CancelledProcessShutdown,
}
