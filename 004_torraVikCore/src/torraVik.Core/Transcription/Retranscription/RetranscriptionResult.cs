/*
 * Immutable summary of a retranscription for one session: the channel choice, counts of
 * utterances, speakers and new overlaps, audio and processing durations, and a real-time factor.
 */
using System;
using torraVik.Core.Audio;

namespace torraVik.Core.Transcription.Retranscription;

public sealed record RetranscriptionResult(
    long SessionId,
    RetranscriptionTargetChannel TargetChannel,
    int TotalUtterances,
    int TotalSpeakers,
    int NewOverlapsDetected,
    TimeSpan AudioDuration,
    TimeSpan ProcessingDuration,
    double RealTimeFactor);
