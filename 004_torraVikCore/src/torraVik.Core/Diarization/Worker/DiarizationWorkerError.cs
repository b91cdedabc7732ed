/*
 * Error codes of the diarization worker. AudioMissing, AudioUnreadable and EngineFailed share
 * names with DiarizationErrorCode members.
 */
namespace torraVik.Core.Diarization.Worker;

/// <summary>Код ошибки исполнителя разметки.</summary>
public enum DiarizationWorkerError
{
    BadArguments,
    ModelsUnavailable,
    ModelsCorrupted,
    ModelPathEncoding,
    StoreUnavailable,
    SessionNotFound,
    SessionInUse,
    DiarizationInProgress,
    AudioMissing,
    AudioUnreadable,
    EngineFailed,
    StartFailed,
    Unexpected,
}
