/*
 * Deletes a call's session from the open store, after first cancelling any diarization and then
 * any overlap calculation running for it. Store errors are translated into a CallDeleteResult, and
 * NoticeText turns that result into a localized message key.
 */
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Удаление созвона: останавливает его разметку и расчёт накрытий и удаляет сессию из хранилища.</summary>
public sealed class CallDeletion
{
    private AppStoreHost _store;
    private DiarizationController _diarization;
    private ILogger<CallDeletion> _logger;
    /// <summary>
    /// Optional. When it is null, overlap cancellation and offer removal are skipped.
    /// </summary>
    private OverlapController? _overlaps;

    public CallDeletion(AppStoreHost store, DiarizationController diarization,
        ILogger<CallDeletion> logger, OverlapController? overlaps = null)
    {
        _store = store;
        _diarization = diarization;
        _logger = logger;
        _overlaps = overlaps;
    }

    /// <summary>
    /// Разметка созвона стоит в очереди или идёт.
    /// </summary>
    public bool IsDiarizingHere(long sessionId)
    {
        var state = _diarization.GetState(sessionId);
        // A null state, meaning no known run, gives false.
        return state?.Kind is DiarizationRunKind.Queued or DiarizationRunKind.Running;
    }

    /// <summary>Удаляет созвон; отказ хранилища переводится в итог удаления.</summary>
    public async Task<CallDeleteResult> DeleteAsync(long sessionId, CancellationToken cancellationToken)
    {
        var opened = _store.Store;
        if (opened == null)
        {
            // With no open store, nothing is cancelled and the result is Failed.
            return CallDeleteResult.Failed;
        }

        try
        {
            // Сначала отменяем разметку этого созвона.
            if (IsDiarizingHere(sessionId))
            {
                // Cancellation is awaited before deletion, because the store can refuse to delete
                // with DiarizationInProgress.
                await _diarization.CancelAsync(sessionId).ConfigureAwait(true);
            }

            // Затем — расчёт накрытий, если он идёт.
            if (_overlaps != null && _overlaps.IsActive(sessionId))
            {
                await _overlaps.CancelSessionAsync(sessionId).ConfigureAwait(true);
            }

            await opened.DeleteSessionAsync(sessionId, cancellationToken).ConfigureAwait(true);
            // Offers are dropped only after a successful delete, so a failed delete keeps the
            // session's offer.
            _overlaps?.Offers.Remove(sessionId, OverlapOfferDrop.Deleted);
            _logger.LogInformation("Созвон #{SessionId} удалён", sessionId);
            return CallDeleteResult.Deleted;
        }
        catch (SessionStoreException exception)
        {
            _logger.LogWarning("Созвон #{SessionId} не удалён: {Code}", sessionId, exception.Code);
            // For example, a session that was already removed yields SessionNotFound, which maps
            // to AlreadyGone and is shown as deleted. Only SessionStoreException is caught; other
            // exceptions propagate to the caller.
            return exception.Code switch
            {
                StoreErrorCode.SessionNotFound => CallDeleteResult.AlreadyGone,
                StoreErrorCode.SessionInUse => CallDeleteResult.Recording,
                StoreErrorCode.AudioInUse => CallDeleteResult.AudioInUse,
                StoreErrorCode.DiarizationInProgress => CallDeleteResult.DiarizationRunning,
                _ => CallDeleteResult.Failed
            };
        }
    }

    /// <summary>Текст уведомления об итоге; уже удалённый созвон показывается как удалённый.</summary>
    public static string NoticeText(CallDeleteResult result, System.Globalization.CultureInfo? culture = null)
        => UiText.Get(result switch
        {
            CallDeleteResult.Deleted or CallDeleteResult.AlreadyGone => "Calls_Notice_Deleted",
            CallDeleteResult.Recording => "Calls_Notice_Recording",
            CallDeleteResult.AudioInUse => "Calls_Notice_AudioInUse",
            _ => "Calls_Notice_DeleteFailed"
        }, culture);
}
