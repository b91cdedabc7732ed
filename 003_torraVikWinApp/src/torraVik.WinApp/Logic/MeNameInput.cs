using System.Globalization;
using System.Text.RegularExpressions;

namespace torraVik.WinApp.Logic;

/// <summary>Итог проверки имени «Я»: <see cref="Name"/> — нормализованное имя (null — имя не задано),
/// <see cref="Error"/> — текст ошибки для недопустимого.</summary>
public sealed record MeNameValidation(bool IsValid, string? Name, string? Error);

/// <summary>Проверка имени «Я» — одна для мастера и настроек: пробелы по краям срезаются,
/// внутренние сводятся к одному, не длиннее <see cref="MaxLength"/> знаков.</summary>
public static partial class MeNameInput
{
    public const int MaxLength = 100;

    public static MeNameValidation Validate(string? input, CultureInfo culture)
    {
        var name = Spaces().Replace(input ?? string.Empty, " ").Trim();
        if (name.Length == 0)
        {
            return new MeNameValidation(true, null, null);
        }

        return name.Length > MaxLength
            ? new MeNameValidation(false, null, UiText.Format("Edit_NameTooLong", culture, MaxLength))
            : new MeNameValidation(true, name, null);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
