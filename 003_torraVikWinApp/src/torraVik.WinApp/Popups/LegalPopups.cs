/*
 * Shows the end-user agreement or the privacy text for the current UI culture in a LegalTextPopup
 * over the given page, sized from that page's height. Failures are logged rather than thrown.
 */
using System.Globalization;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.Logging;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Popups;

/// <summary>Открывает юридические тексты первого запуска.</summary>
public static class LegalPopups
{
    public static Task ShowEulaAsync(Page owner, ILogger? logger)
        => ShowAsync(owner,
            UiText.Get("FirstRun_Usage_OpenEula"),
            LegalTexts.Eula(CultureInfo.CurrentUICulture),
            logger);

    public static Task ShowPrivacyAsync(Page owner, ILogger? logger)
        => ShowAsync(owner,
            UiText.Get("FirstRun_Usage_OpenPrivacy"),
            LegalTexts.Privacy(CultureInfo.CurrentUICulture),
            logger);

    /// <summary>Показывает юридический текст как обычное всплывающее окно.</summary>
    private static async Task ShowAsync(Page owner, string title,
        LegalDocument document, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(owner);

        try
        {
            // Leaves a 120-unit margin and bounds the result to 240..520. A page 800 high gives
            // 520, and one 300 high gives 240.
            var height = Math.Clamp(owner.Height - 120, 240, 520);
            var popup = new LegalTextPopup(title, document, height, logger);
            await owner.ShowPopupAsync(popup, new PopupOptions
            { CanBeDismissedByTappingOutsideOfPopup = true });
        }
        catch (Exception ex)
        {
            // A failure while building or showing the popup only reaches the log, so the awaiting
            // caller sees the task complete normally.
            logger?.LogError(ex, "Текст соглашения не показан");
        }
    }
}
