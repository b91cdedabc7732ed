/*
 * Three confirmation kinds; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum ExitConfirmation
{
  None,
  StopRecording,
  Diarization,
}
