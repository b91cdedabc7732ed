// Заглушка вместо C#-привязки sherpa-onnx: SpeakerEmbeddingExtractor (голосовые векторы CAM++).
// Члены, которые вызывает torraVik.Core.Diarization.SherpaUtteranceEmbedder.
// Модели нет: вектор длины 192 считается из спектра сигнала (мел-полосы, см. SignalFeatures):
// разные голоса и тона дают разные векторы, один и тот же голос — близкие.

using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>Конфигурация извлечения голосовых векторов.</summary>
public struct SpeakerEmbeddingExtractorConfig
{
    public SpeakerEmbeddingExtractorConfig()
    {
        Model = "";
        NumThreads = 1;
        Debug = 0;
        Provider = "cpu";
    }

    public string Model;
    public int NumThreads;
    public int Debug;
    public string Provider;
}

/// <summary>Поток признаков: копит звук до InputFinished.</summary>
public sealed class OnlineStream : IDisposable
{
    private HandleRef _handle;
    private readonly List<float> _samples = [];

    internal OnlineStream() => _handle = NativeObject.Create(this);

    internal int SampleRate { get; private set; }

    internal bool Finished { get; private set; }

    internal IReadOnlyList<float> Samples => _samples;

    internal HandleRef NativeHandle => _handle;

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1000);
        NativeObject.EnsureValid(_handle, this);
        if (Finished)
            throw new InvalidOperationException("Поток признаков уже завершён (InputFinished).");
        if (SampleRate != 0 && SampleRate != sampleRate)
            throw new ArgumentException("Частота дискретизации потока не может меняться.", nameof(sampleRate));
        SampleRate = sampleRate;
        _samples.AddRange(samples);
    }

    public void InputFinished()
    {
        NativeObject.EnsureValid(_handle, this);
        Finished = true;
    }

    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);
}

/// <summary>Извлечение голосового вектора из звука одного отрезка.</summary>
public sealed class SpeakerEmbeddingExtractor : IDisposable
{
    // Меньше 0,1 с звука признаков не хватает.
    private const double MinSeconds = 0.1;

    private HandleRef _handle;

    public SpeakerEmbeddingExtractor(SpeakerEmbeddingExtractorConfig config)
        => _handle = NativeObject.CreateIfFilesExist(this, "SpeakerEmbeddingExtractor", config.Model);

    public int Dim
    {
        get
        {
            NativeObject.EnsureValid(_handle, this);
            // In this stub Dim is the fixed SignalFeatures.EmbeddingDim length, not a value read
            // from the loaded model as in sherpa-onnx, where it depends on which embedding model
            // was loaded.
            return SignalFeatures.EmbeddingDim;
        }
    }

    public OnlineStream CreateStream()
    {
        NativeObject.EnsureValid(_handle, this);
        return new OnlineStream();
    }

    public bool IsReady(OnlineStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        NativeObject.EnsureValid(_handle, this);
        NativeObject.EnsureValid(stream.NativeHandle, stream);
        return stream.SampleRate > 0 && stream.Samples.Count >= MinSeconds * stream.SampleRate;
    }

    public float[] Compute(OnlineStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!IsReady(stream))
            throw new InvalidOperationException("Звука в потоке недостаточно для голосового вектора.");
        return SignalFeatures.Embedding([.. stream.Samples], stream.SampleRate);
    }

    public void Dispose() => _handle = new HandleRef(this, IntPtr.Zero);
}
