using System.Collections.Concurrent;
using Microsoft.Maui;
using torraVik.WinApp.Logic;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Менеджер шрифтов поверх MAUI: имена из <see cref="AppFonts"/> (псевдонимы стилей) разрешаются в шрифты,
/// поставленные с приложением, текст без семейства — в основной шрифт приложения; после своих идут
/// системные шрифты, чтобы знак, которого нет в своём шрифте, не пропадал. Остальное решает MAUI.
/// </summary>
public sealed class AppFontManager : IFontManager
{
    // Основной шрифт интерфейса: у него полный набор кириллицы.
    private const string DefaultAlias = "GolosRegular";

    private readonly IFontManager _inner;
    private readonly ConcurrentDictionary<string, FontFamily> _families = new(StringComparer.Ordinal);
    private FontFamily? _default;

    public AppFontManager(IFontManager inner)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <inheritdoc />
    public double DefaultFontSize => _inner.DefaultFontSize;

    /// <inheritdoc />
    public FontFamily DefaultFontFamily => _default ??= WithFallback(AppFonts.WinUiFamily(DefaultAlias))
                                                        ?? _inner.DefaultFontFamily;

    /// <inheritdoc />
    public FontFamily GetFontFamily(Font font)
    {
        if (string.IsNullOrEmpty(font.Family))
        {
            return DefaultFontFamily;
        }

        return AppFonts.WinUiFamily(font.Family) is not null
            ? _families.GetOrAdd(font.Family, alias => WithFallback(AppFonts.WinUiFamily(alias))!)
            : _inner.GetFontFamily(font);
    }

    /// <inheritdoc />
    public double GetFontSize(Font font, double defaultFontSize = 0) => _inner.GetFontSize(font, defaultFontSize);

    // WinUI принимает список семейств через запятую: свой шрифт первым, системный — запасным.
    private FontFamily? WithFallback(string? source) =>
        source is null ? null : new FontFamily($"{source}, {_inner.DefaultFontFamily.Source}");
}
