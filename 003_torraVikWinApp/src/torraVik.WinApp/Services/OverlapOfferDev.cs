using System.Globalization;

namespace torraVik.WinApp.Services;

/// <summary>
/// Ofrecimiento inventado para desarrollo: una grabación y el retraso tras el que se ofrece.
/// </summary>
public sealed record OverlapOfferDevItem(long SessionId, TimeSpan Delay);

/// <param name="Items">
/// Ofrecimientos que se añaden tras el retraso; vacía sin variable.
/// </param>
public sealed record OverlapOfferDevOptions(IReadOnlyList<OverlapOfferDevItem> Items)
{
    public static OverlapOfferDevOptions None { get; } = new(Array.Empty<OverlapOfferDevItem>());

    /// <summary>El retraso máximo que acepta la variable.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// TALVETEC_DEV_OVERLAP_OFFER=SessionId[@segundos][,…], p. ej.
    /// 42@90,43 — solo desde un clon del repositorio, nunca en una instalación.
    /// </summary>
    public const string Variable = "TALVETEC_DEV_OVERLAP_OFFER";

    /// <summary>
    /// Por qué no se aplicó algo, en una línea cada una.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    public static OverlapOfferDevOptions Resolve(AppPaths paths, Func<string, string?> getEnvironmentVariable)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);

        var raw = getEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return None;
        }

        // Outside a repository clone the variable is ignored, but a note is still returned so the
        // reason is visible.
        if (paths.RepositoryRoot is null)
        {
            return None with
            {
                Notes = new[] { "Переменная разработки TALVETEC_DEV_OVERLAP_OFFER действует только из клона репозитория и игнорируется." }
            };
        }

        var items = new List<OverlapOfferDevItem>();
        var notes = new List<string>();
        // The index counts empty entries too, so the 1-based position in a note matches the raw
        // text. In "42,,x" the empty entry is skipped silently and the note names element 3.
        foreach (var (text, index) in raw.Split(',', StringSplitOptions.TrimEntries).Select((text, index) => (text, index)))
        {
            if (text.Length == 0)
            {
                continue;
            }

            if (!TryParseItem(text, out var item))
            {
                notes.Add($"{Variable}: элемент {index + 1} пропущен — ожидается «номер созвона» или «номер@секунды», секунды 0…{(int)MaxDelay.TotalSeconds}.");
                continue;
            }

            items.Add(item!);
        }

        // Valid items and notes for rejected entries come back together. An all-invalid value
        // yields empty Items with one note per bad entry.
        return new OverlapOfferDevOptions(items) { Notes = notes };
    }

    private static bool TryParseItem(string text, out OverlapOfferDevItem? item)
    {
        item = null;
        var parts = text.Split('@', StringSplitOptions.TrimEntries);
        // NumberStyles.None rejects signs, spaces and separators, and ids of zero or below are
        // refused.
        if (parts.Length is < 1 or > 2
            || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var sessionId)
            || sessionId <= 0)
        {
            return false;
        }

        var seconds = 0;
        // Without "@" the delay is 0. "42@90" gives 90 s, "42@601" exceeds the 600 s limit, and
        // "42@" fails to parse. Any of these failures drops the whole entry.
        if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds) || seconds > MaxDelay.TotalSeconds))
        {
            return false;
        }

        item = new OverlapOfferDevItem(sessionId, TimeSpan.FromSeconds(seconds));
        return true;
    }
}
