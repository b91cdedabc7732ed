using torraVik.Core.Settings;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>Нужен ли мастер первого запуска: при старте, перед записью и для шага моделей.
/// Переменная разработки «skip» пропускает мастер, но не принятие соглашения.</summary>
public static class FirstRunGate
{
    /// <summary>Первый экран окна.</summary>
    public static StartupScreen Decide(AppSettings settings, string eulaVersion, bool skipFirstRun) =>
        RequiredBeforeRecording(settings, eulaVersion, skipFirstRun) switch
        {
            FirstRunMode.Full => StartupScreen.FirstRunFull,
            FirstRunMode.LicenseOnly => StartupScreen.FirstRunLicense,
            _ => StartupScreen.Calls,
        };

    /// <summary>Какой мастер нужен до записи; null — запись можно начинать.</summary>
    public static FirstRunMode? RequiredBeforeRecording(AppSettings settings, string eulaVersion, bool skipFirstRun)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.FirstRun.Completed && !skipFirstRun)
        {
            return FirstRunMode.Full;
        }

        return string.Equals(settings.License.AcceptedEula, eulaVersion, StringComparison.Ordinal)
            ? null
            : FirstRunMode.LicenseOnly;
    }

    /// <summary>Открыть ли шаг моделей сам: мастер пройден, моделей нет, за этот запуск шаг ещё не показывался.</summary>
    public static bool ShouldOpenModelsStep(AppSettings settings, ModelsStatus models, bool skipFirstRun, bool alreadyShown)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return !alreadyShown && !skipFirstRun && settings.FirstRun.Completed && models == ModelsStatus.Missing;
    }
}
