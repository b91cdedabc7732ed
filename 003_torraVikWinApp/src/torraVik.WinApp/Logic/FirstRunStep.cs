/*
 * Five steps; an unset value defaults to Privacy, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum FirstRunStep
{
  Privacy,
  Model,
  Sound,
  Usage,
  Ready,
}
