/*
 * Ten display states; an unset value defaults to New, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum OverlapMomentDisplay
{
  New,
  Queued,
  Processing,
  Done,
  Unintelligible,
  NoSecondVoice,
  Skipped,
  Rejected,
  Failed,
  Unavailable,
}
