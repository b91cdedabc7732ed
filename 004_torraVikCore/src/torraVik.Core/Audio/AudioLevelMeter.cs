/*
 * Measures the RMS level of a float PCM stream in fixed 800-sample windows and otherwise accepts
 * whatever it is given. Writes from either write method feed one accumulator that carries partial
 * windows across calls. Each finished window publishes its dBFS as the current level, may raise
 * the peak and bumps the window count. Readers on other threads get these values through atomic
 * reads. The accumulator fields themselves are plain, unsynchronized fields.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Transcription;

namespace torraVik.Core.Audio;

/// <summary>Метр уровня и неразрушающий потребитель для тестов и диагностики.</summary>
public sealed class AudioLevelMeter : IAudioSink
{
    public const double FloorDbfs = -90;
    private const int WindowSamples = 800; // 50 мс при 16 кГц
    /// <summary>
    /// Doubles are kept as raw long bits so that Interlocked can read and swap them atomically.
    /// Starting at the floor makes an unused meter read -90 rather than 0.
    /// </summary>
    private long _currentBits = BitConverter.DoubleToInt64Bits(FloorDbfs);
    private long _peakBits = BitConverter.DoubleToInt64Bits(FloorDbfs);
    private long _windows;
    private AudioSourceStatus? _lastStatus;
    private Exception? _completion;
    private double _sumOfSquares;
    private int _windowFill;

    public AudioLevelMeter(AudioChannelKind channel)
    {
        Channel = channel;
    }

    public AudioChannelKind Channel { get; }
    public double CurrentDbfs => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _currentBits));
    public double PeakDbfs => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _peakBits));
    public long Windows => Interlocked.Read(ref _windows);
    public AudioSourceStatus? LastStatus => Volatile.Read(ref _lastStatus);
    public Exception? Completion => Volatile.Read(ref _completion);

    /// <summary>Сбрасывает ТОЛЬКО пиковый индикатор: текущий уровень и счётчик окон не трогаются.</summary>
    public void ResetPeak() => Interlocked.Exchange(ref _peakBits, BitConverter.DoubleToInt64Bits(FloorDbfs));

    /// <remarks>Метр принимает PCM всегда; <see cref="AudioPacketFlags.Silent"/> считается нулями.</remarks>
    public bool TryWriteAudio(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags)
    {
        try
        {
            // Silent packets still advance the window fill but add no energy, so they pull the
            // window's mean down as zeros would.
            Accumulate(samples, (flags & AudioPacketFlags.Silent) != 0);
        }
        catch
        {
            // Сбой измерения не должен ронять чужой pipeline.
        }

        // Returns true even when measurement threw, so a sink failure never looks like rejected
        // audio.
        return true;
    }

    public ValueTask WriteAudioAsync(
        ReadOnlyMemory<float> samples,
        long timestamp100ns,
        AudioPacketFlags flags,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is checked only once, before the synchronous write.
            return ValueTask.FromCanceled(cancellationToken);
        }

        TryWriteAudio(samples.Span, timestamp100ns, flags);
        return ValueTask.CompletedTask;
    }

    public void ReportStatus(AudioSourceStatus status) => Volatile.Write(ref _lastStatus, status);
    public void ReportWarning(PipelineWarningCode code, string message)
    {
        // Метру нечего делать с предупреждением аудиопути.
    }
    public void ReportCompleted(Exception? error) => Volatile.Write(ref _completion, error);

    private void Accumulate(ReadOnlySpan<float> samples, bool silent)
    {
        while (!samples.IsEmpty)
        {
            // Caps the chunk at the room left in the current window: with 700 filled and 300
            // incoming, 100 close the window and the other 200 start the next.
            var part = Math.Min(WindowSamples - _windowFill, samples.Length);
            if (!silent)
            {
                var sum = 0d;
                foreach (var sample in samples[..part])
                {
                    // Casting before squaring keeps the sum in double precision.
                    sum += (double)sample * sample;
                }

                _sumOfSquares += sum;
            }

            _windowFill += part;
            samples = samples[part..];
            if (_windowFill == WindowSamples)
            {
                CompleteWindow();
            }
        }
    }

    private void CompleteWindow()
    {
        // The divisor is always the full window. A full-scale sine with mean square 0.5 gives
        // about -3.01 dBFS.
        var rms = ToDbfs(_sumOfSquares / WindowSamples);
        _sumOfSquares = 0;
        _windowFill = 0;
        Interlocked.Exchange(ref _currentBits, BitConverter.DoubleToInt64Bits(rms));
        RaisePeak(rms);
        Interlocked.Increment(ref _windows);
    }

    private void RaisePeak(double dbfs)
    {
        var observed = Interlocked.Read(ref _peakBits);
        // Compare-and-swap loop that retries only while the new value still beats the published
        // peak, so a higher peak from another thread ends it.
        while (dbfs > BitConverter.Int64BitsToDouble(observed))
        {
            var previous = Interlocked.CompareExchange(
                ref _peakBits,
                BitConverter.DoubleToInt64Bits(dbfs),
                observed);
            if (previous == observed)
            {
                return;
            }

            observed = previous;
        }
    }

    private static double ToDbfs(double meanSquare)
    {
        // Zero, negative or non-finite energy maps to the floor. The clamp turns a mean square of
        // 1e-10 (-100 dB) into -90, and values above 1.0 into 0.
        if (!double.IsFinite(meanSquare) || meanSquare <= 0)
        {
            return FloorDbfs;
        }

        return Math.Clamp(10 * Math.Log10(meanSquare), FloorDbfs, 0);
    }
}
