/*
 * Eleven run kinds with implicit values from zero; Queued is the default.
 */
namespace torraVik.WinApp.Services;

public enum DiarizationRunKind
{
  Queued,
  Running,
  Finished,
  Interrupted,
  Failed,
  Status,
  Progress,
  Preparing,
  Starting,
  Started,
  External,
}
