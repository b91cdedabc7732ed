/*
 * Three indicator states; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum RecordingIndicator
{
  None,
  Busy,
  Recording,
}
