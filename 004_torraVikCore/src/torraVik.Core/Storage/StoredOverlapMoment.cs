/*
 * Immutable records hold one stored overlap moment, where a second voice overlaps an utterance,
 * with its processing state, retry count, revision and nested second-voice details; the
 * second-voice record picks the effective speaker, preferring a manual choice over the automatic
 * one.
 */
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;

namespace torraVik.Core.Storage;

/// <summary>
/// Record equality compares each positional value, and the interrupter list through its own Equals,
/// which for plain lists and arrays is reference identity. Omitted trailing arguments give the
/// Loopback channel, no refinement and null main texts.
/// </summary>
public sealed record StoredOverlapMoment(long Id,
                                         long Sequence,
                                         long UtteranceId,
                                         TimeSpan OverlapStart,
                                         TimeSpan OverlapDuration,
                                         bool MoreVoices,
                                         IReadOnlyList<long?> InterrupterSequences,
                                         bool Orphan,
                                         OverlapMomentState State,
                                         OverlapFailure? Failure,
                                         int AutoAttempts,
                                         long Revision,
                                         DateTimeOffset? ProcessedAt,
                                         StoredSecondVoice SecondVoice,
                                         StoredAutoMove AutoMove,
                                         long? MoveHintSequence,
                                         bool SameVoiceHint,
                                         AudioChannelKind Channel = AudioChannelKind.Loopback,
                                         string? MainRefinedText = null,
                                         OverlapRefinementState MainRefinedState = OverlapRefinementState.None,
                                         string? MainOriginalText = null);

public sealed record StoredSecondVoice(string? Text,
                                       string? RecognizedText,
                                       DateTimeOffset? EditedAt,
                                       TimeSpan Start,
                                       TimeSpan End,
                                       long? AutoSpeakerSequence,
                                       bool ManualSpeaker,
                                       long? ManualSpeakerSequence,
                                       StoredOverlapVoiceFile File)
{
    /// <summary>
    /// The flag alone chooses the source: with ManualSpeaker true, ManualSpeakerSequence null and
    /// AutoSpeakerSequence 4, the result is null, not 4.
    /// </summary>
    public long? SpeakerSequence => ManualSpeaker ? ManualSpeakerSequence : AutoSpeakerSequence;
}
