using System.Globalization;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>Тексты о проблемах чтения настроек и открытия хранилища.</summary>
public static class MigrationText
{
    /// <summary>Почему настройки только для чтения; null — настройки прочитаны как есть.
    /// Сброс несовместимого файла показывается отдельной плашкой, здесь он не проблема.</summary>
    public static string? SettingsProblem(AppSettingsLoadStatus status, string? problem, CultureInfo culture) => status switch
    {
        AppSettingsLoadStatus.Loaded or AppSettingsLoadStatus.IncompatibleFormat => null,
        AppSettingsLoadStatus.TooNew => UiText.Get("Settings_ReadOnlyNote", culture),
        _ => UiText.Get("Settings_MigrationFailed", culture),
    };

    /// <summary>Текст сбоя хранилища с его кодом; пока хранилище не в сбое — null.</summary>
    public static string? StoreProblem(AppStoreState state, CultureInfo? culture)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Status != AppStoreStatus.Failed)
        {
            return null;
        }

        return state.Code == StoreErrorCode.MigrationFailed
            ? UiText.Get("Store_MigrationFailed", culture)
            : UiText.Format("Calls_StoreError", culture, state.Code?.ToString() ?? "-");
    }
}
