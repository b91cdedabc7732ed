namespace torraVik.Core.Audio.Capture;

/// <summary>Наблюдение за процессом, чей звук захватывается: завершение делает повторы бессмысленными.</summary>
public interface IProcessWatch : IDisposable
{
    /// <summary>Процесс уже завершился.</summary>
    bool HasExited { get; }

    /// <summary>Завершается, когда процесс завершился; отмена — <see cref="OperationCanceledException"/>.</summary>
    Task WaitForExitAsync(CancellationToken cancellationToken);
}
