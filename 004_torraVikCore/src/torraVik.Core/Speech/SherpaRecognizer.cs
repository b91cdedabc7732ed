using System.Threading;

namespace torraVik.Core.Speech;

/// <summary>
/// Распознавание через sherpa-onnx OfflineRecognizer (GigaAM v3 e2e_rnnt, int8, greedy_search).
/// <para>
/// Поток создаётся внутри вызова и всегда освобождается в том же вызове; распознаватель
/// разрушается движком <see cref="SherpaSpeechEngine"/>. Вызовы и освобождение
/// сериализуются монитором объекта. После исключения в распознавании экземпляр
/// больше не используется.
/// </para>
/// </summary>
internal sealed class SherpaRecognizer : ISpeechRecognizer
{
    internal const int MinSamples = 1600; // 100 мс при 16 кГц
    private const int SampleRate = 16000;

    private readonly Func<float[], string> _decode;
    private readonly IDisposable? _native;
    private readonly Lock _gate = new(); // Вызовы и освобождение сериализуются.
    private bool _disposed;
    private bool _broken;

    internal SherpaRecognizer(SherpaOnnx.OfflineRecognizer recognizer)
    {
        _decode = samples => DecodeNative(recognizer, samples);
        _native = recognizer;
    }

    /// <summary>Конструктор испытаний: распознавание без нативной библиотеки.</summary>
    internal SherpaRecognizer(Func<float[], string> decode, IDisposable? native = null)
    {
        _decode = decode;
        _native = native;
    }

    // Фрагмент короче MinSamples даёт пустой результат.
    public RecognitionResult Recognize(float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_broken)
                throw new SpeechEngineException(
                    "Распознаватель остановлен после сбоя нативной библиотеки; пересоздайте движок.");
            if (samples.Length < MinSamples) return new RecognitionResult(string.Empty);
            try
            {
                return new RecognitionResult(_decode(samples));
            }
            catch (Exception ex)
            {
                // После сбоя нативного состояния распознаватель нельзя использовать
                // дальше (состояние могло быть повреждено); обёрнутое исключение
                // уходит вызывающему, следующий вызов сразу получает чистый отказ.
                _broken = true;
                throw new SpeechEngineException(
                    "Сбой нативной библиотеки при распознавании; распознаватель остановлен.", ex);
            }
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            _native?.Dispose();
        }
    }

    /// <summary>Синхронное распознавание одного фрагмента.</summary>
    private static string DecodeNative(SherpaOnnx.OfflineRecognizer recognizer, float[] samples)
    {
        // using освобождает поток даже при сбое.
        using var stream = recognizer.CreateStream();
        if (stream.Handle == IntPtr.Zero)
            throw new SpeechEngineException(
                "sherpa-onnx не создал поток распознавания (нулевой хэндл).");
        stream.AcceptWaveform(SampleRate, samples);
        recognizer.Decode(stream);
        var text = stream.Result.Text;
        GC.KeepAlive(stream);
        GC.KeepAlive(recognizer);
        return text ?? string.Empty;
    }
}
