/*
 * Chooses the store directory by precedence: a non-blank command-line value wins, then a non-blank
 * TORRAVIK_STORE_DIR, then the supplied default. Blank or whitespace values count as absent, and
 * the result pairs an absolute path with the source that supplied it.
 */
namespace torraVik.Core.Storage;

public sealed record StoreRootResolution(string Path, StoreRootSource Source);

public static class StoreRootResolver
{
    public const string Variable = "TORRAVIK_STORE_DIR";

    public static string DefaultRoot { get; } =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "torraVik",
            "store"
        );

    public static StoreRootResolution Resolve(
        string? commandLineValue,
        Func<string, string?> getEnvironmentVariable,
        string defaultRoot
    )
    {
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultRoot);
        // A value of "   " falls through to the environment variable instead of being used.
        if (!string.IsNullOrWhiteSpace(commandLineValue))
        {
            return Full(commandLineValue, StoreRootSource.CommandLine);
        }
        string? environmentValue = getEnvironmentVariable(Variable);
        return !string.IsNullOrWhiteSpace(environmentValue)
            ? Full(environmentValue, StoreRootSource.Environment)
            : Full(defaultRoot, StoreRootSource.Default);
    }

    private static StoreRootResolution Full(string path, StoreRootSource source) =>
        new(System.IO.Path.GetFullPath(path), source);
}
