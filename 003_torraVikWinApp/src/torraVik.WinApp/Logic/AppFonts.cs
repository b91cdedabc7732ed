namespace torraVik.WinApp.Logic;

/// <summary>
/// Which bundled font face the window needs.
/// </summary>
public static class AppFonts
{
    /// <summary>
    /// <c>null</c> rather than a substitute, so a typo in a style surfaces as the system font the
    /// reader sees instead of as a quietly different family here.
    /// </summary>
    public static string? WinUiFamily(string alias)
    {
        // Null or empty never matches an alias.
        if (string.IsNullOrEmpty(alias))
        {
            return null;
        }

        foreach (var entry in All)
        {
            // Matching is ordinal and case-sensitive, and the first entry with the alias wins, so
            // aliases must stay unique.
            if (string.Equals(entry.Alias, alias, StringComparison.Ordinal))
            {
                return $"ms-appx:///{entry.File}#{entry.Family}";
            }
        }

        return null;
    }

    /// <summary>
    /// Regular and Bold share the family "Golos Text", so only the file tells them apart.
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } =
    [
        // File names keep the Google Fonts spelling; the style key is the name everything else
        // uses, since two typographies do not need two spellings.
        new("GolosText-Regular.ttf", "GolosRegular", "Golos Text"),
        new("GolosText-Medium.ttf", "GolosMedium", "Golos Text Medium"),
        new("GolosText-SemiBold.ttf", "GolosSemiBold", "Golos Text SemiBold"),
        new("GolosText-Bold.ttf", "GolosBold", "Golos Text"),
        new("JetBrainsMono-Regular.ttf", "JetBrainsMonoRegular", "JetBrains Mono"),
        new("JetBrainsMono-Medium.ttf", "JetBrainsMonoMedium", "JetBrains Mono Medium"),
        new("Unbounded-Bold.ttf", "UnboundedBold", "Unbounded"),
    ];

    /// <param name="File">The file in the package's <c>Fonts/</c> folder.</param>
    /// <param name="Alias">What <c>AddFont</c> registers, and what styles name.</param>
    /// <param name="Family">The family name XAML resolves.</param>
    public sealed record Entry(string File, string Alias, string Family);
}
