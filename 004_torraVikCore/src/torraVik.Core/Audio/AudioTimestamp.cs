namespace torraVik.Core.Audio;

/// <summary>Перевод QPC в шкалу транскрипта: целые 100 нс и сэмпловая решётка 16 кГц.</summary>
/// <remarks>Прямое умножение отсчёта на 10^7 переполнилось бы примерно через сутки аптайма; арифметика ведётся через частное и остаток, без переполнения.</remarks>
public static class AudioTimestamp
{
    private const long Ticks100nsPerSecond = TimeSpan.TicksPerSecond;

    /// <summary>QPC-отсчёт и его частота TimeProvider; результат монотонен и не зависит от местного времени.</summary>
    public static long From(long timestamp, long frequency)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);
        return timestamp / frequency * Ticks100nsPerSecond
            + timestamp % frequency * Ticks100nsPerSecond / frequency;
    }

    public static long Now(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        return From(timeProvider.GetTimestamp(), timeProvider.TimestampFrequency);
    }

    /// <summary>Округляет вниз к сэмпловому индексу, в том числе для моментов раньше начала отсчёта.</summary>
    public static long ToSampleIndex(long timestamp100ns, long origin100ns)
    {
        const long TicksPerSample = 625; // 100 нс на сэмпл при 16 кГц
        var quotient = Math.DivRem(timestamp100ns - origin100ns, TicksPerSample, out var remainder);
        return remainder < 0 ? quotient - 1 : quotient;
    }

    /// <summary>Точное целое число тиков TimeSpan.</summary>
    public static TimeSpan ToTime(long sampleIndex)
    {
        const long TicksPerSample = 625; // 100 нс на сэмпл при 16 кГц
        return TimeSpan.FromTicks(sampleIndex * TicksPerSample);
    }
}
