namespace torraVik.Core.Audio.Capture;

/// <summary>Формат пакетов захвата: кодировка, частота и число каналов (чередование каналов в кадре).</summary>
public readonly record struct CaptureFormat(SampleEncoding Encoding, int SampleRate, int Channels)
{
    /// <summary>Частота конвейера распознавания.</summary>
    public const int CanonicalRate = 16000;

    /// <summary>Байт на отсчёт одного канала.</summary>
    public int BytesPerSample => Encoding == SampleEncoding.Float32 ? sizeof(float) : sizeof(short);

    /// <summary>Байт на кадр (все каналы).</summary>
    public int BytesPerFrame => BytesPerSample * Channels;

    /// <summary>Частота совпадает с частотой конвейера: ресемплинг не нужен.</summary>
    public bool IsCanonicalRate => SampleRate == CanonicalRate;

    /// <summary>Краткое описание для журнала и статуса, например «float32 48 кГц, 2 кан.».</summary>
    public string Describe()
    {
        var encoding = Encoding == SampleEncoding.Float32 ? "float32" : "PCM16";
        var rate = SampleRate % 1000 == 0
            ? $"{SampleRate / 1000} кГц"
            : $"{SampleRate / 1000.0:0.###} кГц";
        return $"{encoding} {rate}, {Channels} кан.";
    }
}
