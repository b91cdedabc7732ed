using System.Reflection;

using torraVik.Core.Update;

using CustomAttributeExtensions = System.Reflection.CustomAttributeExtensions;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Reads the shipping version back out of the assembly instead of repeating it in UI code.
///
/// <para>
/// <c>&lt;Version&gt;</c> has to be a plain number, so the full version is held in
/// <c>&lt;InformationalVersion&gt;</c>. Headers and labels that hardcode either one drift out of
/// step with the package the reader actually installed, and nothing fails loudly when they do.
/// </para>
/// </summary>
internal sealed record AppVersionInfo(string Version, bool IsBeta)
{
    /// <summary>
    /// The assembly metadata key is matched exactly and case-sensitively.
    /// </summary>
    public const string BetaMetadataKey = "TalvetecBeta";
    public const string UnknownVersion = "0.0.0";

    public const string ProductName = "torraVik";
    public const string BetaLabel = "Beta";

    /// <summary>
    /// Read once, when the type is first used, so changing the assembly attributes afterwards has
    /// no effect.
    /// </summary>
    public static AppVersionInfo Current { get; } =
        FromAssembly(typeof(AppVersionInfo).Assembly);

    public static AppVersionInfo FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var informational = CustomAttributeExtensions
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>(assembly)?
            .InformationalVersion;

        // When the key appears more than once, only the first attribute counts.
        var metadata = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(static a => a.Key == BetaMetadataKey)?
            .Value;

        return Parse(informational, metadata);
    }

    /// <summary>
    /// The informational version may carry a SourceLink suffix (<c>+&lt;sha&gt;</c>) that must
    /// never reach a window title. Only the leading version is user-facing.
    /// </summary>
    public static AppVersionInfo Parse(string? informationalVersion, string? betaMetadata)
    {
        // For example, "1.4.0-beta.2+abc123" gives "1.4.0-beta.2". A null value, a blank one or a
        // bare "+abc123" falls back to UnknownVersion.
        var head = (informationalVersion ?? string.Empty).Split('+')[0].Trim();
        // Only "true" marks a beta, in any case and with surrounding spaces ignored. Anything
        // else, null included, is stable.
        var beta = string.Equals(betaMetadata?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

        return new AppVersionInfo(head.Length == 0 ? UnknownVersion : head, beta);
    }

    /// <summary>
    /// Beta is named plainly rather than with a bare <c>β</c> that some voices read as "Greek
    /// beta". Stable has no label at all, so a normal release is unchanged.
    /// </summary>
    public string WindowTitle => IsBeta
        ? $"{ProductName} {BetaLabel} {Version}"
        : $"{ProductName} {Version}";

    /// <summary>
    /// The given version in place of the assembly's, when one is known; otherwise
    /// <c>this</c> unchanged.
    /// </summary>
    public AppVersionInfo WithOverride(ProductVersion? version) => version is { } v
        ? this with { Version = v.ToString() }
        : this;

    /// <summary>
    /// One line for the About surface and for screen readers.
    /// </summary>
    public string AboutLine(System.Globalization.CultureInfo culture) =>
        UiText.Format(IsBeta ? "Settings_VersionBeta" : "Settings_Version", culture, Version);
}
