namespace torraVik.Core.Speech;

/// <summary>
/// Ошибка движка речи: загрузка моделей, декодирование, структурные сбои нативного слоя.
/// </summary>
public class SpeechEngineException : Exception
{
    public SpeechEngineException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }

    /// <summary>Сбой вызван нехваткой памяти.</summary>
    public bool IsOutOfMemory { get; init; }
}
