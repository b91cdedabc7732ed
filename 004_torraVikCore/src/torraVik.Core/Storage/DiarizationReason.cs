namespace torraVik.Core.Storage;

/// <summary>Причина исхода разметки; в колонке — snake_case имени.</summary>
public enum DiarizationReason
{
    None,
    AudioMissing,
    AudioUnreadable,
    Cleared,
    Disabled,
    Discarded,
    EngineError,
    Interrupted,
    ModelsUnavailable,
    NoRemoteSpeech,
    NoSpeakers,
    SingleSpeaker,
    TooLong,
}
