using System.Globalization;
using torraVik.Core.Settings;

namespace torraVik.WinApp.WinUI;

/// <summary>Язык интерфейса на время процесса: выбор из настроек, иначе язык системы (русский или английский).</summary>
public static class StartupCulture
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Русский или английский: так, как выбрано; «как в Windows» — русский для русской системы, иначе английский
    /// (других текстов у приложения нет).
    /// </summary>
    public static CultureInfo Resolve(LanguageChoice choice, CultureInfo system)
    {
        ArgumentNullException.ThrowIfNull(system);
        return choice switch
        {
            LanguageChoice.Russian => Russian,
            LanguageChoice.English => English,
            _ => system.TwoLetterISOLanguageName == "ru" ? Russian : English,
        };
    }
}
