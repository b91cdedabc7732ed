using torraVik.Core.Storage;
using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>One date band of the call list. <see cref="Title"/> names the
/// period the band covers.</summary>
public sealed record CallGroup(
    CallGroupKind Kind, int Year, int Month, string Title, IReadOnlyList<SessionCard> Cards);

/// <summary>Builds the call list's date bands. Every decision takes the
/// calendar date explicitly; the caller passes the clock's local date.</summary>
public static class CallGroups
{
    /// <summary>Bands calls into Today · Yesterday · This week (first day of
    /// the week per <paramref name="culture"/>) · one per older month, newest
    /// first.</summary>
    public static IReadOnlyList<CallGroup> Group(
        IReadOnlyList<SessionCard> cards, DateTimeOffset now, CultureInfo culture) =>
        Append(Array.Empty<CallGroup>(), cards, now, culture);

    /// <summary>Extends existing bands with the next page, folding its rows
    /// into the trailing band when the bucket continues.</summary>
    public static IReadOnlyList<CallGroup> Append(
        IReadOnlyList<CallGroup> groups, IReadOnlyList<SessionCard> page,
        DateTimeOffset now, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(culture);

        var bands = new List<CallGroup>(groups);
        foreach (var card in page)
        {
            var (kind, year, month) = Classify(card.Summary.StartedAt.Date, now.Date, culture);
            if (bands.Count > 0 && bands[^1] is { } last
                && last.Kind == kind && last.Year == year && last.Month == month)
            {
                bands[^1] = last with { Cards = [.. last.Cards, card] };
                continue;
            }
            bands.Add(new CallGroup(kind, year, month,
                Title(kind, year, month, culture), [card]));
        }
        return bands;
    }

    private static (CallGroupKind Kind, int Year, int Month) Classify(
        DateTime date, DateTime today, CultureInfo culture)
    {
        if (date >= today) return (CallGroupKind.Today, 0, 0);
        if (date >= today.AddDays(-1)) return (CallGroupKind.Yesterday, 0, 0);
        var offset = ((int)today.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
        if (date >= today.AddDays(-offset)) return (CallGroupKind.ThisWeek, 0, 0);
        return (CallGroupKind.Month, date.Year, date.Month);
    }

    private static string Title(
        CallGroupKind kind, int year, int month, CultureInfo culture) => kind switch
    {
        CallGroupKind.Today => UiText.Get("Calls_Group_Today", culture),
        CallGroupKind.Yesterday => UiText.Get("Calls_Group_Yesterday", culture),
        CallGroupKind.ThisWeek => UiText.Get("Calls_Group_ThisWeek", culture),
        _ => MonthTitle(year, month, culture),
    };

    internal static string MonthTitle(int year, int month, CultureInfo culture)
    {
        var raw = new DateTime(year, month, 1).ToString("MMMM yyyy", culture);
        return raw.Length == 0
            ? raw
            : char.ToUpper(raw[0], culture) + raw[1..];
    }
}
