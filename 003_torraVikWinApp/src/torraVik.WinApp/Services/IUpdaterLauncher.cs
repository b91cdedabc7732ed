/*
 * Attempts a launch from an install plan and helper source path, returning a bool.
 */
using torraVik.Core.Update;

namespace torraVik.WinApp.Services;

public interface IUpdaterLauncher
{
  bool TryLaunch(InstallPlan plan, string helperSourcePath);
}
