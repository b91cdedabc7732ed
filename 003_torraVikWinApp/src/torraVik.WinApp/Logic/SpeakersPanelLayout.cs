using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Панель участников на экране разговора: в широком окне — колонка рядом с протоколом, в узком —
/// панель поверх расшифровки, которую открывает кнопка.
/// </summary>
public static class SpeakersPanelLayout
{
    /// <summary>Ширина колонки участников в широком окне.</summary>
    public const double PanelWidth = 340;

    /// <summary>Уже этой ширины страницы колонка не помещается рядом с протоколом.</summary>
    public const double NarrowBelow = 900;

    /// <summary>Отступ слева от панели поверх протокола, чтобы под ней было видно расшифровку.</summary>
    private const double OverlayMargin = 48;

    /// <summary>Окно узкое; ширина ещё не известна (0 или меньше) — не узкое.</summary>
    public static bool IsNarrow(double pageWidth) => pageWidth > 0 && pageWidth < NarrowBelow;

    /// <summary>Ширина панели поверх протокола: как колонка, но не шире тела страницы без отступа.</summary>
    public static double OverlayWidth(double bodyWidth)
        => bodyWidth <= 0 ? PanelWidth : Math.Clamp(bodyWidth - OverlayMargin, 0, PanelWidth);

    /// <summary>Заголовок вкладки участников с их числом.</summary>
    public static string Title(int total, CultureInfo culture)
        => UiText.Format("CallView_SpeakersTitle", culture, Math.Max(0, total));

    /// <summary>Кнопка панели в узком окне: показать или скрыть, с числом участников и новых голосов.</summary>
    public static string ToggleText(int total, int newVoices, bool open, CultureInfo culture)
    {
        // The key depends on two things: whether the panel is open, and whether any new voices
        // exist (zero or a negative count counts as none).
        var key = (open, newVoices > 0) switch
        {
            (false, false) => "CallView_SpeakersCollapsed",
            (false, true) => "CallView_SpeakersCollapsedNew",
            (true, false) => "CallView_SpeakersExpanded",
            (true, true) => "CallView_SpeakersExpandedNew",
        };
        // All four keys get the same arguments in the same order: total, with a negative value
        // raised to 0, then the new-voice count unchanged.
        return UiText.Format(key, culture, Math.Max(0, total), newVoices);
    }

    /// <summary>Панель видна: в широком окне — всегда, в узком — пока её открыли.</summary>
    public static bool IsPanelShown(bool narrow, bool open) => !narrow || open;

    /// <summary>Заголовок списка новых голосов: один — «Новый голос», несколько — с числом.</summary>
    public static string NewVoicesHeading(int count, CultureInfo culture)
        => count == 1
            ? UiText.Get("Speakers_NewVoice", culture)
            : UiText.Format("Speakers_NewVoices", culture, count);
}
