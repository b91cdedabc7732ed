/*
 * Two options; an unset value defaults to Auto, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum SpeakerCountOption
{
  Auto,
  Exact,
}
