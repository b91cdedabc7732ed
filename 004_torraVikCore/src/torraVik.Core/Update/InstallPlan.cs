using System.Text.Json;
using System.Text.Json.Serialization;

namespace torraVik.Core.Update;

/// <summary>
/// Install plan written by the WPF app to install.json and read by the updater.
/// </summary>
/// <param name="Mode">The requested installer action, update or uninstall.</param>
/// <param name="Language">The interface language code selected by the user.</param>
/// <param name="AppProcessId">The WPF app process id used by the updater to wait for exit.</param>
/// <param name="AppStartTimeUtcTicks">The WPF app process start time used to reject stale process ids.</param>
/// <param name="AppExe">The installed application executable path to relaunch after update.</param>
/// <param name="InstallFolder">The installation folder containing the current product.</param>
/// <param name="InstallerPath">The verified MSI package path used by update mode.</param>
/// <param name="InstallerSize">The expected MSI package byte size.</param>
/// <param name="InstallerSha256">The expected uppercase SHA-256 hash of the MSI package.</param>
/// <param name="CurrentVersion">The currently installed product version.</param>
/// <param name="TargetVersion">The downloaded product version.</param>
/// <param name="RelaunchAlways">Whether the updater should relaunch the app after every successful update go.</param>
/// <param name="SkipSeconds">The version-check skip duration in seconds.</param>
/// <param name="MsiLogPath">The MSI log path written next to the installed app.</param>
/// <param name="ResultPath">The update result file path written by the updater.</param>
/// <param name="UpdaterLogPath">The updater diagnostic log path written next to update.json.</param>
public sealed record InstallPlan(
    InstallMode Mode,
    string Language,
    int AppProcessId,
    long AppStartTimeUtcTicks,
    string AppExe,
    string InstallFolder,
    string InstallerPath,
    long InstallerSize,
    string InstallerSha256,
    ProductVersion CurrentVersion,
    ProductVersion TargetVersion,
    bool RelaunchAlways,
    int SkipSeconds,
    string MsiLogPath,
    string ResultPath,
    string UpdaterLogPath)
{
    /// <summary>
    /// Gets the supported update-plan format version.
    /// </summary>
    public const int CurrentFormat = 1;

    /// <summary>
    /// Gets optional developer-only fake install flags.
    /// </summary>
    public FakeInstall? Fake { get; init; }
}
