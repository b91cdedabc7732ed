/*
 * Five actions with implicit values zero to four; Edit is the default.
 */
namespace torraVik.WinApp.Logic;

public enum SecondVoiceAction
{
  Edit,
  Revert,
  ChooseSpeaker,
  ListenVoice,
  Reject,
}
