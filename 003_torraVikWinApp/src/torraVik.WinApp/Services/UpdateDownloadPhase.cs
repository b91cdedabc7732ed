/*
 * Four download phases; Running is zero, so it is the default.
 */
namespace torraVik.WinApp.Services;

public enum UpdateDownloadPhase
{
  Running,
  PausedRecording,
  PausedOffline,
  Failed,
}
