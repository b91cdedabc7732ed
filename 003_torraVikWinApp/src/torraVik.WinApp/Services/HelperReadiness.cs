namespace torraVik.WinApp.Services;

/// <summary>
/// Готовность фонового lifecycle-хелпера. Чистая логика без P/Invoke: на вызов
/// передаётся и проверка мьютекса, и ожидание конца процесса, так что сама
/// дедупликация и наблюдение — обычный тестируемый код.
/// </summary>
internal static class HelperReadiness
{
    /// <summary>Код выхода хелпера, если инстанс уже запущен.</summary>
    public const uint ExitCodeAlreadyRunning = 3;

    /// <summary>Таймаут и шаг опроса по умолчанию.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Хелпер считается запущенным, если он не вышел, либо вышел с кодом 0 или
    /// <see cref="ExitCodeAlreadyRunning"/>. Любой другой код выхода (или его
    /// отсутствие) после выхода означает, что запуск не удался.
    /// </summary>
    public static bool IsLaunched(HelperReadyState state, uint? exitCode) =>
        state != HelperReadyState.Exited || exitCode is 0 or ExitCodeAlreadyRunning;

    /// <summary>
    /// Опрашивает <paramref name="mutexExists"/>, пока мьютекс не появится
    /// (Appeared), не истечёт <paramref name="timeout"/> (TimedOut) или не
    /// завершится процесс <paramref name="processExited"/>. После завершения
    /// процесса мьютекс проверяется ещё раз: Appeared, если он есть, иначе Exited.
    /// Без <paramref name="processExited"/> шаг опроса выдерживается через
    /// Thread.Sleep.
    /// </summary>
    public static HelperReadyState AwaitHelper(Func<bool> mutexExists,
        WaitHandle? processExited,
        TimeSpan timeout,
        TimeSpan poll,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(mutexExists);

        clock ??= TimeProvider.System;
        long started = clock.GetTimestamp();
        for (; ; )
        {
            // The mutex is probed before the deadline check, so even a zero timeout gets one
            // probe.
            if (mutexExists())
            {
                return HelperReadyState.Appeared;
            }

            // Elapsed time comes from a monotonic timestamp, so wall-clock changes don't move the
            // deadline. Example: with a 10 s timeout and 9.98 s elapsed, 20 ms is left and the
            // slice shrinks from 50 ms to 20 ms.
            TimeSpan left = timeout - clock.GetElapsedTime(started);
            if (left <= TimeSpan.Zero)
            {
                return HelperReadyState.TimedOut;
            }

            // шаг опроса, но не дольше остатка срока
            TimeSpan slice = left < poll ? left : poll;
            if (processExited is null)
            {
                // Without a handle, process exit is never seen, so only the mutex or the timeout
                // ends the loop.
                Thread.Sleep(slice);
            }
            else if (processExited.WaitOne(slice))
            {
                // The process exited within the slice. The loop ends without another deadline
                // check, so the final mutex probe runs even if time just ran out.
                break;
            }
        }

        // процесс завершился: мьютекс мог остаться за уже работающим инстансом
        return mutexExists() ? HelperReadyState.Appeared : HelperReadyState.Exited;
    }
}
