using System.Globalization;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Превращает сырую выдачу поиска в то, что показывает страница «Разговоры»: группирует по разговору,
/// подрезает до <see cref="Limit"/> строк, подбирает подпись спикера. Статическая и без состояния.
/// </summary>
public static class SearchView
{
    /// <summary>Предел строк выдачи — разговор «2+ часаный» даст тысячи совпадений; рисовать столько = встать процессор.</summary>
    public const int Limit = 200;

    public static SearchViewState Build(string query, SearchResults results, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(culture);

        var summary = UiText.Format("Calls_SearchSummary", culture,
            UiText.Plural(results.TotalSessions, "Calls_Count_One", "Calls_Count_Few", "Calls_Count_Many", culture),
            UiText.Plural(results.TotalHits, "Calls_Matches_One", "Calls_Matches_Few", "Calls_Matches_Many", culture));

        if (results.TotalHits == 0 || results.Hits.Count == 0)
            return new SearchViewState([], summary, null, UiText.Format("Calls_SearchNothingFound", culture, query.Trim()));

        // Предел именно по строкам выдачи, а не по числу групп: один длинный разговор
        // иначе дал бы все строки разом.
        var shown = results.Hits.Count > Limit ? results.Hits.Take(Limit).ToList() : results.Hits;

        var sessions = new List<SearchSessionView>();
        foreach (var group in shown.GroupBy(hit => hit.SessionId))
        {
            var first = group.First();
            var title = string.IsNullOrWhiteSpace(first.SessionTitle)
                ? UiText.Format("Calls_UntitledTitle", culture, first.SessionStartedAt)
                : first.SessionTitle;
            var meta = UiText.Format("Calls_SearchSessionMeta", culture, first.SessionStartedAt);
            var hits = group.Select(hit => new SearchHitView(
                hit.SessionId, hit.Sequence,
                Speaker(hit, culture),
                SpeakerNames.ColorSlot(hit.Role, hit.SpeakerCluster),
                TimeText.Timecode(hit.Start),
                hit.Text,
                hit.Highlights)).ToList();
            sessions.Add(new SearchSessionView(group.Key, title, meta, hits));
        }

        var truncated = results.TotalHits > shown.Count
            ? UiText.Format("Calls_SearchTruncated", culture, shown.Count)
            : null;
        return new SearchViewState(sessions, summary, truncated, null);
    }

    /// <summary>Подпись строки с ее происхождением — как в карточке наложенного момента: спикер всегда виден.</summary>
    private static string Speaker(SearchHit hit, CultureInfo culture)
    {
        // Неразобранный второй голос — «Голос из наложения» (как он подписан в карточке), а не «Микрофон».
        var name = hit.OverlapMomentId is not null && hit.Role == SpeakerRole.Microphone
                   && hit.SpeakerCluster is null && string.IsNullOrWhiteSpace(hit.SpeakerDisplayName)
            ? UiText.Get("SecondVoice_Undetermined", culture)
            : SpeakerNames.For(hit.Role, hit.SpeakerCluster, hit.SpeakerDisplayName, culture);
        return hit.OverlapMomentId is null
            ? name
            : name + " " + UiText.Get("SecondVoice_SearchMark", culture);
    }
}
