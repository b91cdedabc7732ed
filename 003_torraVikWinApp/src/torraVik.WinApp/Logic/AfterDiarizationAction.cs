/*
 * Four possible actions; default(AfterDiarizationAction) is None, the zero value.
 */
namespace torraVik.WinApp.Logic;

public enum AfterDiarizationAction
{
  None,
  QueueAutomatic,
  QueueUser,
  Offer,
}
