/*
 * Failure codes for diarization; StoredAudioSlices raises AudioMissing and AudioUnreadable.
 */
namespace torraVik.Core.Diarization;

/// <summary>Код ошибки разметки.</summary>
public enum DiarizationErrorCode
{
    AudioMissing,
    AudioUnreadable,
    EngineFailed,
    OverlapWithoutDiarization,
}
