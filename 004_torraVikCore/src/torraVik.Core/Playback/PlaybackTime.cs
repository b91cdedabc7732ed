using System;

namespace torraVik.Core.Playback;

/// <summary>Перевод времени отрезка в номер сэмпла оригинального потока.</summary>
/// <remarks>
/// Поток 16000 Гц выражается без погрешности: один сэмпл — целое число тиков.
/// Потому перевод номера сэмпла во время и обратно точно-обратный.
/// </remarks>
internal static class PlaybackTime
{
    /// <summary>Сколько тиков длится один сэмпл потока 16 кГц (<c>TimeSpan.TicksPerSecond / 16000</c>).</summary>
    private const long TicksPerSample = 625;

    /// <summary>Ближайший номер сэмпла к моменту.</summary>
    /// <param name="time">Момент.</param>
    /// <returns>Номер сэмпла.</returns>
    public static long ToSamples(TimeSpan time)
    {
        return (time.Ticks + TicksPerSample / 2) / TicksPerSample;
    }

    /// <summary>Момент, отстоящий от начала записи на столько сэмплов.</summary>
    /// <param name="samples">Сэмплы.</param>
    /// <returns>Момент.</returns>
    public static TimeSpan ToTime(long samples)
    {
        return TimeSpan.FromTicks(samples * TicksPerSample);
    }
}
