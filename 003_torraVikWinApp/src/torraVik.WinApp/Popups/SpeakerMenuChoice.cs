/*
 * Four choices; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Popups;

public enum SpeakerMenuChoice
{
  None,
  Rename,
  ResetName,
  Merge,
}
