/*
 * Four model statuses; Checking, valued zero, is the default.
 */
namespace torraVik.WinApp.Services;

public enum ModelsStatus
{
  Checking,
  Ready,
  Missing,
  Unknown,
}
