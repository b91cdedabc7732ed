/*
 * Five preparation results; Ready is zero, so default values read as Ready.
 */
namespace torraVik.WinApp.Services;

public enum PreparationStatus
{
  Ready,
  ModelsMissing,
  StoreUnavailable,
  Failed,
  Cancelled,
}
