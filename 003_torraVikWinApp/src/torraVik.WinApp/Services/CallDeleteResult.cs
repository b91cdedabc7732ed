/*
 * Seven delete results; Deleted is zero, so an unassigned result reads as Deleted.
 */
namespace torraVik.WinApp.Services;

public enum CallDeleteResult
{
  Deleted,
  AlreadyGone,
  Recording,
  AudioInUse,
  DiarizationRunning,
  Failed,
  NotFound,
}
