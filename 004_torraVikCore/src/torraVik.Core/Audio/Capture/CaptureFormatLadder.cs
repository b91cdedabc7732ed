namespace torraVik.Core.Audio.Capture;

/// <summary>
/// Лестница форматов захвата: сначала канонический формат конвейера (float32, затем PCM16, 16 кГц моно),
/// затем формат микшера устройства. Разбор формата, который отдал движок, — тоже здесь.
/// </summary>
public static class CaptureFormatLadder
{
    /// <summary>Ступени по порядку попыток.</summary>
    public static IReadOnlyList<CaptureFormatRung> Rungs { get; } =
    [
        CaptureFormatRung.Float32Canonical,
        CaptureFormatRung.Pcm16Canonical,
        CaptureFormatRung.DeviceSilent,
    ];

    /// <summary>
    /// Формат для захвата звука процесса на последней ступени: у процесс-лупбэка нет формата микшера,
    /// формат задаётся явно.
    /// </summary>
    public static CaptureFormat ProcessLoopbackMixFormat { get; } = new(SampleEncoding.Float32, 48000, 2);

    /// <summary>Запрашиваемый формат ступени; <see langword="null"/> — формат микшера устройства.</summary>
    public static CaptureFormat? Requested(CaptureFormatRung rung) => rung switch
    {
        CaptureFormatRung.Float32Canonical => new CaptureFormat(SampleEncoding.Float32, CaptureFormat.CanonicalRate, 1),
        CaptureFormatRung.Pcm16Canonical => new CaptureFormat(SampleEncoding.Pcm16, CaptureFormat.CanonicalRate, 1),
        _ => null,
    };

    /// <summary>
    /// Формат движка — в формат захвата: принимаются только float32 и PCM16 с положительными частотой и числом каналов.
    /// </summary>
    public static bool TryFromEngineFormat(
        int sampleRate,
        int channels,
        int bitsPerSample,
        bool isFloat,
        bool isPcm,
        out CaptureFormat format)
    {
        format = default;
        if (sampleRate <= 0 || channels <= 0)
        {
            return false;
        }

        if (isFloat && bitsPerSample == 32)
        {
            format = new CaptureFormat(SampleEncoding.Float32, sampleRate, channels);
            return true;
        }

        if (isPcm && bitsPerSample == 16)
        {
            format = new CaptureFormat(SampleEncoding.Pcm16, sampleRate, channels);
            return true;
        }

        return false;
    }
}
