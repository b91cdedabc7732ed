namespace torraVik.Core.Storage;

/// <summary>Режим разметки новой сессии.</summary>
public enum DiarizationMode
{
    None,
    Capture,
    Disabled,
    ModelsUnavailable,
}
