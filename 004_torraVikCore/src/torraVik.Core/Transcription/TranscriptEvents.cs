using System;

using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Base notification emitted by a transcription session.
/// </summary>
/// <param name="At">Elapsed session time when the notification was produced.</param>
public abstract record TranscriptEvent(TimeSpan At);

/// <summary>
/// Notification that an utterance is available.
/// </summary>
/// <param name="At">Elapsed session time when recognition completed.</param>
/// <param name="Utterance">The recognized or failed utterance.</param>
public sealed record UtteranceRecognized(TimeSpan At, Utterance Utterance) : TranscriptEvent(At);

/// <summary>
/// Notification that a capture channel changed state.
/// </summary>
/// <param name="At">Elapsed session time when the state changed.</param>
/// <param name="Channel">The capture channel.</param>
/// <param name="Status">The new channel status.</param>
public sealed record ChannelStatusChanged(
    TimeSpan At,
    AudioChannelKind Channel,
    AudioSourceStatus Status)
    : TranscriptEvent(At);

/// <summary>
/// Notification that the session state changed.
/// </summary>
/// <param name="At">Elapsed session time when the state changed.</param>
/// <param name="State">The new session state.</param>
/// <param name="Reason">Optional state reason.</param>
public sealed record SessionStateChanged(
    TimeSpan At,
    SessionState State,
    string? Reason = null)
    : TranscriptEvent(At);

/// <summary>
/// Notification about a recoverable transcription warning.
/// </summary>
/// <param name="At">Elapsed session time when the warning was produced.</param>
/// <param name="Code">The warning code.</param>
/// <param name="Channel">The related channel, when known.</param>
/// <param name="Message">Human-readable warning detail.</param>
public sealed record PipelineWarning(
    TimeSpan At,
    PipelineWarningCode Code,
    AudioChannelKind? Channel,
    string Message)
    : TranscriptEvent(At);
