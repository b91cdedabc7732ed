using System.Diagnostics;

namespace torraVik.WinApp.WinUI;

/// <summary>Сведения о текущем процессе для плана установки.</summary>
public static class NativeProcess
{
    /// <summary>
    /// Время запуска текущего процесса в тиках UTC: помощник обновления сверяет по нему, что номер процесса
    /// всё ещё принадлежит приложению (допуск — секунда).
    /// </summary>
    public static long CurrentProcessStartTimeUtcTicks()
    {
        // Process is disposable. The time goes to UTC so the helper's one-second check does not
        // depend on the local time zone.
        using var process = Process.GetCurrentProcess();
        return process.StartTime.ToUniversalTime().Ticks;
    }
}
