using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Переход к системной настройке привилегии. Не выдает ее сам и не сообщает об отсутствии.</summary>
public static class SystemSettingsLauncher
{
    /// <summary>Окно конфиденциальности микрофона в параметрах Windows.</summary>
    public const string MicrophonePrivacyUri = "ms-settings:privacy-microphone";

    /// <summary>Открывает окно конфиденциальности. Отказ только записывается в журнал.</summary>
    public static void OpenMicrophonePrivacy(ILogger? logger)
    {
        // Only Win32Exception and InvalidOperationException are caught, and any other exception
        // reaches the caller. Process.Start may return null for a shell launch, and the using
        // block allows that.
        try
        {
            // Адрес открывается через оболочку.
            using Process? process = Process.Start(new ProcessStartInfo(MicrophonePrivacyUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // В журнал попадает только тип ошибки; приложение остается на странице.
            logger?.LogWarning("Параметры Windows не открыты ({ErrorType})", exception.GetType().Name);
        }
    }
}
