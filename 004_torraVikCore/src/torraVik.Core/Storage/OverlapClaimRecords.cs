/*
 * Positional records that carry utterance and overlap-moment fields, with defaults so callers may
 * omit the trailing ones.
 */
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace torraVik.Core.Storage;

/// <summary>
/// Bundles a moment id with a stored utterance and speaker so one value returns all three.
/// </summary>
public sealed record ApplySecondVoiceResult(
    long MomentId,
    StoredUtterance Utterance,
    StoredSpeaker Speaker);

/// <summary>
/// Cluster, EditedAtMs and Text may be null; Channel defaults to Loopback when omitted.
/// </summary>
internal sealed record OverlapClaimUtterance(
    long Sequence,
    long UtteranceId,
    long StartMs,
    long EndMs,
    long SpeakerId,
    int? Cluster,
    UtteranceSpeakerSource Source,
    string RecognizedText,
    AudioChannelKind Channel = AudioChannelKind.Loopback,
    long? EditedAtMs = null,
    string? Text = null);

/// <summary>
/// OverlapStartMs and OverlapMs default to zero and Channel to Loopback when left out.
/// </summary>
internal sealed record OverlapClaimMoment(
    long MomentId,
    long Sequence,
    long Revision,
    OverlapMomentState State,
    long? MovedFromSpeakerId,
    int? MovedFromCluster,
    int VoiceGeneration,
    long OverlapStartMs = 0,
    long OverlapMs = 0,
    AudioChannelKind Channel = AudioChannelKind.Loopback);
