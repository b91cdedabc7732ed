using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Шаг «Всё готово» мастера первого запуска. Класс собирает содержимое согласия и итоговые
/// настройки мастера. Он же строит предупреждение о том, что настройки могут не сохраниться.
/// </summary>
public static class ReadyStepContent
{
    /// <summary>Содержимое согласия для шага «Всё готово».</summary>
    public static ConsentContent Build(AudioRetention audio, bool diarizationModelsReady,
        System.Globalization.CultureInfo? culture = null) => ConsentPolicy.Content(
            ConsentPrompt.FirstConfirmation,
            audio,
            diarizationModelsReady ? DiarizationMode.Capture : DiarizationMode.ModelsUnavailable,
            microphone: true,
            loopback: true,
            culture);

    /// <summary>
    /// Итог мастера: согласие, напоминание и имя «Я». Имя проверяется так же, как в разделе
    /// настроек. Недопустимое имя даёт исключение.
    /// </summary>
    public static AppSettings Complete(AppSettings settings, bool reminder, string meName)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The name is validated with the invariant culture, so the result does not depend on the
        // interface language. Only the validated name is stored, not the raw input.
        var name = MeNameInput.Validate(meName, System.Globalization.CultureInfo.InvariantCulture);
        if (!name.IsValid)
        {
            throw new ArgumentException("Имя «Я» недопустимо.", nameof(meName));
        }

        // Only consent, the reminder, the "Я" name and the first-run flag change; all other
        // settings are copied unchanged. Consent is always marked confirmed here, whatever the
        // reminder value.
        return settings with
        {
            Recording = settings.Recording with { ConsentConfirmed = true, ConsentReminder = reminder, MeName = name.Name },
            FirstRun = settings.FirstRun with { Completed = true },
        };
    }

    /// <summary>
    /// Предупреждение о том, что настройки могут не сохраниться. Оно нужно, если файл настроек новее
    /// программы или прошлое сохранение не удалось. Иначе метод возвращает null.
    /// </summary>
    public static string? SaveWarning(AppSettingsLoadStatus loadStatus, bool lastSaveFailed,
        System.Globalization.CultureInfo? culture = null)
    {
        // A settings file newer than the program wins: when both conditions hold, only the "newer"
        // reason is shown.
        var reason = loadStatus == AppSettingsLoadStatus.TooNew
            ? UiText.Get("FirstRun_Ready_SaveReason_Newer", culture)
            : lastSaveFailed
                ? UiText.Get("FirstRun_Ready_SaveReason_Failed", culture)
                : null;
        // No reason means no warning, and the caller gets null.
        return reason is { } r ? UiText.Format("FirstRun_Ready_SaveWarning", culture, r) : null;
    }
}
