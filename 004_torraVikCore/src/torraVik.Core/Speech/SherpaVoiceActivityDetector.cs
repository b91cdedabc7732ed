/*
 * Wraps one native Silero voice activity detector. Create checks the model path and the options,
 * builds the native object and rejects a zero handle. Callers then push 512-sample windows with
 * AcceptWindow and pull finished speech segments with TryDequeue, using Flush and Reset as needed.
 * One lock guards every call to the native object, including Dispose, and each call checks the
 * disposed flag inside the lock first, so no native call runs after disposal.
 */
using System.Runtime.InteropServices;
using System.Threading;
using torraVik.Core.Models;

namespace torraVik.Core.Speech;

/// <summary>
/// Границы речи через sherpa-onnx VoiceActivityDetector (Silero VAD v4).
/// <para>
/// Окна по 512 отсчётов — обязательный для Silero v4 размер. Один VAD обслуживает
/// один аудиопоток.
/// </para>
/// </summary>
internal sealed class SherpaVoiceActivityDetector : IVoiceActivityDetector
{
    /// <summary>
    /// 512 samples at 16 kHz is 32 ms per window.
    /// </summary>
    public const int SileroWindowSize = 512;
    /// <summary>
    /// These are the upper bounds that ValidateOptions applies: at most 120 s of buffered audio and
    /// a reset interval of at most 24 hours.
    /// </summary>
    internal static readonly TimeSpan MaxBufferSize = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan MaxResetInterval = TimeSpan.FromHours(24);

    private const int SampleRate = 16_000;

    private readonly SherpaOnnx.VoiceActivityDetector _vad;
    private readonly Lock _gate = new(); // Serializes all calls to the native VAD.
    private bool _disposed;

    private SherpaVoiceActivityDetector(SherpaOnnx.VoiceActivityDetector vad) => _vad = vad;

    public int WindowSize => SileroWindowSize;

    public bool IsSpeechDetected
    {
        get
        {
            // The lock makes this query wait for any AcceptWindow or Dispose that is in progress.
            using var _ = _gate.EnterScope();
            ObjectDisposedException.ThrowIf(_disposed, this);
            var detected = _vad.IsSpeechDetected();
            GC.KeepAlive(_vad);
            return detected;
        }
    }

    internal static SherpaVoiceActivityDetector Create(string modelPath, VadOptions options)
    {
        ArgumentException.ThrowIfNullOrEmpty(modelPath);
        ArgumentNullException.ThrowIfNull(options);
        // The model path is checked before any native object is created.
        NativePathEncoding.EnsureCompatible(modelPath);
        // Options are validated after the path check and before any native allocation, so bad
        // input throws without leaving a native object behind.
        ValidateOptions(options);
        var config = new SherpaOnnx.VadModelConfig
        {
            SileroVad = new SherpaOnnx.SileroVadModelConfig
            {
                Model = modelPath,
                Threshold = options.Threshold,
                MinSilenceDuration = (float)options.MinSilenceDuration.TotalSeconds,
                MinSpeechDuration = (float)options.MinSpeechDuration.TotalSeconds,
                WindowSize = SileroWindowSize,
                MaxSpeechDuration = (float)options.MaxSpeechDuration.TotalSeconds,
            },
            SampleRate = SampleRate,
            NumThreads = 1,
            Provider = "cpu",
            Debug = 0,
        };
        // The second argument is the native buffer length in seconds, taken from BufferSize.
        // Validation has already placed it above MaxSpeechDuration and at or below 120 s.
        var native = new SherpaOnnx.VoiceActivityDetector(config,
            (float)options.BufferSize.TotalSeconds);
        try
        {
            SherpaNativeHandle.EnsureCreated(native, "Silero VAD");
        }
        catch
        {
            native.Dispose();
            throw;
        }
        return new SherpaVoiceActivityDetector(native);
    }

    public void AcceptWindow(float[] window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Any other length throws before the lock is taken, so a wrong-sized window never reaches
        // the native detector.
        if (window.Length != SileroWindowSize)
            throw new ArgumentException(
                $"Окно VAD должно содержать {SileroWindowSize} отсчётов, получено {window.Length}.", nameof(window));
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _vad.AcceptWaveform(window);
        GC.KeepAlive(_vad); // Keeps the wrapper alive until the native call returns.
    }

    public bool TryDequeue(out VadSegment segment)
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_vad.IsEmpty())
        {
            GC.KeepAlive(_vad);
            segment = default;
            return false;
        }
        // The front segment is read before Pop removes it from the native queue. Reversing the
        // order would drop that segment.
        var front = _vad.Front();
        _vad.Pop();
        GC.KeepAlive(_vad);
        segment = new VadSegment(front.Start, front.Samples);
        return true;
    }

    public void Flush()
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _vad.Flush();
        GC.KeepAlive(_vad); // Keeps the wrapper alive until the native call returns.
    }

    public void Reset()
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _vad.Reset();
        GC.KeepAlive(_vad); // Keeps the wrapper alive until the native call returns.
    }

    public void Dispose()
    {
        // Disposal is serialized with all other calls through the monitor.
        using var _ = _gate.EnterScope();
        // A second Dispose returns without touching the native object again.
        if (_disposed) return;
        _disposed = true; // From here on every VAD operation throws ObjectDisposedException.
        _vad.Dispose();
    }

    private static void ValidateOptions(VadOptions options)
    {
        // Values are bounded before they reach the native layer.
        if (options.Threshold is <= 0 or >= 1)
            throw new ArgumentOutOfRangeException(nameof(options), options.Threshold,
                "Порог VAD должен быть в диапазоне (0; 1).");
        if (options.MinSilenceDuration <= TimeSpan.Zero || options.MinSpeechDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(options),
                "Минимальные длительности тишины и речи должны быть положительными.");
        // Durations must be ordered MinSpeech < MaxSpeech < BufferSize ≤ 120 s. For example,
        // MinSpeech 0.25 s, MaxSpeech 20 s and a 60 s buffer pass, while a 20 s buffer throws
        // because it does not exceed MaxSpeech.
        if (options.MaxSpeechDuration <= options.MinSpeechDuration)
            throw new ArgumentOutOfRangeException(nameof(options),
                "MaxSpeechDuration должен превышать MinSpeechDuration.");
        if (options.BufferSize <= options.MaxSpeechDuration)
            throw new ArgumentOutOfRangeException(nameof(options),
                "BufferSize должен превышать MaxSpeechDuration.");
        if (options.BufferSize > MaxBufferSize)
            throw new ArgumentOutOfRangeException(nameof(options), options.BufferSize,
                $"BufferSize не должен превышать {MaxBufferSize.TotalSeconds:F0} с.");
        // ResetInterval measured in samples must fit in an int. 24 h is 86,400 s × 16,000 =
        // 1,382,400,000 samples, which is below int.MaxValue (2,147,483,647), so the 24-hour cap
        // also passes this test.
        if (options.ResetInterval <= TimeSpan.Zero
            || options.ResetInterval > MaxResetInterval
            || options.ResetInterval.TotalSeconds * SampleRate >= int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(options), options.ResetInterval,
                $"ResetInterval должен быть положительным и не больше {MaxResetInterval.TotalHours:F0} ч.");
    }
}
