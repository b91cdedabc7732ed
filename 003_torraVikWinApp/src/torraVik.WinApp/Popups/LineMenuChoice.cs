/*
 * Seven choices; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Popups;

public enum LineMenuChoice
{
  None,
  Edit,
  Revert,
  Move,
  PlayFrom,
  RevertAutoMove,
  RevertRefinement,
}
