namespace torraVik.Core.Audio;

/// <summary>Как источник выдаёт звук во времени.</summary>
public enum AudioSourceTiming
{
    /// <summary>Живой захват: пакеты приходят по часам, метки — время захвата (шкала <see cref="AudioTimestamp"/>).</summary>
    Live,

    /// <summary>Виртуальное чтение без привязки к часам: так быстро, как принимает приёмник; метки — позиция от нуля.</summary>
    Virtual,
}
