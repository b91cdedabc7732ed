using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Открытие страницы загрузки: в разработке (<see cref="AppInstallKind.Development"/>) страница не открывается,
/// а в журнал пишется строка <see cref="DevelopmentLine"/>.
/// </summary>
public static class DownloadPageLauncher
{
    /// <summary>Строка журнала для разработки.</summary>
    public const string DevelopmentLine = "Обновление: открыть страницу загрузки (разработка)";

    /// <summary>Открывает страницу загрузки.</summary>
    public static void Open(Uri page, AppInstallKind kind, ILogger? logger)
        => Open(page, kind, logger, ShellPageOpener.Instance);

    internal static void Open(Uri page, AppInstallKind kind, ILogger? logger, IExternalPageOpener opener)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(opener);

        if (kind == AppInstallKind.Development)
        {
            logger?.LogInformation(DevelopmentLine);
            return;
        }

        var result = opener.Open(page.AbsoluteUri);
        if (!result.Opened)
        {
            logger?.LogWarning("Страница загрузки не открыта ({ErrorType})", result.ErrorType);
        }
    }
}
