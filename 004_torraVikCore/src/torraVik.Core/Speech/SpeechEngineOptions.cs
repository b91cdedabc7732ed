namespace torraVik.Core.Speech;

/// <summary>
/// Параметры движка распознавания.
/// </summary>
public sealed record SpeechEngineOptions
{
    /// <summary>Число потоков распознавания.</summary>
    public int SttThreads { get; init; } = DefaultSttThreads;

    /// <summary>Верхняя граница числа потоков распознавания: число ядер, но не меньше 4.</summary>
    public static int MaxSttThreads => Math.Max(Environment.ProcessorCount, 4);

    /// <summary>Число потоков для распознавания по умолчанию: половина ядер, от 1 до 4.</summary>
    public static int DefaultSttThreads { get; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
}

/// <summary>
/// Параметры детектора речи.
/// </summary>
public sealed record VadOptions
{
    /// <summary>
    /// Вероятность речи, при которой кадр считается кадром с речью. Меньше — чувствительнее
    /// детектор, но больше ложных срабатываний.
    /// </summary>
    public float Threshold { get; init; } = 0.3f;

    /// <summary>Пауза тишины, после которой сегмент закрывается.</summary>
    public TimeSpan MinSilenceDuration { get; init; } = TimeSpan.FromSeconds(0.25);

    /// <summary>Минимальная длительность речевого сегмента.</summary>
    public TimeSpan MinSpeechDuration { get; init; } = TimeSpan.FromSeconds(0.25);

    /// <summary>
    /// Максимальная длина сегмента, после которой его закрывают.
    /// </summary>
    public TimeSpan MaxSpeechDuration { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Абсолютный максимум длины сегмента с речью.
    /// </summary>
    public TimeSpan HardMaxSegment { get; init; } = TimeSpan.FromSeconds(25);

    /// <summary>Размер внутреннего кольцевого буфера детектора.</summary>
    public TimeSpan BufferSize { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Период сброса детектора.
    /// </summary>
    public TimeSpan ResetInterval { get; init; } = TimeSpan.FromHours(12);

    /// <summary>
    /// Сброс детектора после паузы не короче этого интервала. 0 отключает сброс.
    /// </summary>
    public TimeSpan ResetAfterPause { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Прогрев детектора после паузы перед сбросом по <see cref="ResetAfterPause"/>. 0 отключает прогрев.
    /// </summary>
    public TimeSpan ResetWarmup { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Выравнивать уровень входного сигнала.
    /// </summary>
    public bool LevelInput { get; init; } = true;

    /// <summary>Выравнивать уровень входного сигнала микрофона.</summary>
    public bool LevelMicrophoneInput { get; init; } = true;

    /// <summary>Целевой уровень для выравнивания входного сигнала (от −40 до −10 дБFS).</summary>
    public float InputTargetLevelDbfs { get; init; } = -26f;

    /// <summary>Максимальное усиление входного сигнала (от 0 до 40 дБ).</summary>
    public float InputMaxGainDb { get; init; } = 40f;

    /// <summary>Скорость спада усиления (от 1 до 1000 дБ/с).</summary>
    public float InputGainReleaseDbPerSecond { get; init; } = 80f;

    /// <summary>
    /// Throws ArgumentOutOfRangeException on the first field out of range, in the order below.
    /// Threshold and the duration limits are not checked here.
    /// </summary>
    internal void ValidateSegmentation()
    {
        // Zero is a valid value that disables the reset, so only negative values and values above
        // one minute (both bounds inclusive) throw.
        if (ResetAfterPause < TimeSpan.Zero || ResetAfterPause > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(ResetAfterPause), ResetAfterPause,
                "ResetAfterPause должен быть от 0 до 1 минуты (0 отключает сброс).");

        // Zero is accepted and disables warmup. The 5-second cap is checked on its own, with no
        // check against ResetAfterPause.
        if (ResetWarmup < TimeSpan.Zero || ResetWarmup > TimeSpan.FromSeconds(5))
            throw new ArgumentOutOfRangeException(nameof(ResetWarmup), ResetWarmup,
                "ResetWarmup должен быть от 0 до 5 секунд (0 отключает прогрев).");

        // The pattern form rejects NaN as well as out-of-range values, because NaN fails both
        // comparisons; a pair of plain `<`/`>` checks would let NaN through.
        if (InputTargetLevelDbfs is not (>= -40f and <= -10f))
            throw new ArgumentOutOfRangeException(nameof(InputTargetLevelDbfs), InputTargetLevelDbfs,
                "InputTargetLevelDbfs должен быть от −40 до −10 дБFS.");
        if (InputMaxGainDb is not (>= 0f and <= 40f))
            throw new ArgumentOutOfRangeException(nameof(InputMaxGainDb), InputMaxGainDb,
                "InputMaxGainDb должен быть от 0 до 40 дБ.");
        // Both ends are inclusive. At the default 80 dB/s, a full 40 dB gain falls to 0 dB in 0.5
        // s; at 1 dB/s it would take 40 s.
        if (InputGainReleaseDbPerSecond is not (>= 1f and <= 1000f))
            throw new ArgumentOutOfRangeException(nameof(InputGainReleaseDbPerSecond), InputGainReleaseDbPerSecond,
                "InputGainReleaseDbPerSecond должен быть от 1 до 1000 дБ/с.");
    }
}

/// <summary>
/// Речевой сегмент детектора: смещение начала в отсчётах и отсчёты сегмента.
/// </summary>
public readonly record struct VadSegment(long Start, float[] Samples);
