using System;

namespace torraVik.Core.Playback;

/// <summary>Исходный файл поврежден дальше той точки, куда воспроизведение уже продвинулось.</summary>
internal sealed class CallAudioDamagedException : Exception
{
    /// <summary>Создает исключение о повреждении, замеченном в точке <paramref name="at"/>.</summary>
    /// <param name="at">Где повреждение было впервые замечено.</param>
    /// <param name="message">Описание повреждения.</param>
    /// <param name="innerException">Исходная ошибка чтения.</param>
    public CallAudioDamagedException(TimeSpan at, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        At = at;
    }

    /// <summary>Где повреждение было впервые замечено.</summary>
    public TimeSpan At { get; }
}
