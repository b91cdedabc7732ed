/*
 * Saves calls on chosen days through the store base class and checks the "Calls" page logic.
 * CallsListState loads the calls for a period and splits them into today, yesterday and month
 * bands, measured against a clock fixed in a +03:00 zone. PeriodFilter turns a period choice into
 * an open-ended start at local midnight. SearchView turns store search results into per-call hit
 * groups with highlighted matches, a count summary, or an empty-result sentence that names the
 * query.
 */
using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Tests.Core.Storage;
using torraVik.WinApp.Logic;

namespace torraVik.Tests.WinApp.Logic;

// Список разговоров и поиск так, как их строит страница «Разговоры»: из хранилища, по периоду, с подписями.
public sealed class CallsListTests : StoreFolder
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    [Fact]
    public async Task CallsAreBandedByDayAndFilteredByPeriod()
    {
        // This call falls in an earlier month, so it gets a month band instead of a day band.
        await RecordAsync(Monday.AddMonths(-1).AddDays(8), (AudioChannelKind.Loopback, "Февральский разговор"));
        await RecordAsync(Monday.AddDays(-1), (AudioChannelKind.Loopback, "Вчерашний разговор"));
        await RecordAsync(Monday, (AudioChannelKind.Loopback, "Сегодняшний разговор"));
        // "Now" is five hours into Monday, so Monday's call is today and the call a day earlier is
        // yesterday.
        var list = new CallsListState(new WinAppClock(Monday.AddHours(5)));

        // default passes an empty cancellation token.
        var all = await list.LoadFirstAsync(Store, PeriodChoice.AllTime, Ru, default);
        Assert.Equal(["Сегодня", "Вчера", "Февраль 2026"], all.Select(group => group.Title));
        Assert.Equal([CallGroupKind.Today, CallGroupKind.Yesterday, CallGroupKind.Month], all.Select(group => group.Kind));
        // All three calls fit on the first load, so there is nothing more to page in.
        Assert.False(list.HasMore);

        // Each period reloads from scratch, and the counts grow with it: one call today, two in
        // the week, three in the month.
        var today = await list.LoadFirstAsync(Store, PeriodChoice.Today, Ru, default);
        Assert.Equal(1, Assert.Single(today).Cards.Count);
        Assert.Equal(2, (await list.LoadFirstAsync(Store, PeriodChoice.Week, Ru, default)).Sum(group => group.Cards.Count));
        Assert.Equal(3, (await list.LoadFirstAsync(Store, PeriodChoice.Month, Ru, default)).Sum(group => group.Cards.Count));
    }

    [Fact]
    public void PeriodStartsAtLocalMidnightAndStaysOpen()
    {
        // An afternoon at +03:00, so every expected start below keeps that offset.
        var now = new DateTimeOffset(2026, 3, 2, 15, 30, 0, TimeSpan.FromHours(3));
        // All time has neither a start nor an end.
        Assert.Equal((null, null), PeriodFilter.Range(PeriodChoice.AllTime, now));
        // Today starts at local midnight and has no end.
        Assert.Equal((new DateTimeOffset(2026, 3, 2, 0, 0, 0, TimeSpan.FromHours(3)), null), PeriodFilter.Range(PeriodChoice.Today, now));
        // The week starts at midnight six days earlier, so it covers seven calendar days including
        // today.
        Assert.Equal(new DateTimeOffset(2026, 2, 24, 0, 0, 0, TimeSpan.FromHours(3)), PeriodFilter.Range(PeriodChoice.Week, now).From);
        // The year starts at midnight on the same day one year earlier.
        Assert.Equal(new DateTimeOffset(2025, 3, 2, 0, 0, 0, TimeSpan.FromHours(3)), PeriodFilter.Range(PeriodChoice.Year, now).From);
    }

    [Fact]
    public async Task SearchGroupsHitsWithHighlightsOrSaysNothingWasFound()
    {
        // Both lines contain the query word, once in lower case and once capitalised.
        var id = await RecordAsync(Monday, (AudioChannelKind.Microphone, "Обсудим бюджет проекта"),
            (AudioChannelKind.Loopback, "Бюджет уже утвердили"));
        await RecordAsync(Monday.AddDays(-1), (AudioChannelKind.Loopback, "Про погоду"));

        var view = SearchView.Build("бюджет", await Store.SearchAsync(new SearchRequest("бюджет"), default), Ru);

        // The summary counts calls and hits separately, with Russian plural forms.
        Assert.Equal("1 разговор, 2 совпадения", view.Summary);
        var session = Assert.Single(view.Sessions);
        Assert.Equal(id, session.SessionId);
        Assert.Equal(["Я", "Собеседники"], session.Hits.Select(hit => hit.Speaker));
        // The first highlight of each hit spans exactly the query, ignoring case, which also
        // covers the capitalised match.
        Assert.All(session.Hits, hit => Assert.Equal("бюджет",
            hit.Text.Substring(hit.Highlights[0].Start, hit.Highlights[0].Length), StringComparer.OrdinalIgnoreCase));
        // Complete results carry no truncation note.
        Assert.Null(view.TruncatedNote);

        // The padded query appears trimmed in the empty-result sentence.
        var none = SearchView.Build(" арбуз ", await Store.SearchAsync(new SearchRequest("арбуз"), default), Ru);
        Assert.Empty(none.Sessions);
        Assert.Equal("По запросу «арбуз» ничего не найдено.", none.EmptyText);
    }
}
