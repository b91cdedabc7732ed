/*
 * Four close outcomes; an unset value defaults to Close, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum RecordingWindowClose
{
  Close,
  CancelAndClose,
  AskToStop,
  WaitForSave,
}
