/*
 * Two hold kinds, for use inside the assembly; the default value zero is Recording.
 */
namespace torraVik.WinApp.Services;

public enum BackgroundHold
{
  Recording,
  UserOverlaps,
}
