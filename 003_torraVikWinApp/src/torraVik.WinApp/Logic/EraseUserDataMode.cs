using System.Linq;
using torraVik.Core.Maintenance;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Every input the "--erase-user-data" command needs, gathered so the command logic stays
/// testable without a window, a storage location, or another process.
/// </summary>
/// <param name="BaseDirectory">The folder the executable runs from; never the bytes that are erased.</param>
/// <param name="GetEnvironmentVariable">Reads one process environment value, empty when unset.</param>
/// <param name="Output">The diagnostic console, independent of whether logging is enabled.</param>
/// <param name="TryAcquireGate">Takes the store's lock file without reading the store; null when a run of this build holds it.</param>
/// <param name="SessionId">This process's id, reported so a leftover gate file's owner is findable.</param>
/// <param name="Erase">Erases the catalog inside this build's root guard; called once, with the gate held.</param>
public sealed record EraseModePorts(
    string BaseDirectory,
    Func<string, string> GetEnvironmentVariable,
    TextWriter Output,
    Func<string, IDisposable?> TryAcquireGate,
    int SessionId,
    Func<IReadOnlyList<UserDataLocation>, CancellationToken, UserDataEraseReport> Erase);

/// <summary>
/// Removes torraVik's user data with no window. Without the switch the application runs exactly as before.
/// </summary>
/// <remarks>
/// A dry run inspects and prints only, so it never takes the store's lock.
/// </remarks>
public static class EraseUserDataMode
{
    /// <summary>The command-line switch, first argument only.</summary>
    public const string Switch = "--erase-user-data";

    /// <summary>No files change; the optional second argument.</summary>
    public const string DryRunOption = "--dry-run";

    private const string Prefix = "torraVik erase: ";

    /// <summary>A process is in this mode only when the first argument is exactly the switch.</summary>
    public static bool IsEraseMode(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return args.Count > 0 && string.Equals(args[0], Switch, StringComparison.Ordinal);
    }

    /// <summary>Runs the guarded erase and returns the process exit code: 0 success, 1 failure, 2 usage, 3 partial, 4 gate, 5 held.</summary>
    public static int Run(IReadOnlyList<string> args, EraseModePorts ports)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(ports);

        if (!TryParse(args, out bool dryRun))
            return EraseExitCodes.BadArguments;

        try
        {
            AppPaths paths = AppPaths.Resolve(ports.BaseDirectory, ports.GetEnvironmentVariable);
            IReadOnlyList<UserDataLocation> locations = UserDataLocations.For(paths);
            Say(ports, $"plan store={Plan(locations, UserDataKind.Store)} models={Plan(locations, UserDataKind.Models)} " +
                $"appData={Plan(locations, UserDataKind.AppData)} session={ports.SessionId}");
            foreach (UserDataLocation location in locations.Where(location => !location.Erase))
                Say(ports, $"skipped kind={location.Kind} reason={location.SkipReason}");

            if (dryRun)
            {
                Say(ports, "dry-run exit=0");
                return EraseExitCodes.Done;
            }

            using IDisposable? gate = ports.TryAcquireGate(paths.StoreRoot.Path);
            // The lock is taken only after planning and skip output, so a dry run and a blocked
            // run print the same plan. A null gate reports an all-zero, not-in-use result with
            // AppRunning.
            if (gate is null)
            {
                Say(ports, Done(new UserDataEraseReport(0, 0, 0, 0,
                    Array.Empty<UserDataLocation>(), Array.Empty<string>(), false), EraseExitCodes.AppRunning));
                return EraseExitCodes.AppRunning;
            }

            UserDataEraseReport report = ports.Erase(locations, CancellationToken.None);
            int exitCode = ExitCodeFor(report);
            Say(ports, Done(report, exitCode));
            return exitCode;
        }
        #pragma warning disable CA1031
        catch (Exception exception)
        #pragma warning restore CA1031
        {
            // Only the exception type is printed. Every failure from path resolution onward,
            // including a throwing gate or erase, maps to Unexpected.
            Say(ports, $"failed error={exception.GetType().Name} exit={EraseExitCodes.Unexpected}");
            return EraseExitCodes.Unexpected;
        }
    }

    /// <summary>
    /// Exit code for a known outcome: 5 when the store was in use, 3 when something applicable was
    /// kept or not reached, otherwise 0.
    /// </summary>
    public static int ExitCodeFor(UserDataEraseReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // An in-use store takes precedence over leftovers, so a report with both StoreInUse set
        // and unclean results still yields StoreInUse.
        if (report.StoreInUse) return EraseExitCodes.StoreInUse;
        return report.IsClean ? EraseExitCodes.Done : EraseExitCodes.Leftovers;
    }

    private static bool TryParse(IReadOnlyList<string> args, out bool dryRun)
    {
        dryRun = false;
        // This rechecks the switch, so Run called without it returns BadArguments instead of
        // erasing.
        if (!IsEraseMode(args)) return false;
        for (int index = 1; index < args.Count; index++)
        {
            // A second "--dry-run" or any other extra argument rejects the whole command, so
            // "--erase-user-data --dry-run --dry-run" exits with the usage code.
            if (dryRun || !string.Equals(args[index], DryRunOption, StringComparison.Ordinal))
                return false;
            dryRun = true;
        }

        return true;
    }

    private static string Plan(IReadOnlyList<UserDataLocation> locations, UserDataKind kind)
    {
        // A kind with no matching location, or only skipped ones, shows "skipped".
        return locations.Any(location => location.Kind == kind && location.Erase) ? "erase" : "skipped";
    }

    private static string Done(UserDataEraseReport report, int exitCode)
    {
        return $"done audio={report.AudioBytes} notOverwritten={report.AudioBytesNotOverwritten} database={report.DatabaseBytes} " +
               $"other={report.OtherBytes} problems={report.Problems.Count} exit={exitCode}";
    }

    // Diagnostics never fail the operation that produced them.
    private static void Say(EraseModePorts ports, string line)
    {
        try
        {
            // Swallowing write failures keeps a broken console from changing the exit code.
            ports.Output.WriteLine(Prefix + line);
        }
        #pragma warning disable CA1031
        catch (Exception)
        #pragma warning restore CA1031
        {
        }
    }
}
