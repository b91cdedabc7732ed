using System.Globalization;

namespace torraVik.WinApp.Services;

/// <summary>Сведения об установщике для обновления.</summary>
public static class UpdateManager
{
    /// <summary>Язык установщика MSI по языку интерфейса: ru-RU для русского, иначе en-US
    /// (других установщиков нет).</summary>
    public static string InferMsiCulture() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru-RU" : "en-US";
}
