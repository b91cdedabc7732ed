namespace torraVik.WinApp.Logic;

/// <summary>
/// Задержка перед подачей запроса по вводу. Новый ввод отменяет ожидающий запрос и перезапускает
/// таймер. Поэтому запрос уходит только по последнему введённому значению.
///
/// <para>Задержку отсчитывает <see cref="TimeProvider"/> через <c>Task.Delay</c>.</para>
/// </summary>
public sealed class QueryDebouncer : IDisposable
{
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private CancellationTokenSource? _current;

    public QueryDebouncer(TimeProvider timeProvider, TimeSpan delay)
    {
        _timeProvider = timeProvider;
        Delay = delay;
    }

    public TimeSpan Delay { get; }

    /// <summary>Задержка запланирована, но ещё не отработала.</summary>
    public bool IsPending
    {
        get { lock (_gate) { return _current is not null; } }
    }

    /// <summary>
    /// Отменяет ожидающий запрос и ставит новый. По истечении задержки вызывает
    /// <paramref name="action"/> с токеном отмены. Вызывать в UI-потоке.
    /// </summary>
    public async Task SubmitAsync(Func<CancellationToken, Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var cancel = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (_gate)
        {
            previous = _current;
            _current = cancel;
        }

        // Cancel outside the lock, so any callbacks that cancellation runs do not run while the
        // lock is held.
        previous?.Cancel();
        previous?.Dispose();

        try
        {
            // Resume on the captured context so the action runs on the UI thread.
            await Task.Delay(Delay, _timeProvider, cancel.Token).ConfigureAwait(true);
            await action(cancel.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Запрос отменён следующим вводом или вызовом Cancel.
        }
        finally
        {
            lock (_gate)
            {
                // Only the call whose source is still current clears and disposes it. A replaced
                // source was already cancelled and disposed by the newer call or by Cancel.
                if (ReferenceEquals(_current, cancel))
                {
                    _current = null;
                    cancel.Dispose();
                }
            }
        }
    }

    /// <summary>Отменяет ожидающий запрос и не ставит новый.</summary>
    public void Cancel()
    {
        CancellationTokenSource? pending;
        lock (_gate)
        {
            // Taking the source out here stops the pending call's finally from disposing it a
            // second time.
            pending = _current;
            _current = null;
        }

        pending?.Cancel();
        pending?.Dispose();
    }

    public void Dispose() => Cancel();
}
