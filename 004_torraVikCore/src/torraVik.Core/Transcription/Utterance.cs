namespace torraVik.Core.Transcription;

using torraVik.Core.Audio;

/// <summary>
/// One recognized utterance from one channel.
///
/// <para>
/// <paramref name="Sequence"/> is assigned by the STT worker in the order it
/// publishes utterances.
/// </para>
/// <para>
/// <paramref name="Latency"/> is the time from the end of the segment to text-ready,
/// and is <see langword="null"/> for drain mode (offline: no real-time deadline exists).
/// </para>
/// </summary>
public sealed record Utterance(
    long Sequence,
    AudioChannelKind Channel,
    SpeakerRole Role,
    TimeSpan Start,
    TimeSpan End,
    string Text,
    TimeSpan? Latency);
