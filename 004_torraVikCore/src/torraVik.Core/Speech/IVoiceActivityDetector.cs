namespace torraVik.Core.Speech;

/// <summary>Детектор речи одного аудиопотока: окна фиксированного размера на входе, сегменты речи на выходе.</summary>
public interface IVoiceActivityDetector : IDisposable
{
    /// <summary>Обязательный размер окна в отсчётах.</summary>
    int WindowSize { get; }

    /// <summary>Речь идёт в текущем окне.</summary>
    bool IsSpeechDetected { get; }

    /// <summary>Принимает одно окно из <see cref="WindowSize"/> отсчётов.</summary>
    void AcceptWindow(float[] window);

    /// <summary>Забирает готовый сегмент речи, если он есть.</summary>
    bool TryDequeue(out VadSegment segment);

    /// <summary>Закрывает незавершённый сегмент.</summary>
    void Flush();

    /// <summary>Сбрасывает состояние детектора.</summary>
    void Reset();
}
