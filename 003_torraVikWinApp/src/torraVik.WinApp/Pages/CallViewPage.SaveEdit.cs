/*
 * Saves inline edits made on the call view: an utterance's text, a second-voice line, or a
 * speaker's name. Each value is checked by TranscriptEditRules before it is sent to the session
 * store. SaveUtteranceEditAsync is the entry point for line edits and hands off to
 * SaveVoiceEditAsync when _editVoiceMoment is set. Both share _edit and the _lineBusy guard, and
 * both return false to keep the editor open with an error, or true once the editor is closed or
 * the page has moved on. CloseDialogs counts a popup as consent only when it returns true without
 * an outside dismissal.
 */
using CommunityToolkit.Maui.Extensions;
using torraVik.Core.Models;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace torraVik.WinApp.Pages;

public partial class CallViewPage : ContentPage
{
    /// <summary>Принять правку реплики и переслать её в хранилище.</summary>
    private async Task<bool> SaveUtteranceEditAsync()
    {
        // Второй голос сохраняется отдельно: его реплика адресуется моментом.
        long? voiceMoment = _editVoiceMoment;
        // The second-voice path runs its own guards, so the routing happens before any of the
        // checks below.
        if (voiceMoment != null) {
            return await SaveVoiceEditAsync(voiceMoment.Value);
        }

        // Any missing piece of state, or a save already in flight, returns false without touching
        // the editor.
        if (_store.Store is not { } store
            || _transcript is null
            || _edit is not { } edit
            || _editSequence is not { } sequence
            || _lineBusy)
        {
            return false;
        }
        // A negative index means the edited line is no longer in the transcript, so there is
        // nothing to save against; the editor closes and the call counts as done.
        var index = _transcript.IndexOf(sequence);
        if (index < 0)
        {
            CloseEditor();
            return true;
        }
        var culture = CultureInfo.CurrentUICulture;
        var original = _transcript.Lines[index];

        if (!TranscriptEditRules.TryNormalizeUtteranceText(edit.Text, out var text, out var progress, out var problem))
        {
            ShowEditError(index, original, edit,
                EditMessages.Validation(problem, EditTarget.Utterance, original.CanRevert, culture));
            return false;
        }
        // Text that normalizes to exactly the stored text makes no store call. The comparison is
        // ordinal, so a change only in letter case is still saved.
        if (string.Equals(text, original.Text, StringComparison.Ordinal))
        {
            CloseEditor();
            return true;
        }

        // Запись идёт дольше одной отрисовки: второе сохранение не откроется гонкой.
        _lineBusy = true;
        try
        {
            UtteranceEditOutcome outcome;
            try
            {
                // The store receives the raw edit text along with the text shown before editing.
                // The normalized text is used only for validation and the no-change check.
                outcome = await store.EditUtteranceAsync(
                    _sessionId, sequence, edit.Text, original.Text, CancellationToken.None);
            }
            catch (SessionStoreException ex)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: правка реплики не сохранена ({Code})",
                    _sessionId, ex.Code);
                // Whatever HandleEditFailureAsync returns becomes this method's result, including
                // whether the editor stays open.
                return await HandleEditFailureAsync(ex.Code, index, original, edit, culture);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the store is shown with the Busy message, and the
                // editor stays open.
                ShowEditError(index, original, edit, EditMessages.StoreError(StoreErrorCode.Busy, culture));
                return false;
            }

