/*
 * Nine setup states; Checking is zero, the default value.
 */
namespace torraVik.WinApp.Services;

public enum ModelSetupState
{
  Checking,
  Missing,
  Ready,
  Downloading,
  Importing,
  Stopped,
  Failed,
  Installing,
  Verifying,
}
