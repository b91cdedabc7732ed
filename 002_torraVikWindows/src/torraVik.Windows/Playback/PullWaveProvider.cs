using System.Runtime.InteropServices;
using NAudio.Wave;
using torraVik.Core.Playback;

namespace torraVik.Windows.Playback;

/// <summary>
/// Адаптер «pull» к NAudio: рендер сам вытягивает кадры из <see cref="PlaybackPull"/>,
/// недостающее добивается тишиной, ошибки источника считаются.
/// </summary>
internal sealed class PullWaveProvider : IWaveProvider
{
    private readonly PlaybackPull _pull;
    private long _delivered;
    private long _errors;

    public PullWaveProvider(PlaybackPull pull)
    {
        _pull = pull;
        // Mono at 16000 Hz float means one frame is one 4-byte float, and the frame arithmetic in
        // Read depends on that.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(16000, 1);
    }

    public WaveFormat WaveFormat { get; }

    public long DeliveredFrames => Volatile.Read(ref _delivered);

    public long ErrorCount => Volatile.Read(ref _errors);

    public int Read(Span<byte> buffer)
    {
        // Trailing bytes short of a whole float are left untouched and not reported: a 7-byte
        // buffer gives 1 frame and a return value of 4.
        var frames = buffer.Length / sizeof(float);
        if (frames == 0)
        {
            return 0;
        }

        var samples = MemoryMarshal.Cast<byte, float>(buffer[..(frames * sizeof(float))]);
        try
        {
            var served = _pull(samples);
            // Хвост, который источник не заполнил, — тишина.
            if (served < frames)
            {
                samples[Math.Max(served, 0)..].Clear();
            }
        }
        catch (Exception)
        {
            // Колбэк NAudio вызывается из аудиопотока: ошибка не должна снимать рендер.
            // Буфер заполняется тишиной, а ошибка учитывается в счётчике.
            samples.Clear();
            Interlocked.Increment(ref _errors);
        }

        // Counts every frame handed out, including silence that was filled in.
        Interlocked.Add(ref _delivered, frames);
        return frames * sizeof(float);
    }
}
