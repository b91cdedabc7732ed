/*
 * Declares private, immutable positional records nested in SessionStore that group import results
 * and utterance row fields. Record equality compares every listed value, so two instances are
 * equal only when all of their fields match.
 */
using System.IO.Compression;
using System.Text.Json;
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
    private sealed partial record SessionGuard;

    /// <summary>
    /// Equality needs State, FaultReason and DurationMs all to agree, so summaries differing only
    /// in duration are treated as distinct.
    /// </summary>
    private sealed record ImportSummary(
        StoredSessionState State,
        string FaultReason,
        long DurationMs);

    /// <summary>
    /// Construction is positional, so arguments must follow this exact order; the three trailing
    /// int counts are easy to swap silently.
    /// </summary>
    private sealed record ImportWritten(
        ImportOutcome Existing,
        string Uid,
        long SessionId,
        int Utterances,
        int Events,
        int Skipped);

    /// <summary>
    /// Channel is optional and defaults to Loopback, so a caller that omits it gets the loopback
    /// channel rather than a compile error.
    /// </summary>
    private sealed record VoiceRow(
        OverlapMomentState State,
        bool Orphan,
        string Text,
        string Recognized,
        bool Edited,
        long Revision,
        long UtteranceId,
        AudioChannelKind Channel = AudioChannelKind.Loopback);

    private sealed partial record MomentForSave(
        long Revision,
        long UtteranceId,
        string VoicePath,
        long? MovedFromSpeakerId,
        int? MovedFromCluster,
        int AutoAttempts,
        long? HintUtteranceId,
        bool SameVoiceHint,
        long SpeakerId,
        UtteranceSpeakerSource Source,
        AudioChannelKind Channel = AudioChannelKind.Loopback,
        long? UtteranceEditedAtMs = null,
        string? UtteranceText = null);
}
