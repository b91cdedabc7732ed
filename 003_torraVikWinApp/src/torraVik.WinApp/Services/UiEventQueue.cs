using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Очередь событий для UI-потока: обработчики передаются по одному в порядке добавления.
/// </summary>
internal sealed class UiEventQueue
{
    /// <summary>
    /// Order and exceptions come from this poster; a handler that throws is logged and the
    /// following ones still run.
    /// </summary>
    private readonly UiPoster _post;
    private readonly ILogger _logger;
    private readonly object _sync = new();
    private readonly Queue<Action> _queue = new();
    private bool _draining;

    public UiEventQueue(UiPoster post, ILogger logger)
    {
        _post = post;
        _logger = logger;
    }

    /// <summary>Добавляет обработчик в очередь, не отправляя его.</summary>
    public void Add(Action action)
    {
        lock (_sync)
        {
            _queue.Enqueue(action);
        }
    }

    /// <summary>
    /// If another thread is already draining, this call returns at once and that thread runs the
    /// action.
    /// </summary>
    public void Post(Action action)
    {
        Add(action);
        Drain();
    }

    public void Drain()
    {
        lock (_sync)
        {
            // Only one caller drains at a time, so a handler that posts from inside a handler just
            // enqueues and returns.
            if (_draining)
            {
                return;
            }

            _draining = true;
        }

        // Обработчики вызываются вне замка: они сами могут добавлять события.
        while (true)
        {
            Action? action;
            lock (_sync)
            {
                // The empty check and the reset of _draining share one lock. An Add that races
                // with the end of the loop is either dequeued here or finds _draining false and
                // drains it itself.
                if (!_queue.TryDequeue(out action))
                {
                    _draining = false;
                    break;
                }
            }

            try
            {
                _post(action);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Обработчик события службы завершился с ошибкой");
            }
        }
    }
}

/// <summary>Выход из области, собранной под замком, отдает события после его отпускания.</summary>
internal readonly struct GateScope : IDisposable
{
    private readonly object _gate;
    private readonly UiEventQueue _events;

    public GateScope(object gate, UiEventQueue events)
    {
        _gate = gate;
        _events = events;
        Monitor.Enter(gate);
    }

    public void Dispose()
    {
        Monitor.Exit(_gate);
        // Monitor is re-entrant, so only the outermost scope drains. Handlers never run while the
        // gate is still held.
        if (!Monitor.IsEntered(_gate))
        {
            _events.Drain();
        }
    }
}

/// <summary>Отмена, ошибки которой только записываются в журнал.</summary>
internal static class CancellationSourceExtensions
{
    public static async Task CancelOutsideGateAsync(this CancellationTokenSource source, ILogger logger)
    {
        try
        {
            // Источник мог быть уже освобожден.
            await source.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            logger.LogWarning("Подписчик отмены завершился с ошибкой ({ErrorType})", exception.GetType().Name);
        }
    }
}

/// <summary>Механизмы отправки обработчиков: немедленный вызов и отправка на главный поток (MainThread — в UiPosters.MainThread.cs, только MAUI).</summary>
public static partial class UiPosters
{
    /// <summary>
    /// Runs the action inline on the calling thread.
    /// </summary>
    public static readonly UiPoster Immediate = action => action();
}
