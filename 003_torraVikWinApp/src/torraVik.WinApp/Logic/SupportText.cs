using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>Тексты страницы поддержки проекта.</summary>
public static class SupportText
{
    /// <summary>Строка с адресом страницы поддержки.</summary>
    public static string AddressLine(string address) =>
        UiText.Format("Support_Address", null, address);

    /// <summary>Страница не открылась: адрес, чтобы открыть его вручную.</summary>
    public static string OpenFailed(string address, CultureInfo? culture = null) =>
        UiText.Format("Support_OpenFailed", culture, address);
}
