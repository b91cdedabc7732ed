/*
 * Five periods; an unset value defaults to AllTime, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum PeriodChoice
{
  AllTime,
  Today,
  Week,
  Month,
  Year,
}
