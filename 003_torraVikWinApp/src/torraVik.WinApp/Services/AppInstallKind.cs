/*
 * Three install kinds; an unset value defaults to Msi, the first member.
 */
namespace torraVik.WinApp.Services;

public enum AppInstallKind
{
  Msi,
  Portable,
  Development,
}
