using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Один слот на тяжёлую работу: диаризацию или обработку спорных интервалов. Ожидающая диаризация
/// не пропускает вперёд обработку спорных интервалов и просит её уступить слот.
/// </summary>
public sealed class HeavyWorkGate
{
    private readonly object _sync = new();
    private readonly UiEventQueue _ui;
    private readonly ILogger _logger;
    /// <summary>
    /// FIFO of waiting diarization calls; a nonempty queue blocks overlap work even while no lease
    /// is held.
    /// </summary>
    private readonly LinkedList<DiarizationWaiter> _waiters = new();
    private Lease? _holder;
    private bool _holderIsOverlaps;
    private Action? _onPreempt;
    private bool _preemptSent;

    public HeavyWorkGate(UiPoster post, ILogger<HeavyWorkGate> logger)
    {
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _ui = new UiEventQueue(post, logger);
    }

    /// <summary>Поднимается с UI-потока после освобождения; обработчик читает состояние сам и идемпотентен.</summary>
    public event Action? Released;

    /// <summary>Есть ли ожидающее диаризации сейчас. Для обработчика Released; состояние устаревает до чтения.</summary>
    public bool DiarizationWaiting
    {
        get { lock (_sync) { return _waiters.Count > 0; } }
    }

    /// <summary>Держит ли кто-то ресурс. Состояние устаревает сразу после чтения.</summary>
    public bool IsHeld
    {
        get { lock (_sync) { return _holder is not null; } }
    }

    /// <summary>
    /// Ждёт освобождения и встаёт в очередь диаризации. Колбэк вытеснения обработки спорных интервалов вызывается
    /// синхронно, один раз за удержание; отмена убирает ожидающего из очереди.
    /// </summary>
    public async Task<IDisposable> EnterDiarizationAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DiarizationWaiter waiter;
        Action? preempt = null;
        using (new GateScope(_sync, _ui))
        {
            // The fast path requires an empty queue too, so a new caller never overtakes queued
            // waiters.
            if (_holder is null && _waiters.Count == 0)
            {
                return _holder = new Lease(this);
            }

            waiter = new DiarizationWaiter();
            waiter.Node = _waiters.AddLast(waiter);
            // _preemptSent limits the callback to one call per holding, however many diarization
            // calls queue up.
            if (_holderIsOverlaps && !_preemptSent)
            {
                _preemptSent = true;
                preempt = _onPreempt;
            }
        }

        // The callback runs outside the lock, so it can call back into the gate, for example
        // dispose its lease.
        CallPreempt(preempt);
        // If the token is already cancelled, Register runs CancelWaiter at once and the awaited
        // task ends cancelled.
        await using var registration = cancellationToken.Register(() => CancelWaiter(waiter));
        return await waiter.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>Берёт ресурс для обработки спорного интервала; false, если он или очередь заняты. onPreempt вызывается не больше одного раза.</summary>
    public bool TryEnterOverlaps(Action onPreempt, out IDisposable? lease)
    {
        ArgumentNullException.ThrowIfNull(onPreempt);
        lock (_sync)
        {
            if (_holder is not null || _waiters.Count > 0)
            {
                lease = null;
                return false;
            }

            // A new holding starts with a fresh callback and an unsent flag.
            _onPreempt = onPreempt;
            _preemptSent = false;
            _holder = new Lease(this, overlaps: true);
            lease = _holder;
            return true;
        }
    }

    private void CancelWaiter(DiarizationWaiter waiter)
    {
        using (new GateScope(_sync, _ui))
        {
            // A null List means Release already dequeued this waiter; TrySetCanceled then fails
            // and the caller keeps the lease.
            if (waiter.Node is { List: not null } node)
            {
                _waiters.Remove(node);
                // Removing a waiter can unblock overlap work, so listeners are told.
                _ui.Add(RaiseReleased);
            }
        }

        waiter.Completion.TrySetCanceled();
    }

    private void Release(Lease lease)
    {
        using (new GateScope(_sync, _ui))
        {
            // A stale lease is ignored, so it cannot free a slot now owned by someone else.
            if (!ReferenceEquals(_holder, lease))
            {
                return;
            }

            _holder = null;
            _holderIsOverlaps = false;
            _onPreempt = null;
            _preemptSent = false;
            // The handoff happens inside the lock, so no overlap caller can take the slot between
            // holders.
            while (_waiters.First is { Value: { } waiter } head)
            {
                _waiters.RemoveFirst();
                var next = new Lease(this);
                // TrySetResult fails when the waiter was cancelled concurrently; that Lease is
                // dropped unused and the loop tries the next one.
                if (waiter.Completion.TrySetResult(next))
                {
                    _holder = next;
                    break;
                }
                // Ожидающий успел отказаться: следующий берёт ресурс здесь же.
            }

            // Raised even after a handoff, so handlers must check IsHeld and DiarizationWaiting
            // themselves.
            _ui.Add(RaiseReleased);
        }
    }

    private void RaiseReleased()
    {
        try
        {
            Released?.Invoke();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Обработчик освобождения слота тяжёлой операции завершился с ошибкой");
        }
    }

    private void CallPreempt(Action? preempt)
    {
        if (preempt is null)
        {
            return;
        }

        try
        {
            preempt();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Вытеснение обработки спорных моментов завершилось с ошибкой");
        }
    }

    private sealed class DiarizationWaiter
    {
        /// <summary>Узел в очереди ожидающих; устанавливается под блокировкой.</summary>
        public LinkedListNode<DiarizationWaiter> Node { get; set; } = null!;
        public TaskCompletionSource<IDisposable> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Lease : IDisposable
    {
        private readonly HeavyWorkGate _owner;
        private int _disposed;

        public Lease(HeavyWorkGate owner, bool overlaps = false)
        {
            _owner = owner;
            if (overlaps)
            {
                // Only reached from TryEnterOverlaps under _sync; Release clears the flag.
                owner._holderIsOverlaps = true;
            }
        }

        public void Dispose()
        {
            // The first Dispose releases; later or concurrent calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.Release(this);
            }
        }
    }
}
