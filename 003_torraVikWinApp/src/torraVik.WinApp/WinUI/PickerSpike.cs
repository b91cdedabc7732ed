#if WINDOWS
using System.Diagnostics;
using torraVik.Core.Export;
using torraVik.WinApp.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Отладочная проверка системных диалогов выбора файла и запроса внимания окна;
/// включается переменной среды и работает только при запуске из клона репозитория.
/// </summary>
internal static class PickerSpike
{
    public const string Variable = "TALVETEC_DEV_PICKER_SPIKE";

    public static void RunIfRequested(IServiceProvider services, Microsoft.Maui.Controls.Window window)
    {
        var mode = Environment.GetEnvironmentVariable(Variable)?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(mode))
        {
            return;
        }

        var log = services.GetRequiredService<ILoggerFactory>().CreateLogger("PickerSpike");
        if (services.GetRequiredService<AppPaths>().RepositoryRoot is null)
        {
            log.LogWarning("{Variable} игнорируется: проверка доступна только при запуске из клона", Variable);
            return;
        }

        if (mode is not ("save-md" or "save-docx" or "flash" or "open"))
        {
            log.LogWarning(
                "{Variable} игнорируется: значение должно быть save-md, save-docx, open или flash",
                Variable);
            return;
        }

        _ = RunAsync(services, window, mode, log);
    }

    // Ждём отрисовки окна перед открытием диалога
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(2);

    // Задержка перед запросом внимания в режиме flash
    private static readonly TimeSpan FlashDelay = TimeSpan.FromSeconds(10);

    private static long SizeOf(string file)
    {
        try { return new FileInfo(file).Length; }
        catch (Exception) { return -1; }
    }

    private static async Task RunAsync(IServiceProvider services, Microsoft.Maui.Controls.Window window, string mode, Microsoft.Extensions.Logging.ILogger log)
    {
        try
        {
            await Task.Delay(mode == "flash" ? FlashDelay : SettleDelay);
            if (mode == "flash")
            {
                log.LogInformation("Спайк: foreground = {Foreground}; запрос внимания", WindowAttention.IsForeground(window));
                WindowAttention.RequestAttention(window);
                return;
            }

            var picker = new WinAppSdkFilePickers(
                () => window,
                services.GetRequiredService<ILoggerFactory>().CreateLogger<WinAppSdkFilePickers>());
            var started = Stopwatch.GetTimestamp();

            if (mode == "open")
            {
                IReadOnlyList<string> files = await picker.PickOpenFilesAsync([".bz2", ".onnx", ".txt"]);
                var openMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

                // Пути не пишутся целиком: в них может быть личная информация
                var details = files.Count == 0
                    ? " (отмена)"
                    : "; " + string.Join(", ", files.Select(file => Path.GetExtension(file) + " " + SizeOf(file) + " Б"));
                log.LogInformation(
                    "Спайк: открытие — выбрано файлов {Count}, {ElapsedMs} мс{Details}",
                    files.Count, openMs, details);
                return;
            }

            var format = mode == "save-docx" ? ExportFormat.Docx : ExportFormat.Markdown;
            var suggested = format == ExportFormat.Docx ? "Тест диалога.docx" : "Тест диалога.md";
            var path = await picker.PickSaveFileAsync(suggested, format);
            var elapsedMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

            if (path is null)
            {
                log.LogInformation("Спайк: диалог закрыт без выбора (отмена), {ElapsedMs} мс", elapsedMs);
                return;
            }

            var existed = File.Exists(path);
            await File.WriteAllTextAsync(path, "torraVik: проверка диалога сохранения\n");
            log.LogInformation(
                "Спайк: выбран файл с расширением {Extension}, существовал до выбора: {Existed}, {ElapsedMs} мс",
                Path.GetExtension(path), existed, elapsedMs);
        }
        catch (Exception ex)
        {
            // Пишутся только типы исключений: сообщения могут содержать путь к файлу
            log.LogWarning("Спайк: сбой ({ErrorType}; внутреннее: {InnerType})", ex.GetType().Name, ex.InnerException?.GetType().Name ?? "нет");
        }
    }
}
#endif
