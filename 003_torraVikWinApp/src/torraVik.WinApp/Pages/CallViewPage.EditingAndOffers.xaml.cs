/*
 * Handles the per-line actions on a call's transcript, the layout of the speakers panel, and
 * offers to process overlapping moments. One inline editor at a time is identified by _edit,
 * _editSequence and _editVoiceMoment, and each change to it rebuilds the matching entry in _rows
 * from _transcript. Store failures of kind SessionNotFound leave the page, while a Conflict on
 * save reloads it. Offers are peeked from _offers and checked by OverlapOfferPolicy against a
 * snapshot of page state after a pause or yield. An offer is removed before its popup opens, and
 * returning from the model wizard resumes any processing it was opened for.
 */
using System.Globalization;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using torraVik.Core.Audio;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Pages;

public partial class CallViewPage : ContentPage
{
    private async void OnLineMenuClicked(object sender, EventArgs e)
    {
        // Clicks are ignored when the sender is not bound to a ProtocolRow, when no session or
        // transcript is loaded, or while retranscription runs.
        if (sender is not BindableObject { BindingContext: ProtocolRow row } ||
            _session is null || _transcript is null || _isRetranscribing)
        {
            return;
        }

        try
        {
            var culture = CultureInfo.CurrentUICulture;
            var speaker = SpeakerActions.Availability(
                _session, _diarization.GetState(_sessionId), culture);
            // Tri-state for the popup: null means there is no player at all, false means a player
            // exists but cannot play in the current state and recording phase.
            var playerCanPlay = _player is null
                ? (bool?)null
                : PlayerControls.CanPlay(_player.State, _recording.Phase);
            // Marks an utterance that was auto-moved and still belongs to an overlap moment.
            var isOverlapLine = row.Line is { Kind: LineKind.Utterance, AutoMovedFrom: not null }
                                && row.Line.OverlapMomentId is not null;

            // The speaker reason is passed only when merging or moving is blocked; null means it
            // is allowed.
            var result = await this.ShowPopupAsync<int>(new LineMenuPopup(
                row.Line.CanRevert,
                row.Line.CanMove,
                speaker.CanMergeOrMove ? null : speaker.Reason,
                playerCanPlay,
                isOverlapLine,
                row.Line.CanRevertRefinement));
            // Tapping outside the popup counts as cancelling the menu.
            if (result is null || result.WasDismissedByTappingOutsideOfPopup)
            {
                return;
            }

            // The popup returns an int, so each case casts the enum value; an unknown value falls
            // through without action.
            switch (result.Result)
            {
                case (int)LineMenuChoice.Edit:
                    await BeginEditAsync(row.Sequence);
                    break;

                case (int)LineMenuChoice.Revert:
                    await RevertLineAsync(row.Sequence);
                    break;

                case (int)LineMenuChoice.Move:
                    await MoveLinesAsync(row.Sequence);
                    break;

                case (int)LineMenuChoice.PlayFrom:
                    await PlayFromAsync(row.Line);
                    break;

                case (int)LineMenuChoice.RevertAutoMove:
                {
                    var revertMomentId = row.Line.OverlapMomentId;
                    if (revertMomentId is { } moment)
                    {
                        await RevertAutoMoveAsync(moment);
                    }

                    break;
                }

                case (int)LineMenuChoice.RevertRefinement:
                {
                    var refinementMomentId = row.Line.OverlapMomentId;
                    if (refinementMomentId is { } moment)
                    {
                        await RevertRefinementAsync(moment);
                    }

                    break;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: меню строки завершилось ошибкой", _sessionId);
        }
    }

    private async Task PlayFromAsync(ProtocolLine line)
    {
        if (_player is null)
        {
            return;
        }

        // When no position is returned for the line start, the seek falls back to the end of the
        // recording.
        var position = StoredAudioTimeline.PositionOf(line.Start, _player.Duration);
        var target = position ?? _player.Duration;

        await RunPlayerAsync(async player =>
        {
            await player.SeekAsync(target);
            // A player that is already playing is only repositioned, not restarted.
            if (player.State is not PlaybackState.Playing)
            {
                await player.PlayAsync();
            }
        });
    }

    private async Task BeginEditAsync(long sequence)
    {
        if (_transcript is null || _lineBusy)
        {
            return;
        }

        // An open editor must be resolved first when it is on a second voice or on another
        // utterance; reopening the same utterance keeps the current editor.
        if (_edit is not null && _editVoiceMoment is not null ||
            _edit is not null && _editSequence != sequence)
        {
            if (!await ResolveOpenEditAsync())
            {
                return;
            }
        }

        // Reached with an editor still open only when it is already on this utterance, so nothing
        // changes.
        if (_edit is not null)
        {
            return;
        }

        var index = _transcript.IndexOf(sequence);
        if (index < 0)
        {
            return;
        }

        var line = _transcript.Lines[index];
        // The editor starts from the line's current text with no error attached.
        _edit = new RowEdit(line.Text, line.Text, null);
        _editSequence = sequence;
        // Rebuilding the row with the edit makes that row show the editor.
        _rows[index] = ProtocolRow.From(line, CultureInfo.CurrentUICulture, _edit);
    }

    /// <summary>Незавершённая правка закрывается так:
    /// спросим, сохранить или отказаться, и только потом начнём новую.</summary>
    private async Task<bool> ResolveOpenEditAsync()
    {
        if (_edit is null)
        {
            return true;
        }

        // An unchanged edit closes without asking.
        if (_edit.IsChanged)
        {
            var result = await this.ShowPopupAsync<int>(new UnsavedEditPopup());
            // Dismissing the prompt maps to None, which keeps the editor open and tells the caller
            // to stop.
            var choice = result is null || result.WasDismissedByTappingOutsideOfPopup
                ? UnsavedEditChoice.None
                : (UnsavedEditChoice)result.Result;
            if (choice == UnsavedEditChoice.None)
            {
                return false;
            }
            // A failed save keeps the editor open; any other choice falls through to closing it
            // without saving.
            if (choice == UnsavedEditChoice.Save && !await SaveEditAsync())
            {
                return false;
            }
        }

        CloseEditor();
        return true;
    }

    /// <summary>
    /// Second-voice lines match by overlap moment id; other lines match by sequence, and only while
    /// the editor is not on a second voice.
    /// </summary>
    private bool IsEditedLine(ProtocolLine line) => _edit is not null && line.Kind switch
    {
        LineKind.SecondVoice => _editVoiceMoment is { } moment && moment == line.OverlapMomentId,
        _ => _editVoiceMoment is null && _editSequence == line.Sequence
    };

    private void CloseEditor()
    {
        // The editor's identity is captured before clearing so its row can still be found and
        // rebuilt.
        var sequence = _editSequence;
        var voice = _editVoiceMoment;
        _edit = null;
        _editSequence = null;
        _editVoiceMoment = null;

        var transcript = _transcript;
        if (transcript is not null)
        {
            // A second-voice editor is located by moment id and an utterance editor by sequence;
            // with neither set the index is -1 and no row is touched.
            var index = voice is { } momentId
                ? transcript.IndexOfSecondVoice(momentId)
                : sequence is { } seq ? transcript.IndexOf(seq) : -1;
            if (index >= 0 && index < _rows.Count)
            {
                // Rebuilt without an edit, so the row returns to plain display.
                _rows[index] = ProtocolRow.From(transcript.Lines[index], CultureInfo.CurrentUICulture);
            }
        }

        // Fire-and-forget: an open edit counts as busy in OfferContext, so closing the editor may
        // let a waiting offer appear.
        _ = TryShowOfferAsync(TimeSpan.Zero);
    }

    private void OnEditorLoaded(object sender, EventArgs e)
    {
        // Focusing on load lets the user type immediately.
        if (sender is Editor editor)
        {
            editor.Focus();
        }
    }

    private void OnEditCancelClicked(object sender, EventArgs e) => CloseEditor();

    private async void OnEditSaveClicked(object sender, EventArgs e)
    {
        try
        {
            await SaveEditAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: правка реплики завершилась ошибкой", _sessionId);
        }
    }

    private async void OnEditRevertClicked(object sender, EventArgs e)
    {
        try
        {
            // A second-voice editor reverts that voice; otherwise the edited utterance is
            // reverted.
            if (_editVoiceMoment is { } voiceMoment)
            {
                await RevertVoiceAsync(voiceMoment);
            }
            else if (_editSequence is { } sequence)
            {
                await RevertLineAsync(sequence);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: возврат реплики завершился ошибкой", _sessionId);
        }
    }

    /// <summary>
    /// Returns true when the failure ended the edit by leaving or reloading, false when the error
    /// is shown in the editor and editing continues.
    /// </summary>
    private async Task<bool> HandleEditFailureAsync(
        StoreErrorCode code, int index, ProtocolLine line, RowEdit edit, CultureInfo culture)
    {
        switch (code)
        {
            case StoreErrorCode.SessionNotFound:
                // Fields are cleared directly rather than through CloseEditor, so no row is
                // rebuilt and no offer is attempted before the page leaves.
                _edit = null;
                _editSequence = null;
                await LeaveAsync(CallDeleteResult.AlreadyGone);
                return true;

            case StoreErrorCode.Conflict:
                // On a conflict the editor is closed, the session is reloaded from the store
                // without reopening audio, and the reason is shown as a notice.
                CloseEditor();
                await ReloadAsync(openAudio: false);
                ShowNotice(EditMessages.StoreError(code, culture));
                return true;

            default:
                // Other codes keep the editor open with the store message attached.
                ShowEditError(index, line, edit, EditMessages.StoreError(code, culture));
                return false;
        }
    }

    private void ShowEditError(int index, ProtocolLine line, RowEdit edit, string text)
    {
        // The error is kept on _edit, so later rebuilds of the row still show it.
        _edit = edit.WithError(text);
        if (index < _rows.Count)
        {
            _rows[index] = ProtocolRow.From(line, CultureInfo.CurrentUICulture, _edit);
        }
    }

    /// <summary>Убирает ручную правку реплики: строка снова показывает голос распознавания.</summary>
    private async Task RevertLineAsync(long sequence)
    {
        var store = _store.Store;
        if (store is null || _transcript is null || _lineBusy)
        {
            return;
        }

        var culture = CultureInfo.CurrentUICulture;
        // While the store call runs, _lineBusy blocks a new edit or another revert; the finally
        // block clears it even on failure.
        _lineBusy = true;
        try
        {
            var outcome = await store.RevertUtteranceAsync(_sessionId, sequence, CancellationToken.None);
            // The editor is closed before the outcome is applied, so the rebuilt row carries no
            // stale edit.
            if (_editSequence == sequence)
            {
                CloseEditor();
            }
            ApplyUtteranceOutcome(outcome);
        }
        catch (SessionStoreException exception)
        {
            // Only store errors are handled here; any other exception propagates to the calling
            // handler, which logs it.
            _logger.LogWarning("Протокол сессии #{SessionId}: возврат реплики не выполнен ({Code})", _sessionId, exception.Code);
            if (exception.Code == StoreErrorCode.SessionNotFound)
            {
                _edit = null;
                _editSequence = null;
                await LeaveAsync(CallDeleteResult.AlreadyGone);
            }
            else
            {
                ShowNotice(EditMessages.StoreError(exception.Code, culture));
            }
        }
        finally
        {
            _lineBusy = false;
        }
    }

    private void ApplyUtteranceOutcome(UtteranceEditOutcome outcome)
    {
        if (_transcript is null)
        {
            return;
        }

        // Replace returns the transcript index of the updated line, or a negative value when it is
        // not found.
        var index = _transcript.Replace(outcome.Utterance);
        if (index >= 0 && index < _rows.Count)
        {
            // The open edit stays on the row only when the editor is on this same utterance.
            RowEdit? edit = _editSequence == outcome.Utterance.Sequence ? _edit : null;
            _rows[index] = ProtocolRow.From(_transcript.Lines[index], CultureInfo.CurrentUICulture, edit);
        }
        if (_session is { } session)
        {
            // The session record is copied with the updated utterance swapped in by sequence, so
            // _session agrees with the transcript.
            _session = session with
            {
                Utterances = session.Utterances
                    .Select(utterance => utterance.Sequence == outcome.Utterance.Sequence ? outcome.Utterance : utterance)
                    .ToList()
            };
        }

        if (outcome.Status == UtteranceEditStatus.Reverted)
        {
            _logger.LogInformation("Протокол сессии #{SessionId}: реплика возвращена к распознанному тексту", _sessionId);
        }
    }

    /// <summary>Убирает ручное уточнение границ перекрывающихся реплик.</summary>
    private async Task RevertRefinementAsync(long momentId)
    {
        var store = _store.Store;
        if (store is null)
        {
            return;
        }

        try
        {
            await store.RevertOverlapRefinementAsync(_sessionId, momentId, CancellationToken.None);
            // The page reloads rather than patching rows, then raises Changed with this session
            // id.
            await ReloadAsync(openAudio: false);
            Changed?.Invoke(_sessionId);
        }
        catch (SessionStoreException exception)
        {
            ShowNotice(EditMessages.StoreError(exception.Code, CultureInfo.CurrentUICulture));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: ошибка отката уточнения момента #{MomentId}", _sessionId, momentId);
        }
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        // Crossing between narrow and wide closes the overlay and redoes the layout; staying
        // narrow only recomputes the overlay width from the body grid.
        var narrow = SpeakersPanelLayout.IsNarrow(Width);
        if (narrow != _narrow)
        {
            _narrow = narrow;
            _overlayOpen = false;
            ApplyBodyLayout();
        }
        else if (_narrow)
        {
            SpeakersPanel.WidthRequest = SpeakersPanelLayout.OverlayWidth(BodyGrid.Width);
        }
    }

    private void OnSpeakersToggleClicked(object sender, EventArgs e)
    {
        _overlayOpen = !_overlayOpen;
        RefreshSpeakersPanel();
    }

    private void OnSpeakersCloseClicked(object sender, EventArgs e)
    {
        _overlayOpen = false;
        RefreshSpeakersPanel();
    }

    private void SetSpeakersCounts(int participants, int newVoices)
    {
        _speakersTotal = participants;
        _newVoicesCount = newVoices;
        RefreshSpeakersPanel();
    }

    private void RefreshSpeakersPanel()
    {
        var culture = CultureInfo.CurrentUICulture;
        TabParticipantsButton.Text = SpeakersPanelLayout.Title(_speakersTotal, culture);
        SpeakersToggle.Text = SpeakersPanelLayout.ToggleText(_speakersTotal, _newVoicesCount, _overlayOpen, culture);
        UpdateSpeakersPanelVisibility();
    }

    /// <summary>Панель скрыта, пока в ней нечего показывать: нет ни участников, ни строк и кнопок
    /// распознавания участников.</summary>
    private void UpdateSpeakersPanelVisibility()
    {
        _speakersAvailable = _speakersTotal > 0
            || DiarizationLabel.IsVisible
            || DiarizationNoteLabel.IsVisible
            || DiarizationButtons.IsVisible
            || DiarizationRedoButton.IsVisible
            || OnlyMeAtMicButton.IsVisible;
        ApplyBodyLayout();
    }

    /// <summary>В узком окне кнопка переключения показана, пока панели есть что показать, а панель
    /// открывается поверх расшифровки; в широком — колонка рядом с протоколом.</summary>
    private void ApplyBodyLayout()
    {
        // With nothing to show, the panel stays hidden in both narrow and wide modes.
        var panelShown = _speakersAvailable && SpeakersPanelLayout.IsPanelShown(_narrow, _overlayOpen);

        SpeakersToggleBar.IsVisible = _narrow && _speakersAvailable;
        SpeakersPanel.IsVisible = panelShown;
        SpeakersCloseButton.IsVisible = _narrow;

        if (_narrow)
        {
            // Narrow: the second column collapses, and both the main column and the panel span
            // both columns of one cell, with the panel right-aligned over the transcript.
            BodyGrid.ColumnDefinitions[1].Width = 0;
            Place(MainColumn, row: 1, column: 0, rowSpan: 1, columnSpan: 2);
            Place(SpeakersPanel, row: 1, column: 0, rowSpan: 1, columnSpan: 2);
            SpeakersPanel.HorizontalOptions = LayoutOptions.End;
            SpeakersPanel.WidthRequest = SpeakersPanelLayout.OverlayWidth(BodyGrid.Width);
        }
        else
        {
            // Wide: the second column takes the panel width only while the panel is shown.
            BodyGrid.ColumnDefinitions[1].Width = panelShown ? SpeakersPanelLayout.PanelWidth : 0;
            Place(MainColumn, row: 1, column: 0, rowSpan: 1, columnSpan: 1);
            Place(SpeakersPanel, row: 1, column: 1, rowSpan: 1, columnSpan: 1);
            SpeakersPanel.HorizontalOptions = LayoutOptions.Fill;
            // -1 clears the width request so the Fill option sizes the panel to its column.
            SpeakersPanel.WidthRequest = -1;
        }
    }

    private static void Place(BindableObject view, int row, int column, int rowSpan, int columnSpan)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetRowSpan(view, rowSpan);
        Grid.SetColumnSpan(view, columnSpan);
    }

    private void OnOffersChanged(long sessionId)
    {
        // Offer changes for other sessions are ignored.
        if (sessionId == _sessionId)
        {
            _ = TryShowOfferAsync(TimeSpan.Zero);
        }
    }

    private async Task OnReturnedAsync()
    {
        try
        {
            // Overlaps are refreshed first, then the model-wizard return is resolved, and only
            // then an offer is tried after OfferPause.
            await RefreshOverlapsAsync();
            await ResolveModelRequestAsync();
            _ = TryShowOfferAsync(OfferPause);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: возврат на страницу не обработан", _sessionId);
        }
    }

    /// <summary>
    /// Snapshot for OverlapOfferPolicy: whether the page is active and on top, whether any modal is
    /// open, whether session and audio are loaded, whether editing or renaming, plus recording
    /// phase, _savedOpening, shutdown state and whether an offer is already showing.
    /// </summary>
    private OfferShowContext OfferContext() => new(
        _active && Navigation.NavigationStack.LastOrDefault() == this,
        Navigation.ModalStack.Count > 0,
        _session is not null && _audio is not null,
        _edit is not null || RenameEditor.IsVisible,
        _recording.Phase,
        _savedOpening,
        _shutdown.Started,
        _offerShowing);

    private async Task TryShowOfferAsync(TimeSpan pause)
    {
        try
        {
            // Cheap early exit before any waiting when there is no offer for this session.
            if (_offers.Peek(_sessionId) is null)
            {
                return;
            }
            if (pause > TimeSpan.Zero)
            {
                await Task.Delay(pause, _time);
            }
            else
            {
                // With no pause, yielding lets the current handler finish before page state is
                // checked.
                await Task.Yield();
            }

            // The offer is peeked again because it may have been removed or replaced during the
            // wait.
            var offer = _offers.Peek(_sessionId);
            if (offer is null || !OverlapOfferPolicy.CanShow(OfferContext()))
            {
                return;
            }

            // When the session's overlaps are not listed, or were detected at a different time
            // than the offer, the session is reloaded and the checks repeated.
            if (_session?.Overlaps is not { Listed: true } snapshot || snapshot.DetectedAt != offer.DetectedAt)
            {
                await ReloadAsync(openAudio: false);
                if (_offers.Peek(_sessionId) is null || !OverlapOfferPolicy.CanShow(OfferContext()))
                {
                    return;
                }
            }

            var session = _session;
            if (session is null)
            {
                return;
            }
            // When no offered moments remain for this detection, the offer is dropped as stale.
            var moments = OverlapOfferPolicy.Offered(offer.DetectedAt, BuildOverlapInput(session));
            if (moments.Count == 0)
            {
                _offers.Remove(_sessionId, OverlapOfferDrop.Stale);
                return;
            }

            await ShowOfferAsync(session, moments);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception,
                "Протокол сессии #{SessionId}: предложение обработать спорные моменты не показано",
                _sessionId);
        }
    }

    private async Task ShowOfferAsync(StoredSession session, IReadOnlyList<long> momentIds)
    {
        // The offer is removed before the popup opens, so a concurrent TryShowOfferAsync finds
        // nothing to show.
        _offers.Remove(_sessionId, OverlapOfferDrop.Shown);
        // _offerShowing feeds OfferContext; the finally block resets it even if the popup throws.
        _offerShowing = true;
        OverlapOfferAnswer answer;
        try
        {
            var hasModel = _model.IsReady;
            var view = OverlapOfferPolicy.View(
                session, momentIds, hasModel, _model.Bytes, _model.SourceHost, CultureInfo.CurrentUICulture);
            _logger.LogInformation(
                "Спорные моменты, созвон #{SessionId}: предложение показано, моментов {Moments}, модель {ModelReady}",
                _sessionId, momentIds.Count, hasModel ? "да" : "нет");
            var result = await this.ShowPopupAsync<OverlapOfferAnswer>(new OverlapOfferPopup(view));
            // Dismissing the popup counts as declining.
            answer = result is null || result.WasDismissedByTappingOutsideOfPopup
                ? OverlapOfferAnswer.Decline
                : result.Result;
        }
        finally
        {
            _offerShowing = false;
        }
        _logger.LogInformation("Спорные моменты, созвон #{SessionId}: ответ на предложение — {Answer}", _sessionId, answer);
        switch (answer)
        {
            case OverlapOfferAnswer.Process:
                // In a wide window the panel tab is selected before processing starts; a decline
                // does nothing.
                if (!_narrow)
                {
                    SelectPanelTab(true);
                }
                await ProcessMomentsAsync(momentIds);
                break;

            case OverlapOfferAnswer.GetModel:
                await ProcessMomentsAsync(momentIds);
                break;
        }
    }

    /// <summary>Мастер ходил за моделью с этого созвона и вернулся сюда: если модель появилась,
    /// обрабатываем моменты, ради которых мастер и запускали.</summary>
    private async Task ResolveModelRequestAsync()
    {
        var wizard = _modelWizard;
        // Acts only after the wizard page has left the navigation stack and this page is on top
        // again.
        if (wizard is null ||
            Navigation.NavigationStack.Contains(wizard) ||
            Navigation.NavigationStack.LastOrDefault() != this)
        {
            return;
        }

        // Cleared at once, so each trip to the wizard is resolved at most once.
        _modelWizard = null;

        var hasModel = _model.IsReady;
        // Without a session there are no moments, and the remembered request is cleared.
        var moments = _session is null
            ? Array.Empty<long>()
            : _modelRequest.Resolve(hasModel, BuildOverlapInput(_session));
        if (_session is null)
        {
            _modelRequest.Remember([]);
        }

        if (hasModel)
        {
            _logger.LogInformation(
                "Спорные моменты, созвон #{SessionId}: после мастера моделей — в обработку моментов {Moments}",
                _sessionId, moments.Count);
        }
        else
        {
            _logger.LogInformation(
                "Спорные моменты, созвон #{SessionId}: после мастера моделей — модели нет, обработки нет",
                _sessionId);
        }

        if (moments.Count > 0)
        {
            if (!_narrow)
            {
                SelectPanelTab(true);
            }
            await ProcessMomentsAsync(moments);
        }
    }

    private void ResetOfferState()
    {
        // Unsubscribes from offer changes and clears the wizard link, the remembered moments and
        // _savedOpening.
        _offers.Changed -= OnOffersChanged;
        _modelWizard = null;
        _modelRequest.Remember([]);
        _savedOpening = false;
    }
}
