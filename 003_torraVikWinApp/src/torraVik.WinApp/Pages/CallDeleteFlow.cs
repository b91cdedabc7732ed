using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

// The user-initiated delete of one Call: a confirmation popup (a
// stop-and-delete one while this Call is being diarized here), an optional
// step before the delete, then the delete itself.
internal static class CallDeleteFlow
{
    // Runs the full confirm -> (before delete) -> delete flow. Returns null
    // when the user cancelled, otherwise the deletion result.
    public static async Task<CallDeleteResult?> RunAsync(
        Page owner,
        CallDeletion deletion,
        long sessionId,
        string title,
        Func<Task>? beforeDelete = null)
    {
        bool confirmed;
        if (deletion.IsDiarizingHere(sessionId))
        {
            CommunityToolkit.Maui.Core.IPopupResult<bool>? stopResult = await owner.ShowPopupAsync<bool>(
                new StopAndDeletePopup(),
                PopupOptions.Empty,
                CancellationToken.None);
            // A missing result or a tap outside the popup counts as a cancel, whatever Result
            // holds; only an explicit true confirms.
            confirmed = stopResult != null
                && !stopResult.WasDismissedByTappingOutsideOfPopup
                && stopResult.Result;
        }
        else
        {
            CommunityToolkit.Maui.Core.IPopupResult<bool>? deleteResult = await owner.ShowPopupAsync<bool>(
                new DeleteCallPopup(title),
                PopupOptions.Empty,
                CancellationToken.None);
            confirmed = deleteResult != null
                && !deleteResult.WasDismissedByTappingOutsideOfPopup
                && deleteResult.Result;
        }
        if (!confirmed)
        {
            return null;
        }
        // Runs only after confirmation and is awaited, so the delete never starts before it
        // completes; if it throws, the delete is skipped.
        if (beforeDelete != null)
        {
            await beforeDelete();
        }
        // Passes CancellationToken.None, so once confirmed the delete cannot be cancelled from
        // here.
        return await deletion.DeleteAsync(sessionId, CancellationToken.None);
    }
}
