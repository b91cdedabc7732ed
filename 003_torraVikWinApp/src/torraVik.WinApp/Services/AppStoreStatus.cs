/*
 * Four store states; Opening, the first member, is the default value zero.
 */
namespace torraVik.WinApp.Services;

public enum AppStoreStatus
{
  Opening,
  Migrating,
  Ready,
  Failed,
}
