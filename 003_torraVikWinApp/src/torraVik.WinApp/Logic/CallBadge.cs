/*
 * Four badge states; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum CallBadge
{
  None,
  RecordingNow,
  Diarizing,
  AwaitingDiarization,
}
