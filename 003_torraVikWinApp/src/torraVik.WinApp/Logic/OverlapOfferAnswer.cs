/*
 * Four answers; an unset value defaults to NotNow, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum OverlapOfferAnswer
{
  NotNow,
  Process,
  GetModel,
  Decline,
}
