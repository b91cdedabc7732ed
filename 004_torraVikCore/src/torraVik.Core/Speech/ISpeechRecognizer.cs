namespace torraVik.Core.Speech;

/// <summary>Распознаватель речи: текст по отсчётам 16 кГц.</summary>
public interface ISpeechRecognizer : IDisposable
{
    /// <summary>Распознаёт высказывание целиком.</summary>
    RecognitionResult Recognize(float[] samples);
}
