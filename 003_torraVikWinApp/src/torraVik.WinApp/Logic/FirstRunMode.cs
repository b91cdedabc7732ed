/*
 * Five run modes; an unset value defaults to Full, the first member.
 */
namespace torraVik.WinApp.Logic;

public enum FirstRunMode
{
  Full,
  Repeat,
  ModelsOnly,
  LicenseOnly,
  Update,
}
