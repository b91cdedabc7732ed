namespace torraVik.Core.Speech;

/// <summary>
/// Движок речи: распознаватель, фабрика детекторов речи и аренда распознавателя одной сессией.
/// </summary>
public interface ISpeechEngine : IDisposable
{
    /// <summary>Идентификатор модели распознавания.</summary>
    string RecognizerModelId { get; }

    /// <summary>Идентификатор модели детектора речи.</summary>
    string VadModelId { get; }

    /// <summary>Распознаватель, которым владеет движок.</summary>
    ISpeechRecognizer Recognizer { get; }

    /// <summary>Новый детектор речи; принадлежит вызывающей стороне.</summary>
    IVoiceActivityDetector CreateVoiceActivityDetector(VadOptions options);

    /// <summary>Аренда распознавателя одной сессией; освобождение результата снимает аренду.</summary>
    IDisposable AcquireSession();
}
