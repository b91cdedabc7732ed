/*
 * Wraps call card data for the History list and groups it by month or year, and search hits by
 * session. CallCardItem exposes the card's fields as bindable properties. Update swaps in a new
 * card and raises PropertyChanged only for the values that actually differ, so bindings refresh
 * just the parts that changed. CardGroup is an observable collection of rows keyed by title, kind,
 * year and month, while SearchGroup holds a session's hits alongside its identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

// One row of the History structure: a call card.
public sealed class CallCardItem : INotifyPropertyChanged
{
    /// <summary>
    /// All three arguments are required; the badge text is computed here from the badge, culture
    /// and percent and then cached.
    /// </summary>
    public CallCardItem(CallCardView card, SessionCard source, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(culture);
        Card = card;
        Source = source;
        Culture = culture;
        _badgeText = CallCardText.BadgeText(card.Badge, culture, card.BadgePercent);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public CallCardView Card { get; private set; }
    public SessionCard Source { get; private set; }
    public CultureInfo Culture { get; private set; }
    public long SessionId => Card.SessionId;
    public string Title => Card.Title;
    public string Meta => Card.Meta;
    public IReadOnlyList<ParticipantView> Participants => Card.Participants;
    public string? FirstUtterance => Card.FirstUtterance;
    public bool HasFirstUtterance => !string.IsNullOrEmpty(Card.FirstUtterance);
    public CallBadge Badge => Card.Badge;

    /// <summary>
    /// Kept as a field so Update can compare the old text with the new one before raising
    /// BadgeText.
    /// </summary>
    private string _badgeText;
    public string BadgeText => _badgeText;

    public bool HasBadge => Card.Badge != CallBadge.None;
    public bool CanDelete => Card.Badge != CallBadge.RecordingNow;

    /// <summary>
    /// A null source or culture keeps the current value. For example, a badge going from
    /// RecordingNow to None raises Badge, HasBadge and CanDelete, and raises BadgeText only if the
    /// formatted string differs.
    /// </summary>
    public void Update(CallCardView card, SessionCard? source = null, CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        CallCardView previousCard = Card;
        string previousBadgeText = _badgeText;
        Card = card;
        if (source != null)
        {
            Source = source;
        }
        if (culture != null)
        {
            Culture = culture;
        }
        // Recomputed on every call, even for an unchanged badge, because the percent or the
        // culture may have changed. It reads Culture after any replacement above.
        _badgeText = CallCardText.BadgeText(card.Badge, Culture, card.BadgePercent);
        if (!string.Equals(previousCard.Title, Card.Title, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(Title));
        }
        if (!string.Equals(previousCard.Meta, Card.Meta, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(Meta));
        }
        // The reference check skips the element-by-element comparison when both cards share the
        // same list instance.
        if (!ReferenceEquals(previousCard.Participants, Card.Participants) &&
            !ParticipantsEqual(previousCard.Participants, Card.Participants))
        {
            OnPropertyChanged(nameof(Participants));
        }
        // HasFirstUtterance is derived from FirstUtterance, so the two are raised together.
        if (!string.Equals(previousCard.FirstUtterance, Card.FirstUtterance, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(FirstUtterance));
            OnPropertyChanged(nameof(HasFirstUtterance));
        }
        if (previousCard.Badge != Card.Badge)
        {
            OnPropertyChanged(nameof(Badge));
            OnPropertyChanged(nameof(HasBadge));
            OnPropertyChanged(nameof(CanDelete));
        }
        if (!string.Equals(previousBadgeText, _badgeText, StringComparison.Ordinal))
        {
            OnPropertyChanged(nameof(BadgeText));
        }
    }

    /// <summary>
    /// Compares the lists in order with the element type's != operator, so the same participants in
    /// a different order count as a change.
    /// </summary>
    private static bool ParticipantsEqual(
        IReadOnlyList<ParticipantView> first,
        IReadOnlyList<ParticipantView> second)
    {
        if (first.Count != second.Count)
        {
            return false;
        }
        for (int index = 0; index < first.Count; index++)
        {
            if (first[index] != second[index])
            {
                return false;
            }
        }
        return true;
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

// One month or year grouping of the History structure.
public sealed class CardGroup : ObservableCollection<CallCardItem>
{
    public CardGroup(string title, CallGroupKind kind, int year, int month)
    {
        Title = title;
        Kind = kind;
        Year = year;
        Month = month;
    }

    public string Title { get; }
    public CallGroupKind Kind { get; }
    public int Year { get; }
    public int Month { get; }
}

// One Session's hits in a Search: the Session identity plus its snippets.
public sealed class SearchGroup : List<SearchHitView>
{
    /// <summary>
    /// The List constructor copies session.Hits here, so later changes to that sequence do not
    /// reach this group.
    /// </summary>
    public SearchGroup(SearchSessionView session)
        : base(session.Hits)
    {
        SessionId = session.SessionId;
        Title = session.Title;
        Meta = session.Meta;
    }

    public long SessionId { get; }
    public string Title { get; }
    public string Meta { get; }
}
