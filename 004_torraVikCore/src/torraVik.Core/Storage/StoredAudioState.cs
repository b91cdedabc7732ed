namespace torraVik.Core.Storage;

/// <summary>Состояние файла звука; в колонке — complete, incomplete.</summary>
public enum StoredAudioState
{
    /// <summary>
    /// StoredAudioSelection accepts audio only when the state column holds complete.
    /// </summary>
    Complete,
    Incomplete,
}
