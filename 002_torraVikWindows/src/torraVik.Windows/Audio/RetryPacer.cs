namespace torraVik.Windows.Audio;

/// <summary>
/// Чистый backoff-счётчик горячего цикла аудиоканала: по экспоненте растущие задержки повтора открытия устройства
/// (<see cref="NextOpenRetry" />) и гашение петли внезапных остановок (<see cref="DelayAfterUnexpectedStop" />).
/// Решения порога и задержки тестируются без устройств, таймеров и WASAPI.
/// Владелец — <see cref="DeviceSupervisor" />.
/// </summary>
internal sealed class RetryPacer
{
    public int Failures => _failures;

    /// <summary>Задержка перед следующим повтором открытия устройства; после исчерпания списка повторяется последняя.</summary>
    public TimeSpan NextOpenRetry()
    {
        // The backoff list must not be empty, or the index would be -1. With [1s, 2s, 4s], calls
        // return 1s, 2s, 4s, 4s and so on.
        var delay = backoff[Math.Min(_failures, backoff.Count - 1)];
        // The cap keeps Failures at or below Count, so repeated failures never overflow and the
        // index stays valid.
        _failures = Math.Min(_failures + 1, backoff.Count);
        return delay;
    }

    public void Reset() => _failures = 0;

    /// <summary>
    /// Задержка рестарта после неожиданной остановки. Жизнь <paramref name="lifetime" /> не короче порога
    /// стабильности — восстановление после сбоя: счётчик обнуляется и задержка остаётся базовой
    /// (<paramref name="debounce" />). Короткая жизнь — сбойная петля: растущий backoff не даёт перезапускать часто,
    /// и никогда не укорачивает базовую (<paramref name="debounce" />) задержку.
    /// </summary>
    public TimeSpan DelayAfterUnexpectedStop(TimeSpan lifetime, TimeSpan debounce)
    {
        // A lifetime exactly equal to the threshold already counts as stable.
        if (lifetime >= stableAfter)
        {
            Reset();
            return debounce;
        }

        // A short-lived session moves the shared failure counter forward, so open retries and
        // crash loops add to the same backoff.
        var delay = NextOpenRetry();
        // With a 500 ms debounce and a 200 ms backoff step, the result is 500 ms.
        return delay > debounce ? delay : debounce;
    }

    private readonly IReadOnlyList<TimeSpan> backoff;
    private readonly TimeSpan stableAfter;
    private int _failures;

    /// <param name="backoff">Задержки растущих повторов открытия устройства; последняя задержка повторяется.</param>
    /// <param name="stableAfter">Минимальная жизнь сессии, считающаяся восстановлением после сбоя.</param>
    public RetryPacer(IReadOnlyList<TimeSpan> backoff, TimeSpan stableAfter)
    {
        this.backoff = backoff;
        this.stableAfter = stableAfter;
    }
}
