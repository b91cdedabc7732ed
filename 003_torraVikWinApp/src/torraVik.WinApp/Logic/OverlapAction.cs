/*
 * Names nine overlap actions, numbered from zero in order; the default is Listen.
 */
namespace torraVik.WinApp.Logic;

public enum OverlapAction
{
  Listen,
  Process,
  Reprocess,
  Skip,
  Restore,
  ListenVoice,
  Reject,
  RestoreVoice,
  Retry,
}
