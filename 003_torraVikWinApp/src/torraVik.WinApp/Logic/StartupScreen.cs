/*
 * Three screens; an unset value defaults to Calls, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum StartupScreen
{
  Calls,
  FirstRunFull,
  FirstRunLicense,
}