            // The editor closes first, then the store's outcome is applied to the page without a
            // full reload.
            CloseEditor();
            ApplyUtteranceOutcome(outcome);
            return true;
        }
        finally
        {
            // The finally block clears the flag on every exit, including the returns inside the
            // catch blocks, so a failed save never locks further edits.
            _lineBusy = false;
        }
    }

    /// <summary>Метод <see cref="SaveUtteranceEditAsync"/>, случай второго голоса.</summary>
    private async Task<bool> SaveVoiceEditAsync(long momentId)
    {
        if (_store.Store is not { } store || _transcript is null)
        {
            return false;
        }
        var edit = _edit;
        if (edit == null || _lineBusy)
        {
            return false;
        }
        // Second-voice lines are found by moment id rather than by sequence number.
        var index = _transcript!.IndexOfSecondVoice(momentId);
        if (index < 0)
        {
            CloseEditor();
            return true;
        }
        var culture = CultureInfo.CurrentUICulture;
        var original = _transcript.Lines[index];
        if (!TranscriptEditRules.TryNormalizeUtteranceText(edit.Text, out var text, out _, out var problem))
        {
            ShowEditError(index, original, edit,
                EditMessages.Validation(problem, EditTarget.Utterance, original.CanRevert, culture));
            return false;
        }
        if (string.Equals(text, original.Text, StringComparison.Ordinal))
        {
            CloseEditor();
            return true;
        }

        _lineBusy = true;
        try
        {
            try
            {
                // The call gives back no outcome to apply, so success is followed by a transcript
                // reload with audio left closed.
                await store.EditSecondVoiceAsync(
                    _sessionId, momentId, edit.Text, original.Text, CancellationToken.None);
                CloseEditor();
                await ReloadAsync(openAudio: false);
                return true;
            }
            catch (SessionStoreException ex)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: правка второго голоса не сохранена ({Code})",
                    _sessionId, ex.Code);
                switch (ex.Code)
                {
                    // The editor fields are cleared directly instead of through CloseEditor before
                    // the page is left as already deleted.
                    case StoreErrorCode.SessionNotFound:
                        _edit = null;
                        _editVoiceMoment = null;
                        await LeaveAsync(CallDeleteResult.AlreadyGone);
                        return true;
                    // The line is reloaded and an error notice is shown; true is returned because
                    // the editor is already closed.
                    case StoreErrorCode.OverlapInvalidState:
                        CloseEditor();
                        await ReloadAsync(openAudio: false);
                        ShowNotice(EditMessages.StoreError(ex.Code, culture), info: false);
                        return true;
                    // A vanished overlap or speaker needs no message: the reload alone brings the
                    // view up to date.
                    case StoreErrorCode.OverlapNotFound:
                    case StoreErrorCode.SpeakerNotFound:
                        CloseEditor();
                        await ReloadAsync(openAudio: false);
                        return true;
                    // Every other code keeps the editor open with the store's message.
                    default:
                        ShowEditError(index, original, edit, EditMessages.StoreError(ex.Code, culture));
                        return false;
                }
            }
            catch (ArgumentException)
            {
                ShowEditError(index, original, edit, EditMessages.StoreError(StoreErrorCode.Busy, culture));
                return false;
            }
        }
        finally
        {
            _lineBusy = false;
        }
    }

    /// <summary>Записывает имя говорящего; возвращает текст ошибки или null.</summary>
    private async Task<string?> SaveSpeakerNameAsync(long speakerId, string? name)
    {
        if (_store.Store is not { } store)
        {
            // With no store available, the Busy message is returned without trying to write.
            return EditMessages.StoreError(StoreErrorCode.Busy, CultureInfo.CurrentUICulture);
        }
        var culture = CultureInfo.CurrentUICulture;
        // A null name skips normalization and reaches RenameSpeakerAsync as null.
        if (name != null)
        {
            if (!TranscriptEditRules.TryNormalizeSpeakerName(name, out var normalized, out _, out var problem))
            {
                return EditMessages.Validation(problem, EditTarget.SpeakerName, false, culture);
            }
            name = normalized;
        }
        try
        {
            await store.RenameSpeakerAsync(_sessionId, speakerId, name, CancellationToken.None);
            return null;
        }
        catch (SessionStoreException ex)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: имя не записано ({Code})", _sessionId, ex.Code);
            if (ex.Code == StoreErrorCode.SessionNotFound)
            {
                // The error text is still returned; the flag separately records that the session
                // no longer exists.
                _sessionGone = true;
            }
            return EditMessages.StoreError(ex.Code, culture);
        }
    }
}

internal static class CloseDialogs
{
    /// <summary>Выводит окно согласия на остановку записи и возвращает выбор.</summary>
    public static Task<bool> AskStopRecordingAsync(Page owner) =>
        AskAsync(owner, new StopRecordingPopup());

    /// <summary>Выводит окно подтверждения выхода во время записи.</summary>
    public static Task<bool> AskExitRecordingAsync(Page owner) =>
        AskAsync(owner, new ExitRecordingPopup());

    /// <summary>Выводит окно подтверждения выхода во время диаризации.</summary>
    public static Task<bool> AskExitDiarizationAsync(Page owner, string title, string body) =>
        AskAsync(owner, new ExitDiarizationPopup(title, body));

    /// <summary>Показывает окно; окно закрыли мимо — считается отказом.</summary>
    private static async Task<bool> AskAsync(Page owner, CommunityToolkit.Maui.Views.Popup<bool> popup)
    {
        // Outside taps are disabled, so a dismissed result is not expected here; the check below
        // handles it anyway.
        var popupResult = await owner.ShowPopupAsync<bool>(popup, new CommunityToolkit.Maui.PopupOptions
        {
            CanBeDismissedByTappingOutsideOfPopup = false,
        });
        // The pattern fails for a null result, for an outside dismissal and for Result false, so
        // each of these counts as refusal.
        return popupResult is { WasDismissedByTappingOutsideOfPopup: false, Result: true };
    }
}
