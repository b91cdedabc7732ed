using System;

namespace torraVik.Core.Playback;

/// <summary>Исходный файл поврежден дальше той точки, куда воспроизведение уже продвинулось.</summary>
internal sealed class CallAudioDamagedException : Exception
{
    /// <summary>Где повреждение было впервые замечено.</summary>
    public TimeSpan At { get; }
}
