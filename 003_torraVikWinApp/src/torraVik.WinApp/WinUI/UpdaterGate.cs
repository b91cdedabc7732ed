using System.Security.Cryptography;
using System.Text;
using torraVik.Core.Update;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Уступка идущей установке обновления: помощник (torraVik.Updater) держит именованный мьютекс своей папки
/// установки и слушает событие активации (имена — как в UpdaterNames помощника). Пока он работает, приложение
/// не запускается, а окно помощника выводится вперёд.
/// </summary>
public static class UpdaterGate
{
    /// <summary>
    /// <c>true</c>, если для этой установки идёт обновление: помощнику послан сигнал показать окно, приложению
    /// нужно завершиться.
    /// </summary>
    public static bool YieldsToRunningHelper(InstallInfo install, UpdateDevOptions updateDev, Serilog.ILogger journal)
    {
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(updateDev);
        ArgumentNullException.ThrowIfNull(journal);

        // Помощник ставит только MSI; без цели обновления его здесь не бывает
        if (UpdateService.ResolveTarget(install, updateDev).Target != UpdateTarget.Msi)
        {
            return false;
        }

        var mutexName = MutexName(install.InstallFolder);
        try
        {
            if (EventWaitHandle.TryOpenExisting(mutexName + ".Activate", out var activate))
            {
                using (activate)
                {
                    activate.Set();
                }

                journal.Information("Обновление: помощнику послан сигнал показать окно ({Mutex})", mutexName);
                return true;
            }
        }
        catch (Exception error) when (error is PlatformNotSupportedException or UnauthorizedAccessException or IOException)
        {
            // Вне Windows именованных событий нет; помощника выдаёт только мьютекс
            journal.Debug("Событие активации помощника недоступно ({ErrorType})", error.GetType().Name);
        }

        try
        {
            if (Mutex.TryOpenExisting(mutexName, out var mutex))
            {
                mutex.Dispose();
                journal.Information("Обновление: помощник работает без события активации ({Mutex})", mutexName);
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Мьютекс создан процессом с другим уровнем прав: помощник работает
            return true;
        }
        catch (Exception error) when (error is PlatformNotSupportedException or IOException)
        {
            journal.Debug("Мьютекс помощника не проверен ({ErrorType})", error.GetType().Name);
        }

        return false;
    }

    /// <summary>
    /// Имя мьютекса помощника для папки установки: <c>Local\torraVik.Updater.</c> и 16 hex первых байт SHA-256 от
    /// полного пути папки в верхнем регистре без завершающего разделителя (как UpdaterNames.Mutex помощника).
    /// </summary>
    public static string MutexName(string installFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installFolder);
        var normalized = Path.GetFullPath(installFolder).TrimEnd('\\').ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return "Local\\torraVik.Updater." + Convert.ToHexStringLower(hash.AsSpan(0, 8));
    }
}
