using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>Значок и описание пометки наложения у строки протокола.</summary>
public static class OverlapMarkText
{
    public static string Glyph(OverlapLineMark mark) => mark switch
    {
        OverlapLineMark.None => string.Empty,
        OverlapLineMark.Other => "◑",
        _ => "◐",
    };

    /// <summary>Описание для экранного диктора; у строки без пометки — пусто.</summary>
    public static string Description(OverlapLineMark mark, CultureInfo culture) => mark switch
    {
        OverlapLineMark.None => string.Empty,
        OverlapLineMark.Other => UiText.Get("Line_OverlapMarkOther", culture),
        _ => UiText.Get("Line_OverlapMark", culture),
    };
}
