namespace torraVik.Core.Audio;

/// <summary>Канал звука; число хранится в базе: 0 — микрофон, 1 — системный звук (loopback).</summary>
public enum AudioChannelKind
{
    Microphone = 0,
    Loopback = 1,
}
