/*
 * Shows the consent popup for the calls page and turns its outcome into a ConsentAnswer, with any
 * failure or missing answer counted as a decline. A cancellation token can ask for an early close.
 * That close waits until the popup has opened, and both the Opened handler and the token callback
 * run the same check.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Extensions;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Pages;

public partial class CallsPage : ContentPage, IRecordingStartUi
{
    private static readonly PeriodChoice[] Periods =
    [
        PeriodChoice.AllTime, PeriodChoice.Today, PeriodChoice.Week,
        PeriodChoice.Month, PeriodChoice.Year,
    ];

    private async Task<ConsentAnswer> ShowConsentAsync(
        ConsentContent content,
        CancellationToken closeToken)
    {
        try
        {
            var popup = new ConsentPopup(content, _logger);
            var opened = false;
            var closeRequested = false;
            // Closes only when both flags are set. For example, a token cancelled before Opened
            // fires just records the request, and the Opened handler then does the close.
            async Task DismissIfRequestedAsync()
            {
                if (!opened || !closeRequested)
                    return;
                try
                {
                    await popup.CloseDeclinedAsync();
                }
                catch (Exception closeError)
                {
                    _logger.LogWarning(
                        "Диалог согласия не закрыт программно ({ErrorType})",
                        closeError.GetType().Name);
                }
            }

            popup.Opened += async (_, _) =>
            {
                opened = true;
                await DismissIfRequestedAsync();
            };
            // Disposing the registration when the method returns stops a later cancellation from
            // acting on this popup.
            using var registration = closeToken.Register(() =>
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    closeRequested = true;
                    await DismissIfRequestedAsync();
                }));
            var result = await this.ShowPopupAsync<ConsentAnswer>(
                popup,
                new CommunityToolkit.Maui.PopupOptions
                {
                    CanBeDismissedByTappingOutsideOfPopup = false,
                });
            // A null result, a result without a value, or a tap-outside dismissal all fall through
            // to Declined.
            if ((result is null || !result.WasDismissedByTappingOutsideOfPopup)
                && result?.Result is { } answer)
            {
                return answer;
            }
            return ConsentAnswer.Declined;
        }
        catch (Exception error)
        {
            // Any exception from building or showing the popup is logged and yields Declined
            // instead of propagating.
            _logger.LogError(
                error,
                "Диалог согласия недоступен ({ErrorType})",
                error.GetType().Name);
            return ConsentAnswer.Declined;
        }
    }
}
