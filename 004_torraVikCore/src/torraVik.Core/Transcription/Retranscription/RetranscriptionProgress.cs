/*
 * Immutable snapshot of a retranscription run's progress: its stage, an optional current channel,
 * processed and total audio time, percent complete, and an optional remaining-time estimate.
 */
using System;
using torraVik.Core.Audio;

namespace torraVik.Core.Transcription.Retranscription;

public sealed record RetranscriptionProgress(
    RetranscriptionStage Stage,
    AudioChannelKind? CurrentChannel,
    TimeSpan ProcessedAudioDuration,
    TimeSpan TotalAudioDuration,
    double PercentCompleted,
    TimeSpan? EstimatedTimeRemaining);
