using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Открытие проводника Windows по путям сохранённых файлов: путь передаётся
/// отдельными <see cref="ProcessStartInfo.ArgumentList"/> аргументами — без склейки строки.
/// <see cref="OpenFolder"/> открывает только папку
/// (<c>explorer.exe &lt;folder&gt;</c>), <see cref="ShowInFolder"/> выделяет файл в ней
/// (<c>explorer.exe /select,&lt;fullpath&gt;</c>). Ошибка запуска не докладывается выше,
/// а только пишется в журнал.
/// </summary>
public static class ExplorerLauncher
{
    /// <summary>Открывает папку; если папки уже нет — поднимается по родителям до существующей.</summary>
    public static void OpenFolder(string path, ILogger? logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            var existing = NearestExisting(path);
            if (existing == null)
            {
                logger?.LogWarning("Папка для проводника не найдена");
                return;
            }

            using var process = Process.Start(
                new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { existing } });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            logger?.LogWarning("Проводник не открыт ({ErrorType})", ex.GetType().Name);
        }
    }

    /// <summary>Открывает Explorer с выделением файла; если файла уже нет — открывается его папка.</summary>
    public static void ShowInFolder(string filePath, ILogger? logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        try
        {
            var fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath))
            {
                // Файла нет — папка открывается без выделения.
                var folder = Path.GetDirectoryName(fullPath);
                if (folder != null)
                {
                    OpenFolder(folder, logger);
                }

                return;
            }

            // explorer.exe получает ОДИН аргумент /select,<FullPath>; склейка командной строки исключена.
            var info = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            foreach (var argument in ShowInFolderArguments(fullPath))
            {
                info.ArgumentList.Add(argument);
            }

            using var process = Process.Start(info);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException
                                   or ArgumentException or NotSupportedException)
        {
            logger?.LogWarning("Проводник не открыт ({ErrorType})", ex.GetType().Name);
        }
    }

    /// <summary>Аргументы выделения: один элемент <c>/select,&lt;полный путь&gt;</c>.</summary>
    internal static IReadOnlyList<string> ShowInFolderArguments(string fullPath) => ["/select," + fullPath];

    /// <summary>Ближайшая существующая папка по пути вверх; null, если такой нет.</summary>
    internal static string? NearestExisting(string path)
    {
        var full = Path.GetFullPath(path);
        while (full != null && !Directory.Exists(full))
        {
            full = Path.GetDirectoryName(full);
        }

        return full;
    }
}
