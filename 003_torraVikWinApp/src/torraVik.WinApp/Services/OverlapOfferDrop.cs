/*
 * Four drop reasons; Shown is zero and therefore the default.
 */
namespace torraVik.WinApp.Services;

public enum OverlapOfferDrop
{
  Shown,
  NewDiarization,
  Deleted,
  Stale,
}
