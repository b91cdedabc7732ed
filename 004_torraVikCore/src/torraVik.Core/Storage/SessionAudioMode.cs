namespace torraVik.Core.Storage;

/// <summary>Хранится ли звук сессии; в колонке — stored, not_stored.</summary>
public enum SessionAudioMode
{
    Stored,
    NotStored,
}
