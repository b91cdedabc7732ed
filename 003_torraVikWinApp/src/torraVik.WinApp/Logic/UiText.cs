using System.Globalization;
using torraVik.WinApp.Resources.Strings;

namespace torraVik.WinApp.Logic;

/// <summary>Тексты интерфейса из ресурсов <see cref="AppResources"/> на нужном языке.</summary>
public static class UiText
{
    /// <summary>Текст по ключу; <paramref name="culture"/> null — язык интерфейса потока.
    /// Ключа нет в ресурсах — ошибка программы, а не пустая строка на экране.</summary>
    public static string Get(string key, CultureInfo? culture = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        return AppResources.ResourceManager.GetString(key, culture ?? CultureInfo.CurrentUICulture)
            ?? throw new KeyNotFoundException("Нет текста интерфейса " + key + '.');
    }

    /// <summary>Текст по ключу с подставленными значениями; числа и даты — по правилам языка.</summary>
    public static string Format(string key, CultureInfo? culture, params object?[] args)
    {
        var effective = culture ?? CultureInfo.CurrentUICulture;
        return string.Format(effective, Get(key, effective), args);
    }

    /// <summary>Число со словом в нужной форме: для русского одна/несколько/много
    /// (1 минута, 3 минуты, 5 минут), для остальных языков одна/много. Ключи получают число как {0}.</summary>
    public static string Plural(long count, string oneKey, string fewKey, string manyKey, CultureInfo? culture = null)
    {
        var effective = culture ?? CultureInfo.CurrentUICulture;
        return Format(PluralKey(count, oneKey, fewKey, manyKey, effective), effective, count);
    }

    private static string PluralKey(long count, string oneKey, string fewKey, string manyKey, CultureInfo culture)
    {
        var value = Math.Abs(count);
        if (culture.TwoLetterISOLanguageName != "ru")
        {
            return value == 1 ? oneKey : manyKey;
        }

        var lastTwo = value % 100;
        var last = value % 10;
        if (last == 1 && lastTwo != 11)
        {
            return oneKey;
        }

        return last is >= 2 and <= 4 && lastTwo is < 12 or > 14 ? fewKey : manyKey;
    }
}
