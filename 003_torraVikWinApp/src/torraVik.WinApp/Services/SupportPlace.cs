/*
 * Two places; Settings is zero and therefore the default.
 */
namespace torraVik.WinApp.Services;

public enum SupportPlace
{
  Settings,
  Banner,
}
