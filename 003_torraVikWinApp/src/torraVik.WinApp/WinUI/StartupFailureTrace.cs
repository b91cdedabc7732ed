using System.Globalization;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Запасной след запуска: сбой до готовности журнала дописывается в <c>startup-failure.log</c> в папке данных
/// пользователя (<c>%LOCALAPPDATA%\torraVik</c>). Сам след никогда не бросает.
/// </summary>
public static class StartupFailureTrace
{
    /// <summary>Имя файла следа.</summary>
    public const string FileName = "startup-failure.log";

    /// <summary>Путь файла следа для этого окружения.</summary>
    public static string PathFor(Func<string, string?> getEnvironmentVariable) =>
        Path.Combine(AppPaths.LocalAppData(getEnvironmentVariable), "torraVik", FileName);

    /// <summary>Дописывает время, процесс и исключение; ошибки записи глотаются — процесс и так падает.</summary>
    public static void Write(Func<string, string?> getEnvironmentVariable, Exception? exception, TimeProvider timeProvider)
    {
        try
        {
            var path = PathFor(getEnvironmentVariable);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{timeProvider.GetUtcNow():O} PID {Environment.ProcessId}: сбой до готовности журнала{Environment.NewLine}{exception?.ToString() ?? "(исключение неизвестно)"}{Environment.NewLine}");
            File.AppendAllText(path, line);
        }
#pragma warning disable CA1031
        catch (Exception)
#pragma warning restore CA1031
        {
        }
    }
}
