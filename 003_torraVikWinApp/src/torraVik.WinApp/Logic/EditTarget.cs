/*
 * Names four edit targets; an unset value defaults to Utterance, valued zero.
 */
namespace torraVik.WinApp.Logic;

public enum EditTarget
{
  Utterance,
  SpeakerName,
  SessionTitle,
  MeName,
}
