/*
 * Error codes of the overlap worker. DiarizationInProgress also appears among the diarization
 * worker's error codes.
 */
namespace torraVik.Core.Overlaps.Worker;

/// <summary>Код ошибки исполнителя наложений.</summary>
public enum OverlapWorkerError
{
    BadArguments,
    ModelsUnavailable,
    ModelsCorrupted,
    StoreUnavailable,
    SessionNotFound,
    OverlapProcessingInProgress,
    DiarizationInProgress,
    AudioUnavailable,
    RuntimeMismatch,
    EngineLoadFailed,
    EngineFailed,
    OutOfMemory,
    Unexpected,
}
