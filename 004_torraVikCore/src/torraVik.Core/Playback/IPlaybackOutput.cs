namespace torraVik.Core.Playback;

/// <summary>
/// Вывод звука плеера: сам вытягивает кадры моно 16 кГц из <see cref="PlaybackPull"/> и считает отданные кадры.
/// </summary>
public interface IPlaybackOutput : IAsyncDisposable
{
    /// <summary>Сколько кадров отдано выводу с момента последнего <see cref="ResetAsync"/>.</summary>
    long RenderedFrames { get; }

    /// <summary>Аварийная остановка вывода.</summary>
    event Action<PlaybackOutputException>? Faulted;

    /// <summary>Открывает вывод с источником кадров <paramref name="pull"/>; вывод ещё не звучит.</summary>
    Task OpenAsync(PlaybackPull pull, CancellationToken cancellationToken);

    /// <summary>Запускает вывод.</summary>
    Task StartAsync();

    /// <summary>Останавливает вывод, сохраняя счётчик кадров.</summary>
    Task PauseAsync();

    /// <summary>Останавливает вывод, сбрасывает буфер устройства и обнуляет счётчик кадров.</summary>
    Task ResetAsync();
}
