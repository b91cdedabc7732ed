namespace torraVik.Core.Audio;

/// <summary>
/// Источник звука одного канала (устройство или файл), пишущий пакеты в <see cref="IAudioSink"/>.
/// Освобождается владельцем через <see cref="IAsyncDisposable.DisposeAsync"/>.
/// </summary>
public interface IAudioSource : IAsyncDisposable
{
    /// <summary>Канал, который пишет источник.</summary>
    AudioChannelKind Channel { get; }

    /// <summary>Живой захват или виртуальное чтение без привязки к часам.</summary>
    AudioSourceTiming Timing { get; }

    /// <summary>Запускает захват в <paramref name="sink"/>.</summary>
    Task StartAsync(IAudioSink sink, CancellationToken cancellationToken);

    /// <summary>Останавливает захват.</summary>
    Task StopAsync(CancellationToken cancellationToken);
}
