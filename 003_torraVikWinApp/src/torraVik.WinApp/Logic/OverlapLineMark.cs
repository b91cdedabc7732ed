/*
 * Five line marks; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum OverlapLineMark
{
  None,
  Pending,
  Processing,
  Done,
  Other,
}
