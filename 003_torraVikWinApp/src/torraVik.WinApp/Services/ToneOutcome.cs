/*
 * Five tone results; Heard is zero and thus the default.
 */
namespace torraVik.WinApp.Services;

public enum ToneOutcome
{
  Heard,
  NotHeard,
  NoOutputDevice,
  DeviceBusy,
  Failed,
}
