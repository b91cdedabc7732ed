/*
 * Five export results; the default value zero is Saved, the first member.
 */
namespace torraVik.WinApp.Services;

public enum ExportStatus
{
  Saved,
  Cancelled,
  SessionGone,
  PickerFailed,
  Failed,
}
