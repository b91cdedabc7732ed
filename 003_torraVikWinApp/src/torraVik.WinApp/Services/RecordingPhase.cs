/*
 * Sixteen phases, valued zero to fifteen in declaration order; Idle is the default.
 */
namespace torraVik.WinApp.Services;

public enum RecordingPhase
{
  Idle,
  Preparing,
  Starting,
  Recording,
  Stopping,
  Saved,
  Failed,
  Running,
  Paused,
  Pausing,
  Resuming,
  Recovering,
  Closing,
  ClosingForRestart,
  Completed,
  StoppedInWork,
}
