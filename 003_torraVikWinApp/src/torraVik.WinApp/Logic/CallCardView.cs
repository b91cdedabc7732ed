/*
 * Turns a stored session card, plus an optional in-app diarization run, into a display-ready card:
 * title, meta line, participants with names, initials and colour slots, a shortened first
 * utterance, and a status badge. Build calls the helpers below in turn. A badge percent is set
 * only when the badge is Diarizing and the run is Running, and it is clamped to 0–100. BadgeText
 * later turns the badge and percent into localized text.
 */
using torraVik.Core.Storage;
using torraVik.WinApp.Services;
using System.Globalization;

namespace torraVik.WinApp.Logic;

public sealed record CallCardView(long SessionId, string Title, string Meta,
    IReadOnlyList<ParticipantView> Participants, string? FirstUtterance, CallBadge Badge,
    int? BadgePercent = null);

/// <summary>Pure formatting helpers of <see cref="CallCardView"/> — no
/// dependencies, so they are exercised directly.</summary>
public static class CallCardText
{
    /// <summary>Cap of the card's preview line: a call that opens with an
    /// essay must not make its card an essay.</summary>
    public const int FirstUtteranceLimit = 140;

    public static CallCardView Build(
        SessionCard card, DiarizationRunState? appRun, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(culture);

        var summary = card.Summary;
        var title = TitleOf(summary, culture);
        var participants = new List<ParticipantView>();
        foreach (var speaker in card.Speakers)
        {
            var name = SpeakerNames.For(
                speaker.Role, speaker.Cluster, speaker.DisplayName, culture);
            participants.Add(new ParticipantView(
                speaker.Id, name, SpeakerNames.Initials(name, culture),
                SpeakerNames.ColorSlot(speaker.Role, speaker.Cluster), speaker.Utterances));
        }
        var badge = BadgeOf(card, appRun);
        // A Queued run also yields Diarizing but no percent, so BadgeText falls back to the text
        // without a number. A Running run reporting 130 is shown as 100.
        int? badgePercent = badge == CallBadge.Diarizing
            && appRun is { Kind: DiarizationRunKind.Running } ? appRun.Percent : null;
        return new CallCardView(
            summary.Id, title, Meta(summary, culture), participants,
            FirstUtterance(card.FirstUtterance), badge,
            badgePercent.HasValue ? Math.Clamp(badgePercent.Value, 0, 100) : null);
    }

    /// <summary>Title = the call's own <see cref="SessionListItem.Title"/>;
    /// untitled calls show their date — never "Audio N".</summary>
    public static string TitleOf(SessionListItem summary, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(culture);
        // A whitespace-only title counts as untitled, so the card falls back to the start time.
        return string.IsNullOrWhiteSpace(summary.Title)
            ? UiText.Format("Calls_UntitledTitle", culture, summary.StartedAt)
            : summary.Title!;
    }

    /// <summary>Compact "When · Duration" (+ a translated interruption mark).</summary>
    public static string MetaOf(SessionListItem summary, CultureInfo culture) =>
        Meta(summary, culture);

    private static string Meta(SessionListItem summary, CultureInfo culture)
    {
        // A session with no stored duration shows a zero duration rather than failing.
        var duration = TimeText.Duration(summary.Duration ?? TimeSpan.Zero, culture);
        // Faulted and Interrupted sessions pick their own resource keys. Every other state uses
        // the plain meta format with the same two arguments.
        var key = summary.State switch
        {
            StoredSessionState.Faulted => "Calls_Meta_Faulted",
            StoredSessionState.Interrupted => "Calls_Meta_Interrupted",
            _ => "Calls_Meta",
        };
        return UiText.Format(key, culture, summary.StartedAt, duration);
    }

    private static string? FirstUtterance(SessionCardUtterance? utterance)
    {
        if (utterance is null || string.IsNullOrWhiteSpace(utterance.Text)) return null;
        var text = utterance.Text.Trim();
        // A 200-character utterance keeps its first 140 characters, drops trailing whitespace and
        // gains an ellipsis, so the result never exceeds 141 characters. Exactly 140 characters is
        // kept unchanged.
        return text.Length <= FirstUtteranceLimit
            ? text
            : text[..FirstUtteranceLimit].TrimEnd() + "…";
    }

    /// <summary>
    /// Only Diarizing uses the percent. None, and any other badge, yields null, so the card shows
    /// no badge text.
    /// </summary>
    public static string? BadgeText(
        CallBadge badge, CultureInfo culture, int? percent = null) => badge switch
    {
        CallBadge.RecordingNow => UiText.Get("Calls_Badge_RecordingNow", culture),
        CallBadge.Diarizing => percent is { } value
            ? UiText.Format("Calls_Badge_DiarizingPercent", culture, value)
            : UiText.Get("Calls_Badge_Diarizing", culture),
        CallBadge.AwaitingDiarization => UiText.Get("Calls_Badge_Awaiting", culture),
        _ => null,
    };

    /// <summary>Recording beats the app's own run, which beats the stored
    /// diarization state.</summary>
    private static CallBadge BadgeOf(SessionCard card, DiarizationRunState? appRun)
    {
        if (card.Summary.IsRecordingNow) return CallBadge.RecordingNow;
        // This check must come before the next one. Otherwise a background request waiting in the
        // queue would show as Diarizing instead of Awaiting.
        if (appRun is { Kind: DiarizationRunKind.Queued, Request: DiarizationRequestKind.Background })
            return CallBadge.AwaitingDiarization;
        if (appRun is { Kind: DiarizationRunKind.Queued or DiarizationRunKind.Running })
            return CallBadge.Diarizing;
        // A stored Running state shows as Diarizing only when IsRunningNow is true. Otherwise an
        // effective state of Pending or Running shows as Awaiting, and anything else shows no
        // badge.
        return card.Diarization switch
        {
            { State: DiarizationState.Running, IsRunningNow: true } => CallBadge.Diarizing,
            {
                EffectiveState: DiarizationState.Pending or DiarizationState.Running
            } => CallBadge.AwaitingDiarization,
            _ => CallBadge.None,
        };
    }
}
