/*
 * Holds option records for a live transcription session, with defaults set in the initializers,
 * and a VAD input leveler. The leveler applies gain to each window so that its recent level moves
 * toward a target. It averages the power of the last two windows and converts that average to dB.
 * Gain drops at once but rises only at a limited rate. The gain is ramped linearly across the
 * window, and the output is clipped to −1..1.
 */
using torraVik.Core.Speech;

namespace torraVik.Core.Transcription;

/// <summary>Размеры очередей живой транскрибации.</summary>
public sealed record QueueOptions
{
    public int CaptureQueueCapacity
    {
        get;
        init;
    } = 512;
    public int SttQueueCapacity
    {
        get;
        init;
    } = 64;
}

/// <summary>Настройки живой транскрибации одного захвата.</summary>
public sealed record TranscriptionSessionOptions
{
    public VadOptions Vad
    {
        get;
        init;
    } = new();
    public TimelineOptions Timeline
    {
        get;
        init;
    } = new();
    public QueueOptions Queues
    {
        get;
        init;
    } = new();
    /// <summary>
    /// Время на донаборку аудио в очередях при остановке.
    /// </summary>
    public TimeSpan StopDrainTimeout
    {
        get;
        init;
    } = TimeSpan.FromSeconds(15);
    public TimeSpan WarningRateLimit
    {
        get;
        init;
    } = TimeSpan.FromSeconds(10);
    public string? AudioDumpDirectory
    {
        get;
        init;
    }

    public string? StoredAudioDirectory
    {
        get;
        init;
    }

    public IUtteranceAudioSink? UtteranceAudio
    {
        get;
        init;
    }
}

internal sealed class VadInputLeveler
{
    internal const float FloorDb = -80f;
    private const int EnvelopeWindows = 2;

    private readonly float _targetDb;
    private readonly float _maxGainDb;
    private readonly float _releaseDbPerSecond;
    private readonly int _sampleRate;
    /// <summary>
    /// Ring buffer of mean-square power for the last two windows; _powerNext is the next slot and
    /// _powerCount is the number of filled slots.
    /// </summary>
    private readonly float[] _power = new float[EnvelopeWindows];
    private int _powerCount;
    private int _powerNext;
    private float _gainDb;

    public VadInputLeveler(float targetDb, float maxGainDb, float releaseDbPerSecond, int sampleRate)
    {
        _targetDb = targetDb;
        _maxGainDb = maxGainDb;
        _releaseDbPerSecond = releaseDbPerSecond;
        _sampleRate = sampleRate;
    }

    public float GainDb => _gainDb;

    public void Process(ReadOnlySpan<float> window, Span<float> output)
    {
        float centerSquare = 0;

        foreach (float sample in window)
        {
            centerSquare += sample * sample;
        }

        _power[_powerNext] = centerSquare / window.Length;
        _powerNext = (_powerNext + 1) % EnvelopeWindows;
        // Until two windows have been seen, only the filled slots count, so the first call
        // averages one value.
        _powerCount = Math.Min(_powerCount + 1, EnvelopeWindows);

        float power = 0;

        for (int index = 0; index < _powerCount; index++)
        {
            power += _power[index];
        }

        // The tiny epsilon keeps the log finite on silence: all-zero input gives about −120 dB,
        // which is below FloorDb, so the gain is held.
        float centerDb = 10 * MathF.Log10(power / _powerCount + 1.0e-12f);
        float previousGainDb = _gainDb;

        if (centerDb >= FloorDb)
        {
            float desiredGainDb = Math.Clamp(_targetDb - centerDb, 0, _maxGainDb);
            // Example: target −20 dB, level −40 dB, max 30 dB, release 10 dB/s, 512-sample windows
            // at 16 kHz. The desired gain is 20 dB, but it rises only 0.32 dB per window.
            float releaseStep = _releaseDbPerSecond * window.Length / _sampleRate;

            _gainDb = desiredGainDb < previousGainDb
                ? desiredGainDb
                : MathF.Min(desiredGainDb, previousGainDb + releaseStep);
        }

        float firstGain = MathF.Pow(10, previousGainDb / 20);
        float lastGain = MathF.Pow(10, _gainDb / 20);
        // Per-sample step that moves the linear gain from its previous value to the new one, so
        // the gain changes gradually instead of jumping at the window start.
        float step = (lastGain - firstGain) / window.Length;

        for (int index = 0; index < window.Length; index++)
        {
            output[index] = Math.Clamp(window[index] * (firstGain + step * index), -1, 1);
        }
    }
}
