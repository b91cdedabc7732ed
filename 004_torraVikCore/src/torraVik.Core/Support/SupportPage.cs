namespace torraVik.Core.Support;

/// <summary>
/// Литерал страницы поддержки и его проверки.
/// <para>
/// Политика адреса — узкий белый список: схема https, единственный хост,
/// путь вида /p/&lt;идентификатор&gt; и канонический вид записи.
/// </para>
/// </summary>
public static class SupportPage
{
    /// <summary>Плейсхолдер до заведения настоящей страницы.</summary>
    public const string PlaceholderAddress = "https://cloudtips.invalid/placeholder";

    /// <summary>Страница поддержки.</summary>
    public const string Address = "https://pay.cloudtips.ru/p/0a1b2c3d";

    /// <summary>Единственный разрешённый хост (полная строка, без суффиксных обманок).</summary>
    public const string CloudTipsHost = "pay.cloudtips.ru";

    private const string PathPrefix = "/p/";

    // Идентификатор страницы — от 1 до 64 знаков.
    private const int MaxIdLength = 64;

    /// <summary>Все нарушения белого списка; пусто — адрес годится для показа пользователю.</summary>
    public static IReadOnlyList<string> ReleaseProblems() => ReleaseProblems(Address);

    internal static IReadOnlyList<string> ReleaseProblems(string address)
    {
        if (string.Equals(address, PlaceholderAddress, StringComparison.Ordinal))
        {
            return ["адрес страницы поддержки — плейсхолдер: настоящая страница ещё не заведена"];
        }

        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || (uri.IsFile && !address.StartsWith("file:", StringComparison.OrdinalIgnoreCase)))
        {
            return ["адрес страницы поддержки не является абсолютным URI"];
        }

        var problems = new List<string>();
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            problems.Add("схема адреса должна быть https, а не " + uri.Scheme);
        }

        if (!string.Equals(uri.Host, CloudTipsHost, StringComparison.Ordinal))
        {
            problems.Add("хост адреса должен быть ровно " + CloudTipsHost);
        }

        if (!uri.IsDefaultPort)
        {
            problems.Add("в адресе указан порт: нужен порт по умолчанию");
        }

        if (uri.UserInfo.Length > 0)
        {
            problems.Add("в адресе указано имя пользователя");
        }

        if (uri.Query.Length > 0)
        {
            problems.Add("в адресе есть запрос (?…): метки и параметры запрещены");
        }

        if (uri.Fragment.Length > 0)
        {
            problems.Add("в адресе есть фрагмент (#…)");
        }

        var path = uri.AbsolutePath;
        if (!path.StartsWith(PathPrefix, StringComparison.Ordinal)
            || path.IndexOf('/', PathPrefix.Length) >= 0)
        {
            problems.Add("путь адреса должен быть вида /p/<идентификатор>");
        }
        else if (!IsValidId(path.AsSpan(PathPrefix.Length)))
        {
            problems.Add($"идентификатор страницы — 1–{MaxIdLength} знаков [A-Za-z0-9_-]");
        }

        if (!string.Equals(uri.AbsoluteUri, address, StringComparison.Ordinal))
        {
            problems.Add("адрес записан не в каноническом виде (регистр, пробелы, лишние знаки)");
        }

        return problems;
    }

    /// <summary>
    /// Идентификатор: от 1 до <see cref="MaxIdLength"/> знаков из ASCII-букв, цифр, '-' и '_'.
    /// </summary>
    private static bool IsValidId(ReadOnlySpan<char> id)
    {
        if (id.Length is 0 or > MaxIdLength)
        {
            return false;
        }

        foreach (var character in id)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_'))
            {
                return false;
            }
        }

        return true;
    }
}
