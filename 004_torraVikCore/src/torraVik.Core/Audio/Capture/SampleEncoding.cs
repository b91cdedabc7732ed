namespace torraVik.Core.Audio.Capture;

/// <summary>Кодировка отсчётов в пакетах захвата.</summary>
public enum SampleEncoding
{
    /// <summary>IEEE float, 32 бита.</summary>
    Float32,

    /// <summary>Целые со знаком, 16 бит.</summary>
    Pcm16,
}
