using System.Threading;
using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>
/// Диагностика захвата в одном месте: счетчики исключений обработчиков, залипших потоков захвата
/// и рендера и поздно остановленных потоков, учет залипаний в процессном <see cref="StuckThreadRegistry"/>
/// и список фоновых задач, которых можно дождаться перед освобождением устройств.
/// Счетчики обновляются через <see cref="Interlocked"/>, список задач — под собственным локом.
/// </summary>
internal sealed class CaptureDiagnostics
{
    /// <summary>
    /// Создает диагностику поверх процессного <see cref="StuckThreadRegistry"/>. <paramref name="channel"/> задает
    /// срез реестра, в который записываются залипания: системный звук (<c>Loopback</c>) или микрофон (<c>Microphone</c>).
    /// </summary>
    /// <param name="registry">Процессный реестр залипших потоков.</param>
    /// <param name="channel">Срез реестра, в котором живут залипания (по умолчанию транспортный).</param>
    public CaptureDiagnostics(StuckThreadRegistry registry, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        ArgumentNullException.ThrowIfNull(registry);
        Registry = registry;
        Channel = channel;
    }

    /// <summary>
    /// Процессный реестр залипших потоков, в который эта диагностика записывает залипания.
    /// </summary>
    public StuckThreadRegistry Registry { get; }

    /// <summary>
    /// Срез реестра (канал аудио), который эта диагностика заполняет: <c>Loopback</c> для транспортного
    /// захвата, <c>Microphone</c> для микрофонной обработки.
    /// </summary>
    public AudioChannelKind Channel { get; }

    private long _handlerErrors;
    private long _unstoppedThreads;
    private long _unstoppedRenderThreads;
    private long _lateStoppedThreads;

    /// <summary>Лок списка незавершенных фоновых задач.</summary>
    private readonly Lock _backgroundGate = new();

    /// <summary>Незавершенные фоновые задачи; доступ под <see cref="_backgroundGate"/>.</summary>
    private readonly List<Task> _background = new();

    /// <summary>Число исключений, пойманных обработчиками.</summary>
    public long HandlerErrors => Interlocked.Read(ref _handlerErrors);

    /// <summary>Сколько потоков захвата не остановились вовремя и еще не учтены как поздно остановленные.</summary>
    public long UnstoppedThreads => Interlocked.Read(ref _unstoppedThreads);

    /// <summary>Сколько потоков рендера тишины не остановились вовремя и еще не учтены как поздно остановленные.</summary>
    public long UnstoppedRenderThreads => Interlocked.Read(ref _unstoppedRenderThreads);

    /// <summary>Сколько залипших потоков захвата или рендера в итоге остановились с опозданием.</summary>
    public long LateStoppedThreads => Interlocked.Read(ref _lateStoppedThreads);

    /// <summary>
    /// Регистрирует фоновую задачу, чтобы <see cref="WaitBackgroundAsync"/> мог ее дождаться.
    /// Завершенные задачи попутно удаляются из списка.
    /// </summary>
    /// <param name="task">Фоновая задача.</param>
    public void TrackBackground(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);

        using (_backgroundGate.EnterScope())
        {
            _background.RemoveAll(t => t.IsCompleted);
            _background.Add(task);
        }
    }

    /// <summary>
    /// Ждет завершения всех зарегистрированных фоновых задач, включая добавленные во время ожидания.
    /// </summary>
    /// <param name="timeout">Как долго ждать.</param>
    /// <param name="cancellationToken">Токен отмены ожидания.</param>
    /// <returns><see langword="true"/>, если фон успел завершиться в пределах таймаута; иначе <see langword="false"/>.</returns>
    public async Task<bool> WaitBackgroundAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            await WaitBackgroundCoreAsync().WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Берет снимок незавершенных задач под локом и ждет его без лока, пока список не опустеет.
    /// Исключения фоновых задач не пробрасываются.
    /// </summary>
    private async Task WaitBackgroundCoreAsync()
    {
        while (true)
        {
            Task[] snapshot;
            using (_backgroundGate.EnterScope())
            {
                _background.RemoveAll(t => t.IsCompleted);
                snapshot = _background.ToArray();
            }
            if (snapshot.Length == 0)
            {
                return;
            }

            var all = Task.WhenAll(snapshot);
            await Task.WhenAny(all).ConfigureAwait(false);
        }
    }

    /// <summary>Учитывает исключение, пойманное обработчиком.</summary>
    public void CountHandlerError() => Interlocked.Increment(ref _handlerErrors);

    /// <summary>Учитывает поток захвата, не остановившийся вовремя, и записывает залипание в реестр.</summary>
    public void CountUnstoppedThread(string deviceId)
    {
        Interlocked.Increment(ref _unstoppedThreads);
        Registry.Add(Channel, deviceId);
    }

    /// <summary>Учитывает поздно остановившийся поток захвата и снимает его залипание в реестре.</summary>
    public void CountLateStoppedThread(string deviceId, bool wasGaveUp = false)
    {
        Interlocked.Decrement(ref _unstoppedThreads);
        Interlocked.Increment(ref _lateStoppedThreads);
        Registry.Remove(Channel, deviceId, wasGaveUp);
    }

    /// <summary>Учитывает поток рендера тишины, не остановившийся вовремя, и записывает залипание в реестр.</summary>
    public void CountUnstoppedRenderThread(string deviceId)
    {
        Interlocked.Increment(ref _unstoppedRenderThreads);
        Registry.Add(Channel, deviceId);
    }

    /// <summary>Учитывает поздно остановившийся поток рендера тишины и снимает его залипание в реестре.</summary>
    public void CountLateStoppedRenderThread(string deviceId, bool wasGaveUp = false)
    {
        Interlocked.Decrement(ref _unstoppedRenderThreads);
        Interlocked.Increment(ref _lateStoppedThreads);
        Registry.Remove(Channel, deviceId, wasGaveUp);
    }

    /// <summary>
    /// Отмечает в реестре, что сторож сдался на устройстве; счетчики этой диагностики не меняются.
    /// </summary>
    /// <param name="deviceId">Устройство, захват которого сдался.</param>
    public void CountGuardGaveUp(string deviceId) => Registry.GiveUp(Channel, deviceId);
}
