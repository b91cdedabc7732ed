/*
 * Five button results; Latest is zero and the default.
 */
namespace torraVik.WinApp.Services;

public enum UpdateButtonResult
{
  Latest,
  Available,
  Offline,
  Unavailable,
  NotConfirmed,
}
