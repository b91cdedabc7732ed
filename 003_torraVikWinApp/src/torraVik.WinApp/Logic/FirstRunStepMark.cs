/*
 * Four step marks; an unset value defaults to Locked, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum FirstRunStepMark
{
  Locked,
  Available,
  Current,
  Done,
}
