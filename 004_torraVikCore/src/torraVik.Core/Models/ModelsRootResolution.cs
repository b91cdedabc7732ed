/*
 * Picks the models root by precedence: command line, then TORRAVIK_MODELS_DIR, then MODELS_DIR,
 * then the supplied default. It returns an absolute path together with the source that won. The
 * environment lookup is passed in, so callers can substitute it.
 */
using System;
using System.IO;

namespace torraVik.Core.Models;

public sealed record ModelsRootResolution(string Path, ModelsRootSource Source);

/// <summary>
/// Detta lag äger precedensregeln.
/// </summary>
public static class ModelsRootResolver
{
    public const string TorraVikVariable = "TORRAVIK_MODELS_DIR";
    public const string ModelsDirVariable = "MODELS_DIR";

    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "torraVik", "models");

    public static ModelsRootResolution Resolve(
        string? commandLineValue,
        Func<string, string?> getEnvironmentVariable,
        string defaultRoot)
    {
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        // The default is checked even when a higher source wins, so a blank default always throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultRoot);

        // VAD: endast whitespace/null låter nästa prioritet gälla.
        if (!string.IsNullOrWhiteSpace(commandLineValue))
            return Full(commandLineValue, ModelsRootSource.CommandLine);

        // A whitespace-only value counts as unset; for example, TORRAVIK_MODELS_DIR=" " falls
        // through to MODELS_DIR.
        var torraVik = getEnvironmentVariable(TorraVikVariable);
        if (!string.IsNullOrWhiteSpace(torraVik))
            return Full(torraVik, ModelsRootSource.EnvironmentTorraVik);

        var modelsDir = getEnvironmentVariable(ModelsDirVariable);
        if (!string.IsNullOrWhiteSpace(modelsDir))
            return Full(modelsDir, ModelsRootSource.EnvironmentModelsDir);

        return Full(defaultRoot, ModelsRootSource.Default);
    }

    /// <summary>
    /// A relative path resolves against the current working directory.
    /// </summary>
    private static ModelsRootResolution Full(string path, ModelsRootSource source)
        => new(System.IO.Path.GetFullPath(path), source);
}
