/*
 * Six start outcomes; Started is zero, the default value.
 */
namespace torraVik.WinApp.Services;

public enum RecordingStartOutcome
{
  Started,
  Cancelled,
  ModelsMissing,
  StoreUnavailable,
  Failed,
  FirstRunRequired,
}
