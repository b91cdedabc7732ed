using System;
using System.Threading;
using System.Threading.Tasks;

namespace torraVik.Core.Playback;

/// <summary>Вывод без звукового устройства: по таймеру забирает блоки у обратного вызова и считает отданные кадры.</summary>
public sealed class SilentPlaybackOutput : IPlaybackOutput, IAsyncDisposable
{
    /// <summary>Интервал тикающего.</summary>
    /// <value>20 мс.</value>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(20);

    /// <summary>Источник времени для таймера.</summary>
    private readonly TimeProvider _clock;

    /// <summary>Кадров за один тик.</summary>
    private const int BlockFrames = 320;

    /// <summary>Держит общие поля синхронными.</summary>
    private readonly Lock _sync = new();

    /// <summary>Буфер тика, выделяется один раз.</summary>
    private readonly float[] _block;

    /// <summary>Обратный вызов, на время открытого вывода.</summary>
    private PlaybackPull? _pull;

    /// <summary>Живой таймер, <see langword="null"/> до открытия.</summary>
    private ITimer? _timer;

    /// <summary>Сколько кадров отдано в обратный вызов.</summary>
    private long _rendered;

    /// <summary>Идет ли таймер.</summary>
    private bool _running;

    /// <summary>Выведен ли объект из дела.</summary>
    private bool _faulted;

    /// <summary>Освобожден ли объект.</summary>
    private bool _disposed;

    /// <summary>Создает беззвучный вывод.</summary>
    /// <param name="timeProvider">Подставное время для детерминированного тестирования.</param>
    public SilentPlaybackOutput(TimeProvider timeProvider)
    {
        _clock = timeProvider;
        _block = new float[BlockFrames];
    }

    /// <summary>Сколько кадров отдано в обратный вызов с момента последнего <see cref="ResetAsync"/>.</summary>
    public long RenderedFrames => Interlocked.Read(ref _rendered);

    /// <summary>Событие об аварийной остановке вывода.</summary>
    public event Action<PlaybackOutputException>? Faulted;

    /// <inheritdoc />
    public Task OpenAsync(PlaybackPull pull, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pull);
        cancellationToken.ThrowIfCancellationRequested();
        using (this._sync.EnterScope())
        {
            ObjectDisposedException.ThrowIf(this._disposed, this);
            if (this._pull != null)
            {
                throw new InvalidOperationException("Вывод уже открыт.");
            }

            this._pull = pull;
            this._timer = this._clock.CreateTimer(this.Tick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync()
    {
        ITimer timer;
        using (this._sync.EnterScope())
        {
            this.ThrowIfNotUsable();
            this._running = true;
            timer = this._timer!;
        }

        timer.Change(Interval, Interval);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task PauseAsync()
    {
        this.StopTimer();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ResetAsync()
    {
        this.StopTimer(true);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        ITimer? timer;
        using (this._sync.EnterScope())
        {
            if (this._disposed)
            {
                return;
            }

            this._disposed = true;
            this._running = false;
            timer = this._timer;
            this._timer = null;
        }

        if (timer != null)
        {
            await timer.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Переводит объект в состояние аварийной остановки для тестов.</summary>
    /// <param name="problem">Причина.</param>
    /// <remarks>Таймер встает, кормление не продолжается, событие <see cref="Faulted"/> вызывается в пуле потоков.</remarks>
    internal void SimulateFault(PlaybackProblem problem)
    {
        ITimer? timer;
        using (this._sync.EnterScope())
        {
            if (this._faulted || this._disposed)
            {
                return;
            }

            this._faulted = true;
            this._running = false;
            timer = this._timer;
        }

        timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Action<PlaybackOutputException>? handler = this.Faulted;
        if (handler != null)
        {
            PlaybackOutputException exception = new(
                problem, "Подставной вывод остановлен тестом.");
            ThreadPool.QueueUserWorkItem(static state => state.Item1(state.Item2), (handler, exception), false);
        }
    }

    /// <summary>Останавливает таймер и при необходимости обнуляет счетчик кадров.</summary>
    /// <param name="resetFrames">Обнулять ли счетчик кадров.</param>
    private void StopTimer(bool resetFrames = false)
    {
        ITimer? timer;
        using (this._sync.EnterScope())
        {
            this.ThrowIfNotUsable();
            this._running = false;
            if (resetFrames)
            {
                Interlocked.Exchange(ref this._rendered, 0);
            }

            timer = this._timer;
        }

        timer!.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Выбрасывает исключение, когда вывод освобожден, не открыт или остановлен аварийно.</summary>
    private void ThrowIfNotUsable()
    {
        ObjectDisposedException.ThrowIf(this._disposed, this);
        if (this._pull == null)
        {
            throw new InvalidOperationException("Вывод не открыт.");
        }

        if (this._faulted)
        {
            throw new PlaybackOutputException(PlaybackProblem.OutputFailed, "Вывод остановлен и непригоден.");
        }
    }

    /// <summary>Тикает.</summary>
    /// <param name="state">Не используется.</param>
    /// <remarks>Вызывается на потоке таймера под блокировкой.</remarks>
    private void Tick(object? state)
    {
        using (this._sync.EnterScope())
        {
            if (!this._running || this._pull is not { } pull)
            {
                return;
            }

            pull(this._block);
            Interlocked.Add(ref this._rendered, BlockFrames);
        }
    }
}
