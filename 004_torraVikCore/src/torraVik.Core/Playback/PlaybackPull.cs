namespace torraVik.Core.Playback;

/// <summary>
/// Источник кадров вывода: заполняет <paramref name="destination"/> и возвращает число записанных отсчётов;
/// недописанный хвост вывод заполняет тишиной.
/// </summary>
public delegate int PlaybackPull(Span<float> destination);
