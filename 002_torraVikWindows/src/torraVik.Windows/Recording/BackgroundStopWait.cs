using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using torraVik.Windows.Audio;

namespace torraVik.Windows.Recording;

/// <summary>
/// Дожидается потоков-сторожей, которые завершают зависшую остановку захвата
/// и «тихого рендера» уже после записи.
/// </summary>
public static class BackgroundStopWait
{
    /// <summary>Сколько ждать одну зависшую остановку.</summary>
    public static TimeSpan Timeout => CaptureSources.BackgroundStopTimeout;

    /// <summary>Зависла ли внутренняя остановка этого источника? (без ожидания)</summary>
    public static bool IsUnsettled(WasapiCaptureSource source)
        => IsUnsettled(source.Counters);

    /// <summary>
    /// A source is unsettled while either capture or silent-render threads remain unstopped;
    /// DescribeLeak returns null only when both counters are zero.
    /// </summary>
    public static bool IsUnsettled(WasapiCaptureCounters counters)
        => counters.UnstoppedCaptureThreads > 0 || counters.UnstoppedRenderThreads > 0;

    /// <summary>
    /// Строка для отчёта освобождения, пока остановка ещё не завершена;
    /// <c>null</c>, пока всё стабильно.
    /// </summary>
    public static string? DescribeLeak(WasapiCaptureCounters counters)
        => IsUnsettled(counters)
            ? $"остановка не завершена: потоков захвата {counters.UnstoppedCaptureThreads}, "
              + $"тихого рендера {counters.UnstoppedRenderThreads}; "
              + "устройство может оставаться открытым до выхода из приложения."
            : null;

    /// <summary>
    /// Ждёт сторожей всех источников, если есть что ждать, не дольше
    /// <see cref="Timeout"/> на каждый.
    /// </summary>
    public static async Task SettleAsync(IReadOnlyCollection<WasapiCaptureSource> sources, TextWriter log)
    {
        // When nothing hangs, this returns before logging or waiting, so a clean release adds no
        // delay.
        if (!sources.Any(IsUnsettled))
            return;
        log.WriteLine($"Ожидание сторожей зависших потоков (до {Timeout.TotalSeconds:0} с)...");
        // All sources, including settled ones, are awaited together, so the overall wait is
        // bounded by the slowest source rather than the sum of timeouts.
        await Task.WhenAll(sources.Select(source => source.WaitForBackgroundStopAsync(Timeout))).ConfigureAwait(false);
    }
}
