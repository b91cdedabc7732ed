using System.Reflection;

namespace torraVik.WinApp.Services;

/// <summary>
/// Provides a test-only, process-local switch for update testing.
/// It reads a single allowlisted <see cref="AssemblyMetadataAttribute"/> with
/// key <see cref="MetadataKey"/> ("TalvetecUpdateTestMode"); the value is true only
/// when that key carries the exact case-insensitive value "true". The
/// effective result for the running assembly is exposed via
/// <see cref="IsEnabled"/> and cached at class-initialization time.
/// </summary>
internal static class UpdateTestMode
{
    /// <summary>
    /// The assembly metadata key that enables update test mode.
    /// </summary>
    public const string MetadataKey = "TalvetecUpdateTestMode";

    /// <summary>
    /// Evaluates the update test mode for a supplied assembly without reading
    /// any environment variables. This helper exists so the logic can be
    /// exercised directly in tests.
    /// </summary>
    /// <param name="assembly">The assembly whose metadata is inspected.</param>
    /// <returns>
    /// <see langword="true"/> only when the allowlisted metadata key exists
    /// with the case-insensitive value "true" (surrounding whitespace ignored);
    /// otherwise <see langword="false"/>.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="assembly"/> is null.</exception>
    public static bool FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        // Only the first attribute whose key matches exactly (ordinal, case-sensitive) counts, so
        // a later duplicate key is ignored.
        string? value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value;

        // A missing attribute or a null value gives false; " TRUE " gives true, while "yes" or "1"
        // gives false.
        return string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether test mode is enabled for the current (host) assembly. Resolved
    /// once at class initialization and cached for the lifetime of the process.
    /// </summary>
    public static bool IsEnabled { get; } = FromAssembly(typeof(UpdateTestMode).Assembly);
}
