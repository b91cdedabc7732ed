using System.Globalization;

namespace torraVik.Core.Update;

/// <summary>
/// Версия продукта <c>X.Y.Z</c>, каждая часть — каноническое десятичное число без знака и без
/// ведущих нулей (кроме нуля), <c>X</c> и <c>Y</c> — 0…255, <c>Z</c> — 0…65535.
/// Компоненты хранятся числами: канонический вид обеспечивается разбором в
/// <see cref="TryParse"/>. Порядок — по <see cref="Major"/>, затем <see cref="Minor"/>, затем
/// <see cref="Patch"/>.
/// </summary>
public readonly record struct ProductVersion(int Major, int Minor, int Patch) : IComparable<ProductVersion>
{
    /// <summary>Наибольшее значение первой части, восьмиразрядного типа.</summary>
    public const int MaxMajor = 255;

    /// <summary>Наибольшее значение второй части, восьмиразрядного типа.</summary>
    public const int MaxMinor = 255;

    /// <summary>Наибольшее значение третьей части, шестнадцатиразрядного типа.</summary>
    public const int MaxPatch = 65535;

    /// <summary>
    /// Разбор канонической записи <c>X.Y.Z</c>: три десятичные части каждая от 1 до 5 цифр без
    /// ведущих нулей. Отказ — явное возвращение <c>false</c>, без исключения. <c>X</c> должна быть
    /// 0…<see cref="MaxMajor"/>, <c>Y</c> — 0…<see cref="MaxMinor"/>, <c>Z</c> —
    /// 0…<see cref="MaxPatch"/>.
    /// </summary>
    public static bool TryParse(string? text, out ProductVersion version)
    {
        // On any failure the result is default, 0.0.0, and the method returns false.
        version = default;
        if (text is null)
        {
            return false;
        }

        var parts = text.Split('.');
        if (parts.Length != 3
            || !TryPart(parts[0], MaxMajor, out var major)
            || !TryPart(parts[1], MaxMinor, out var minor)
            || !TryPart(parts[2], MaxPatch, out var patch))
        {
            return false;
        }

        // Only TryParse and Parse enforce range and canonical form. The positional constructor and
        // default accept any ints.
        version = new ProductVersion(major, minor, patch);
        return true;
    }

    /// <summary>Разбор, требуя корректной записи; при отказе — <see cref="FormatException"/>.</summary>
    public static ProductVersion Parse(string text)
    {
        if (!TryParse(text, out var version))
        {
            throw new FormatException(
                "Версия продукта должна быть вида X.Y.Z (X, Y — 0…255; Z — 0…65535) без ведущих нулей.");
        }

        return version;
    }

    /// <summary>Сравнение по трём частям по порядку старшинства.</summary>
    public int CompareTo(ProductVersion other)
    {
        var byMajor = Major.CompareTo(other.Major);
        if (byMajor != 0)
        {
            return byMajor;
        }

        var byMinor = Minor.CompareTo(other.Minor);
        // Parts compare as numbers, so 1.10.0 is newer than 1.9.5 even though it sorts lower as a
        // string.
        return byMinor != 0 ? byMinor : Patch.CompareTo(other.Patch);
    }

    /// <summary><c>left</c> строго старее <c>right</c>.</summary>
    public static bool operator <(ProductVersion left, ProductVersion right) => left.CompareTo(right) < 0;

    /// <summary><c>left</c> строго новее <c>right</c>.</summary>
    public static bool operator >(ProductVersion left, ProductVersion right) => left.CompareTo(right) > 0;

    /// <summary><c>left</c> не новее <c>right</c>.</summary>
    public static bool operator <=(ProductVersion left, ProductVersion right) => left.CompareTo(right) <= 0;

    /// <summary><c>left</c> не старее <c>right</c>.</summary>
    public static bool operator >=(ProductVersion left, ProductVersion right) => left.CompareTo(right) >= 0;

    /// <summary>Каноническая запись <c>X.Y.Z</c>, обратимая <see cref="TryParse"/>.</summary>
    public override string ToString() => string.Create(
        CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

    /// <summary>Одна каноническая часть в границах: ASCII-цифры, две и больше не с нуля, не больше <paramref name="max"/>.</summary>
    private static bool TryPart(string part, int max, out int value)
    {
        value = 0;
        // Five digits at most keeps value at or below 99999, so the accumulation cannot overflow
        // int before the range check. "01" is rejected, while "0" is allowed.
        if (part.Length is > 5 or 0 || (part.Length > 1 && part[0] == '0'))
        {
            return false;
        }

        foreach (var ch in part)
        {
            // Signs, spaces and non-ASCII digits are all rejected, so "+1" and " 1" fail.
            if (!char.IsAsciiDigit(ch))
            {
                return false;
            }

            // For "255", value goes 2, then 25, then 255.
            value = value * 10 + (ch - '0');
        }

        // The range is checked after all digits are read. "256" fails as Major or Minor, and
        // "65535" passes as Patch.
        return value <= max;
    }
}
