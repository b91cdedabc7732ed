/*
 * Three choices; an unset value defaults to None, the first member.
 */
namespace torraVik.WinApp.Popups;

public enum CardMenuChoice
{
  None,
  Open,
  Delete,
}
