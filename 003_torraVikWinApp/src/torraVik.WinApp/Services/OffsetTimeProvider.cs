namespace torraVik.WinApp.Services;

/// <summary>
/// Сквозное время «сейчас» прогона в стенд-режиме: <see cref="GetUtcNow"/> отдаёт начало от переданного
/// момента плюс время, прошедшее от создания провайдера (<c>_inner.GetElapsedTime</c>),
/// остальное — от inner.
/// </summary>
internal sealed class OffsetTimeProvider : TimeProvider
{
    private readonly DateTimeOffset _start;
    private readonly TimeProvider _inner;
    private readonly long _origin;

    /// <param name="start">Точка отсчёта.</param>
    /// <param name="inner">Реальные часы; по умолчанию <see cref="TimeProvider.System"/>. Доступ к elapsed и таймерам идёт через него.</param>
    public OffsetTimeProvider(DateTimeOffset start, TimeProvider? inner = null)
    {
        _start = start;
        _inner = inner ?? TimeProvider.System;
        _origin = _inner.GetTimestamp();
    }

    /// <summary>
    /// Elapsed time counts from the timestamp taken in the constructor, so this clock moves at the
    /// real rate. For example, a start of 10:00 read 90 s after construction gives 10:01:30,
    /// returned with a zero offset.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => (_start + _inner.GetElapsedTime(_origin)).ToUniversalTime();

    /// <summary>
    /// Only GetUtcNow is shifted. Timestamps, frequency and timers stay on the inner clock.
    /// </summary>
    public override long GetTimestamp() => _inner.GetTimestamp();

    public override long TimestampFrequency => _inner.TimestampFrequency;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        _inner.CreateTimer(callback, state, dueTime, period);

    /// <summary>Провайдер со сдвигом от <c>Dev:Now</c>, если он задан; иначе системные часы.</summary>
    public static TimeProvider For(UpdateDevOptions dev)
    {
        // Without Dev:Now, the shared system clock is returned rather than a zero-offset wrapper.
        if (dev.Now is not { } now)
        {
            return TimeProvider.System;
        }
        return new OffsetTimeProvider(now);
    }
}
