/*
 * Four grouping kinds; an unset value defaults to Today, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum CallGroupKind
{
  Today,
  Yesterday,
  ThisWeek,
  Month,
}
