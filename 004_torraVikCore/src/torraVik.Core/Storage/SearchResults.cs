/*
 * Immutable records for transcript search: a request with query text and optional session,
 * date-range and speaker filters, one hit per matching utterance with its session, channel,
 * speaker, timing and highlight spans, and the overall result with totals and query terms.
 */
using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

/// <summary>
/// Only Text is required; the filters stay null unless set with init.
/// </summary>
public sealed record SearchRequest(string Text)
{
    public long? SessionId { get; init; }
    public int Limit { get; init; } = 50;
    public DateTimeOffset? StartedFrom { get; init; }
    public DateTimeOffset? StartedBefore { get; init; }
    public IReadOnlyList<string>? SpeakerNames { get; init; }
}

public sealed record SearchHit(
    long SessionId,
    DateTimeOffset SessionStartedAt,
    string? SessionTitle,
    long UtteranceId,
    long Sequence,
    AudioChannelKind Channel,
    SpeakerRole Role,
    string SpeakerLabel,
    TimeSpan Start,
    TimeSpan End,
    string Text,
    IReadOnlyList<TextSpan> Highlights,
    int? SpeakerCluster = null,
    string? SpeakerDisplayName = null,
    long? OverlapMomentId = null);

public sealed record SearchResults(
    IReadOnlyList<SearchHit> Hits,
    int TotalHits,
    int TotalSessions,
    IReadOnlyList<string> Terms);
