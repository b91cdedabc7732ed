namespace torraVik.Core.Overlaps;

/// <summary>Причина ошибки обработки момента; в колонке — snake_case имени.</summary>
public enum OverlapFailure
{
    AudioNotRetained,
    AudioUnreadable,
    SeparationFailed,
    RecognitionFailed,
    EmbeddingFailed,
    VoiceNotWritten,
    Abandoned,
    Unexpected,
}
