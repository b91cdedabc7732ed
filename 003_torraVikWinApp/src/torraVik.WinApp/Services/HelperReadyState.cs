/*
 * Three internal states, visible only in this assembly; Appeared is zero and the default.
 */
namespace torraVik.WinApp.Services;

internal enum HelperReadyState
{
  Appeared,
  Exited,
  TimedOut,
}
