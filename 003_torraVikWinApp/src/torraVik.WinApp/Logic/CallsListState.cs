using torraVik.Core.Storage;
using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>The Calls list's data core: folds pages from the store into date
/// bands, one as-of <c>DateTimeOffset</c> per session so every page filters
/// and bands on the same instant. No UI dependency: load and paging are
/// plain awaits, directly specifiable on the headless host.</summary>
public sealed class CallsListState(TimeProvider timeProvider)
{
    /// <summary>Server portion of the infinite scroll.</summary>
    public const int PageSize = 30;

    private DateTimeOffset _now;
    private PeriodChoice _period;
    private IReadOnlyList<string>? _speakerNames;
    private int _offset;

    /// <summary>The loaded bands. Reassigned on every load and page; starts
    /// empty.</summary>
    public IReadOnlyList<CallGroup> Groups { get; private set; } = Array.Empty<CallGroup>();

    /// <summary>Every loaded card, flattened across the bands, in band order.</summary>
    public IReadOnlyList<SessionCard> Cards =>
        Groups.SelectMany(group => group.Cards).ToList();

    /// <summary>Another server page may exist.</summary>
    public bool HasMore { get; private set; }

    /// <summary>How many rows the server has returned so far.</summary>
    public int Loaded => _offset;

    /// <summary>Resets and loads the first page of <paramref name="period"/>.</summary>
    public async Task<IReadOnlyList<CallGroup>> LoadFirstAsync(
        SessionStore store, PeriodChoice period, CultureInfo culture,
        CancellationToken cancellationToken, IReadOnlyList<string>? speakerNames = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(culture);

        var now = timeProvider.GetLocalNow();
        var page = await store
            .ListSessionCardsAsync(Query(period, now, 0, speakerNames), cancellationToken)
            .ConfigureAwait(true);
        _now = now;
        _period = period;
        _speakerNames = speakerNames;
        _offset = page.Count;
        HasMore = page.Count == PageSize;
        Groups = CallGroups.Group(page, now, culture);
        return Groups;
    }

    /// <summary>Appends the next page; when there is none, returns the bands
    /// untouched.</summary>
    public async Task<IReadOnlyList<CallGroup>> LoadNextAsync(
        SessionStore store, CultureInfo culture, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(culture);
        if (!HasMore) return Groups;

        var page = await store
            .ListSessionCardsAsync(
                Query(_period, _now, _offset, _speakerNames), cancellationToken)
            .ConfigureAwait(true);
        _offset += page.Count;
        HasMore = page.Count == PageSize;
        Groups = CallGroups.Append(Groups, page, _now, culture);
        return Groups;
    }

    /// <summary>Swaps a loaded card in place. <c>false</c> when the card is
    /// not loaded.</summary>
    public bool Replace(SessionCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        for (var bandIndex = 0; bandIndex < Groups.Count; bandIndex++)
        {
            var band = Groups[bandIndex];
            for (var cardIndex = 0; cardIndex < band.Cards.Count; cardIndex++)
            {
                if (band.Cards[cardIndex].Summary.Id != card.Summary.Id) continue;
                var cards = band.Cards.ToList();
                cards[cardIndex] = card;
                var bands = Groups.ToList();
                bands[bandIndex] = band with { Cards = cards };
                Groups = bands;
                return true;
            }
        }
        return false;
    }

    private static SessionListQuery Query(
        PeriodChoice period, DateTimeOffset now, int offset,
        IReadOnlyList<string>? speakerNames)
    {
        var (from, before) = PeriodFilter.Range(period, now);
        return new SessionListQuery
        {
            Limit = PageSize,
            Offset = offset,
            StartedFrom = from,
            StartedBefore = before,
            SpeakerNames = speakerNames,
        };
    }
}
