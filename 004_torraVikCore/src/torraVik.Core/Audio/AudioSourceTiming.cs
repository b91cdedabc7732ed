namespace torraVik.Core.Audio;

/// <summary>Как источник выдаёт звук во времени.</summary>
public enum AudioSourceTiming
{
    Live,
}
