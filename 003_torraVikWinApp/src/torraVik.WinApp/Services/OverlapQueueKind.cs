namespace torraVik.WinApp.Services;

public enum OverlapQueueKind
{
  Queued,
  Running,
  Paused,
  Finished,
  Stopped,
  Failed,
}
