using torraVik.Core.Models;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Services;

/// <summary>
/// Where the app finds, and is allowed to write, its files.
/// </summary>
/// <remarks>
/// The store root and the models root are resolved independently, so steering one
/// never drags the other with it.
/// </remarks>
public sealed record AppPaths(
    string? RepositoryRoot,
    string AppDataDirectory,
    StoreRootResolution StoreRoot,
    ModelsRootResolution ModelsRoot)
{
    /// <summary>
    /// The exe directory counts as inside a clone when it, or any ancestor, holds this file;
    /// FindRepositoryRoot stops at the first such directory.
    /// </summary>
    public const string SolutionFileName = "torraVik.slnx";

    /// <summary>The name of the models directory.</summary>
    public const string BundledModelsDirectoryName = "models";

    /// <summary>Development override for the app data directory, honoured only inside a clone.</summary>
    public const string AppDataVariable = "TALVETEC_DEV_APP_DATA_DIR";

    public string SettingsDirectory => AppDataDirectory;
    public string LogDirectory => Path.Combine(AppDataDirectory, "logs");

    /// <summary>Non-fatal observations about how the roots were chosen, for first-run setup to show and logs to record.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>The models directory beside the running exe, if it exists.</summary>
    public string? BundledModelsRoot { get; init; }

    /// <summary>Resolves every input from the environment.</summary>
    /// <remarks>
    /// <para>
    /// <see cref="AppDataVariable"/> is honoured only inside a git clone, and only when
    /// the directory resolves underneath that clone's <c>temp/</c>.
    /// </para>
    /// <para>
    /// Absent or refused, the root is <c>&lt;repo&gt;/temp/app/</c> for a clone and
    /// <c>%LOCALAPPDATA%\iazShadow\</c> for an installed copy.
    /// The store root likewise falls back to <c>&lt;repo&gt;/temp/store/</c> for a clone
    /// and to <c>store</c> under the installed data directory otherwise.
    /// </para>
    /// </remarks>
    public static AppPaths Resolve(
        string exeDirectory, Func<string, string?> getEnvironmentVariable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exeDirectory);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        // Null means an installed copy, and every default below then comes from the local
        // application data folder.
        var repository = FindRepositoryRoot(exeDirectory);
        // Computed in both cases but used only when repository is null.
        var installedData = Path.Combine(LocalAppData(getEnvironmentVariable), "torraVik");
        var notes = new List<string>();

        var dataDirectory = repository is null
            ? installedData
            // Writing into the clone's temp/ keeps output out of the repository.
            : Path.Combine(repository, "temp", "app");

        // A blank or whitespace value counts as unset. A refused value keeps the default and
        // leaves a note rather than failing startup.
        var requested = getEnvironmentVariable(AppDataVariable);
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var accepted = AcceptDevDirectory(repository, AppDataVariable, requested, notes);
            if (accepted is not null)
            {
                dataDirectory = accepted;
            }
        }

        // The store default follows the same clone/installed split but never reads dataDirectory,
        // so the dev override cannot move the store.
        var storeRoot = StoreRootResolver.Resolve(
            commandLineValue: null,
            getEnvironmentVariable,
            defaultRoot: repository is null
                ? Path.Combine(installedData, "store")
                : Path.Combine(repository, "temp", "store"));
        // For a clone the models default is <repo>/models, beside temp rather than under it.
        var modelsRoot = ModelsRootResolver.Resolve(
            commandLineValue: null,
            getEnvironmentVariable,
            defaultRoot: repository is null
                ? Path.Combine(installedData, BundledModelsDirectoryName)
                : Path.Combine(repository, BundledModelsDirectoryName));

        // The bundled models ride beside the running exe.
        var exeRoot = Path.GetFullPath(exeDirectory);
        // Checked once at resolve time, so a directory created later is missed until the next
        // Resolve.
        var bundledModels = Path.Combine(exeRoot, BundledModelsDirectoryName);
        var bundled = Directory.Exists(bundledModels) ? bundledModels : null;

        return new AppPaths(repository, dataDirectory, storeRoot, modelsRoot)
        {
            Notes = notes,
            BundledModelsRoot = bundled,
        };
    }

    /// <summary>The repository root if <paramref name="start"/> is at or below one.</summary>
    public static string? FindRepositoryRoot(string start)
    {
        // Walks up to the filesystem root. The nearest ancestor with the solution file wins, so a
        // nested clone shadows an outer one.
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, SolutionFileName)))
            {
                return dir.FullName;
            }
        }
        return null;
    }

    /// <remarks>
    /// LOCALAPPDATA from the environment, else the system's local application data folder.
    /// </remarks>
    internal static string LocalAppData(Func<string, string?> getEnvironmentVariable)
    {
        var localAppData = getEnvironmentVariable("LOCALAPPDATA");
        return !string.IsNullOrWhiteSpace(localAppData)
            ? localAppData
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <returns>The accepted full path, or null (with a note) if the variable is refused.</returns>
    /// <remarks>
    /// Containment is a separator-terminated prefix check on full paths,
    /// so a sibling whose name shares the prefix (<c>temp2\...</c>) is refused.
    /// Comparison is case-insensitive.
    /// </remarks>
    internal static string? AcceptDevDirectory(
        string? repository, string variable, string requested, List<string> notes)
    {
        if (repository is null)
        {
            notes.Add($"{variable} игнорируется: приложение запущено не из клона репозитория.");
            return null;
        }

        string full;
        try
        {
            // A relative value resolves against the process's current directory, not the
            // repository. Any ".." is collapsed first, so temp\..\src ends up outside temp and is
            // refused.
            full = Path.GetFullPath(requested);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            notes.Add($"{variable} игнорируется: недопустимый путь.");
            return null;
        }

        // Both sides lose trailing separators before the check. With temp root C:\r\temp,
        // "C:\r\temp\a\" is accepted as C:\r\temp\a, while C:\r\temp itself and C:\r\temp2\a are
        // refused.
        var tempRoot = Path.GetFullPath(Path.Combine(repository, "temp"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalized = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (normalized.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        notes.Add($"{variable} игнорируется: каталог должен лежать внутри temp клона репозитория.");
        return null;
    }
}
