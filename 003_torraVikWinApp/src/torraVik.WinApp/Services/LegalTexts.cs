using System.Globalization;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

/// <summary>
/// Тексты лицензионного соглашения и политики конфиденциальности, встроенные в
/// сборку ресурсами.
/// </summary>
public static class LegalTexts
{
    /// <summary>Ревизия текста лицензионного соглашения.</summary>
    public const string EulaVersion = "2026.10-beta1";

    internal const string ResourcePrefix = "torraVik.WinApp.Legal.";

    public static LegalDocument Eula(CultureInfo culture) => Load("Eula", culture);

    public static LegalDocument Privacy(CultureInfo culture) => Load("Privacy", culture);

    /// <summary>Сырой текст встроенного ресурса.
    /// <paramref name="document"/> — «Eula» или «Privacy»; любая культура, кроме
    /// русской, сводится к английской.</summary>
    internal static string RawText(string document, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);

        string suffix = culture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
        string resource = ResourcePrefix + document + '.' + suffix + ".txt";

        Stream stream = typeof(LegalTexts).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Нет встроенного текста " + resource + '.');

        using (stream)
        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8,
            detectEncodingFromByteOrderMarks: true))
        {
            return reader.ReadToEnd();
        }
    }

    private static LegalDocument Load(string document, CultureInfo culture) =>
        LegalDocument.Parse(RawText(document, culture));
}
