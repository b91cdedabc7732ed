using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

/// <summary>Persisted speaker row.</summary>
public sealed record StoredSpeaker(
    long Id,
    AudioChannelKind Channel,
    SpeakerRole Role,
    int? Cluster,
    string? DisplayName)
{
    /// <summary>Compact on-screen speaker label.</summary>
    public string Label => SpeakerLabels.For(Role, Cluster, DisplayName);
}

/// <summary>Persisted utterance row.</summary>
public sealed record StoredUtterance(
    long Id,
    long Sequence,
    AudioChannelKind Channel,
    long SpeakerId,
    TimeSpan Start,
    TimeSpan End,
    TimeSpan PublishedAt,
    TimeSpan? Latency,
    string Text,
    string RecognizedText,
    DateTimeOffset? EditedAt,
    UtteranceSpeakerSource SpeakerSource = UtteranceSpeakerSource.Channel);

/// <summary>Persisted audit event.</summary>
public sealed record StoredEvent(
    TimeSpan At,
    StoredEventKind Kind,
    AudioChannelKind? Channel,
    string? Code,
    string? Device,
    string? Message);
