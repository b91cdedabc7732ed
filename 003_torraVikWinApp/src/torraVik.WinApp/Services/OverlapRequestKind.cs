/*
 * Two request kinds; User is zero, the default value.
 */
namespace torraVik.WinApp.Services;

public enum OverlapRequestKind
{
  User,
  Automatic,
}
