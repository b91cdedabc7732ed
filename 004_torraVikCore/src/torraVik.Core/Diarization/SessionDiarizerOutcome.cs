using System.Buffers;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Diarization;

/// <summary>
/// What one offline "who spoke where" run for a saved session produced: its state and
/// reason, the speaker count, the speech and processing time, whether the audio was
/// erased, and the result when there is one.
/// </summary>
public sealed record SessionDiarizerOutcome(
    long SessionId,
    AudioChannelKind Channel,
    DiarizationState State,
    DiarizationReason Reason,
    int SpeakerCount,
    TimeSpan Speech,
    TimeSpan Processing,
    bool AudioErased,
    DiarizationResult? Result = null);
