/*
 * Immutable settings for a retranscription run; by default both channels are targeted,
 * auto-diarization is on, and no custom audio paths or diarization threshold are set.
 */
using torraVik.Core.Audio;

namespace torraVik.Core.Transcription.Retranscription;

public sealed record RetranscriptionOptions(
    RetranscriptionTargetChannel TargetChannel = RetranscriptionTargetChannel.Both,
    bool AutoDiarize = true,
    string? CustomLoopbackAudioPath = null,
    string? CustomMicAudioPath = null,
    float? DiarizationThreshold = null);
