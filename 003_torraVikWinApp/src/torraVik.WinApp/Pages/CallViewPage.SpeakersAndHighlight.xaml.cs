/*
 * Speaker actions and current-line highlighting for the call page. Renaming, resetting a name,
 * merging, moving lines and naming a new voice all write through the session store or
 * WriteSpeakerNameAsync. Each success, or a store report that the session is gone, ends in
 * AfterSpeakerChangeAsync, which either leaves the page or re-reads the protocol and raises
 * Changed. A position tick feeds the player position to the transcript, which returns the line
 * indices whose highlight changed, so only those rows are rebuilt. Auto-scroll is gated by
 * _follower, and the scroll watcher is re-attached whenever the list's native handler changes.
 */
using System.Globalization;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Playback;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Страница звонка на вкладке протокола: плеер, прокручиваемый протокол с подсветкой текущей реплики
/// и действия над говорящими.
/// </summary>
public partial class CallViewPage : ContentPage
{
    // Подтверждение «только я»; окно собирается в коде как Popup<bool>.
    private async Task<bool> ConfirmCollapseMicAsync(string title, string body, string confirmText, string cancelText)
    {
        // The confirmation dialog is built in code and closes with a bool: false from Cancel, true
        // from Confirm.
        var popup = new CommunityToolkit.Maui.Views.Popup<bool>
        {
            Padding = new Thickness(24),
        };

        var heading = new Label { Text = title };
        // Styles are set as dynamic resources, so a change of the resource dictionary also
        // restyles the open dialog.
        heading.SetDynamicResource(VisualElement.StyleProperty, "HeadingLabel");

        var message = new Label { Text = body };
        message.SetDynamicResource(VisualElement.StyleProperty, "SecondaryLabel");

        var cancel = new Button { Text = cancelText, AutomationId = "OnlyMeConfirm.Cancel" };
        cancel.Clicked += async (_, _) => await popup.CloseAsync(false);

        var confirm = new Button { Text = confirmText, AutomationId = "OnlyMeConfirm.Confirm" };
        confirm.SetDynamicResource(VisualElement.StyleProperty, "AccentButton");
        confirm.Clicked += async (_, _) => await popup.CloseAsync(true);

        var buttons = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.End,
            Spacing = 8,
            Children = { cancel, confirm },
        };

        // The card has a fixed requested width of 420, and its background comes from the CardColor
        // resource.
        var card = new VerticalStackLayout
        {
            Spacing = 16,
            WidthRequest = 420,
            Children = { heading, message, buttons },
        };
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "CardColor");

        popup.Content = card;

        var result = await this.ShowPopupAsync<bool>(popup);
        // Only a Confirm click yields true; a null result, a tap outside the popup or Cancel all
        // count as not confirmed.
        return result is not null && !result.WasDismissedByTappingOutsideOfPopup && result.Result;
    }

    private bool CanListenNow()
    {
        // The field is read once into a local so the null check and the state check use the same
        // player instance.
        var player = _player;
        return player is not null && PlayerControls.CanPlay(player.State, _recording.Phase);
    }

    /// <summary>Прослушать отрезок участника; XAML-обработчик кнопки участника.</summary>
    private async void OnSpeakerListenClicked(object? sender, EventArgs e)
    {
        // The handler only acts for a button whose binding context is a participant row, and only
        // while a session is loaded.
        if (sender is not BindableObject { BindingContext: ParticipantItem row } || _session is null)
            return;

        try
        {
            // ListenRange may yield no range, in which case ListenAsync returns without playing
            // anything.
            await ListenAsync(SpeakerActions.ListenRange(_session, row.View.SpeakerId));
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because this is an async void handler; an escaping
            // exception would be raised on the UI context instead of being logged.
            _logger.LogError(ex, "Протокол сессии #{SessionId}: прослушивание реплики участника не выполнено", _sessionId);
        }
    }

    /// <summary>ⓘ участника: меню из трёх действий.</summary>
    private async void OnSpeakerMenuClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: ParticipantItem row } || _session is null)
            return;

        try
        {
            var culture = CultureInfo.CurrentUICulture;
            var view = row.View;

            // Availability depends on both the session and the current diarization state of this
            // session.
            var availability = SpeakerActions.Availability(_session, _diarization.GetState(_sessionId), culture);
            var hasTargets = SpeakerActions.MergeTargets(_session, view.SpeakerId, culture).Count > 0;

            // The menu gets a reason text only when merging or moving is not possible; otherwise
            // it gets null.
            var choice = await this.ShowPopupAsync<int>(new SpeakerMenuPopup(
                view.Named,
                hasTargets,
                availability.CanMergeOrMove ? null : availability.Reason));

            // A tap outside the menu or a missing result means no action is taken.
            if (choice is null || choice.WasDismissedByTappingOutsideOfPopup)
                return;

            // The popup returns an int, which is cast to SpeakerMenuChoice; a value matching none
            // of the three cases does nothing.
            switch ((SpeakerMenuChoice)choice.Result)
            {
                case SpeakerMenuChoice.Rename:
                    await RenameSpeakerAsync(view);
                    break;
                case SpeakerMenuChoice.ResetName:
                    await ResetSpeakerNameAsync(view);
                    break;
                case SpeakerMenuChoice.Merge:
                    await MergeSpeakerAsync(view);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Протокол сессии #{SessionId}: меню участника завершилось ошибкой", _sessionId);
        }
    }

    /// <summary>
    /// Общий возврат после слияния и переименования: заново читается протокол, и вкладку сообщают
    /// как изменившуюся.
    /// </summary>
    private async Task AfterSpeakerChangeAsync()
    {
        // Сессия удалена извне — страница закрывается.
        if (_sessionGone)
        {
            // The flag is reset before leaving so that a later call does not try to leave the page
            // a second time.
            _sessionGone = false;
            await LeaveAsync(CallDeleteResult.AlreadyGone);
            return;
        }

        // A speaker error notice shown earlier is cleared once a change has gone through.
        if (_speakerErrorShown)
            ShowNotice(null);

        // The protocol is re-read with openAudio set to false, and only then are subscribers told
        // that this session changed.
        await ReloadAsync(openAudio: false);
        Changed?.Invoke(_sessionId);
    }

    private async Task RenameSpeakerAsync(SpeakerView view)
    {
        // The field is prefilled with the current name only for a named speaker; the popup itself
        // calls WriteSpeakerNameAsync with the entered name.
        var popup = new SpeakerRenamePopup(
            view.Named ? view.Name : string.Empty,
            name => WriteSpeakerNameAsync(view.SpeakerId, name));

        var result = await this.ShowPopupAsync<bool>(popup);

        // The page is refreshed on a confirmed rename, and also when the session vanished during
        // the attempt, so that AfterSpeakerChangeAsync can close the page.
        if ((result is not null && !result.WasDismissedByTappingOutsideOfPopup && result.Result) || _sessionGone)
            await AfterSpeakerChangeAsync();
    }

    private async Task ResetSpeakerNameAsync(SpeakerView view)
    {
        // Сброс — без попапа и подтверждения; ошибка — неброской строкой.
        var conflict = await WriteSpeakerNameAsync(view.SpeakerId, null);
        // If the session is gone, the error is not shown; AfterSpeakerChangeAsync leaves the page
        // instead.
        if (conflict is not null && !_sessionGone)
            ShowSpeakerError(conflict);
        else
            await AfterSpeakerChangeAsync();
    }

    private async Task MergeSpeakerAsync(SpeakerView view)
    {
        if (_session is null)
            return;

        var culture = CultureInfo.CurrentUICulture;
        // Targets are computed before the dialog opens and exclude nothing beyond what
        // MergeTargets returns for this speaker.
        var targets = SpeakerActions.MergeTargets(_session, view.SpeakerId, culture);

        // The dialog calls this for the chosen target; null means success, and a string is the
        // localized error it should display.
        async Task<string?> MergeAsync(long targetId)
        {
            var store = _store.Store;
            // Without an open store, the merge reports the Unexpected error text instead of
            // throwing.
            if (store is null)
                return EditMessages.StoreError(StoreErrorCode.Unexpected, culture);

            try
            {
                await store.MergeSpeakersAsync(_sessionId, view.SpeakerId, targetId, CancellationToken.None);
                return null;
            }
            catch (SessionStoreException ex)
            {
                _logger.LogWarning(
                    "Протокол сессии #{SessionId}: слияние не выполнено ({Code})", _sessionId, ex.Code);

                // The flag is combined with |=, so once a SessionNotFound has been seen it stays
                // set even if a later attempt in the same dialog fails differently.
                _sessionGone |= ex.Code == StoreErrorCode.SessionNotFound;
                return EditMessages.StoreError(ex.Code, culture);
            }
        }

        // The dialog's maximum height is derived from the current page height.
        var popup = new MergeDialogPopup(
            UiText.Format("Speakers_MergeHint", culture, view.Name),
            targets,
            MergeAsync,
            maxHeight: DialogBody.MaxHeightFor(Height));

        var result = await this.ShowPopupAsync<bool>(popup);

        if ((result is not null && !result.WasDismissedByTappingOutsideOfPopup && result.Result) || _sessionGone)
            await AfterSpeakerChangeAsync();
    }

    /// <summary>
    /// «Перенести» из меню реплики: одну реплику или весь её блок — к другому говорящему.
    /// </summary>
    private async Task MoveLinesAsync(long sequence)
    {
        if (_session is null || _transcript is null)
            return;

        // A sequence that is not found in the loaded transcript gives a negative index, and
        // nothing is opened.
        var index = _transcript.IndexOf(sequence);
        if (index < 0)
            return;

        var culture = CultureInfo.CurrentUICulture;
        var lines = _transcript.Lines;
        // The source speaker is the speaker of the chosen line, and move targets are computed
        // relative to that speaker.
        var sourceSpeakerId = lines[index].SpeakerId;
        var targets = SpeakerActions.MoveTargets(_session, sourceSpeakerId, culture);
        // The block is captured when the dialog opens, and the count shown in the dialog is that
        // block's size.
        var block = _transcript.BlockOf(sequence);
        var popup = new MoveDialogPopup(
            targets,
            block.Count,
            async request =>
            {
                var store = _store.Store;
                if (store is null)
                    return EditMessages.StoreError(StoreErrorCode.Unexpected, culture);

                try
                {
                    // WholeBlock sends the captured block; otherwise a one-element collection with
                    // just the chosen sequence is sent.
                    await store.MoveUtterancesAsync(
                        _sessionId,
                        request.WholeBlock ? block : [sequence],
                        request.TargetSpeakerId,
                        CancellationToken.None);

                    return null;
                }
                catch (SessionStoreException ex)
                {
                    _logger.LogWarning(
                        "Протокол сессии #{SessionId}: перенос не выполнен ({Code})", _sessionId, ex.Code);

                    _sessionGone |= ex.Code == StoreErrorCode.SessionNotFound;
                    return EditMessages.StoreError(ex.Code, culture);
                }
            },
            maxHeight: DialogBody.MaxHeightFor(Height));

        var result = await this.ShowPopupAsync<bool>(popup);

        if ((result is not null && !result.WasDismissedByTappingOutsideOfPopup && result.Result) || _sessionGone)
            await AfterSpeakerChangeAsync();
    }

    /// <summary>
    /// The name field is found as the first Entry among the children of the sender's parent layout;
    /// a sender that is not an Element, or a parent that is not a Layout, gives null.
    /// </summary>
    private static Entry? NameEntryOf(object? sender) =>
        sender is Element view && view.Parent is Layout strip
            ? strip.Children.OfType<Entry>().FirstOrDefault()
            : null;

    /// <summary>
    /// Галочка-«Назначить» в строке нового голоса: имя из соседнего поля.
    /// </summary>
    private async void OnNewVoiceSaveClicked(object? sender, EventArgs e) =>
        await SaveNewVoiceAsync(sender, NameEntryOf(sender));

    /// <summary>Return в поле имени — тот же «Назначить», что и у галочки.</summary>
    private async void OnNewVoiceCompleted(object? sender, EventArgs e) =>
        await SaveNewVoiceAsync(sender, sender as Entry);

    private async Task SaveNewVoiceAsync(object? sender, Entry? entry)
    {
        // Nothing happens when the sender is not bound to a new-voice row or no name field was
        // found.
        if (sender is not BindableObject { BindingContext: NewVoiceItem row } || entry is null)
            return;

        try
        {
            // A null entry text is sent as an empty string, unlike the reset path, which sends
            // null.
            var conflict = await WriteSpeakerNameAsync(row.Card.SpeakerId, entry.Text ?? string.Empty);
            if (conflict is not null && !_sessionGone)
                ShowSpeakerError(conflict);
            else
                await AfterSpeakerChangeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Протокол сессии #{SessionId}: имя нового голоса не сохранено", _sessionId);
        }
    }

    /// <summary>«Прослушать» в строке нового голоса.</summary>
    private async void OnNewVoiceListenClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: NewVoiceItem row })
            return;

        try
        {
            // The new-voice card supplies its own listen range, and the range is passed without
            // any check for emptiness.
            await ListenAsync((row.Card.ListenStart, row.Card.ListenEnd));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Протокол сессии #{SessionId}: «Прослушать» не выполнено", _sessionId);
        }
    }

    /// <summary>«Это тот же…»: слияние нового голоса тем же путём, что в меню говорящего.</summary>
    private async void OnNewVoiceSameAsClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: NewVoiceItem item } || _session is null)
            return;

        try
        {
            var culture = CultureInfo.CurrentUICulture;
            // The speaker view is looked up by id among the current participants; if the speaker
            // is no longer listed, nothing happens.
            var view = SpeakerActions
                .Participants(_session, culture)
                .FirstOrDefault(v => v.SpeakerId == item.Card.SpeakerId);

            if (view is null)
                return;

            var availability = SpeakerActions.Availability(_session, _diarization.GetState(_sessionId), culture);
            if (!availability.CanMergeOrMove)
            {
                // Because this button opens no menu, the reason merging is blocked is shown as a
                // page notice instead.
                ShowNotice(availability.Reason);
                return;
            }

            // With no merge targets the click is silently ignored.
            if (SpeakerActions.MergeTargets(_session, view.SpeakerId, culture).Count == 0)
                return;

            await MergeSpeakerAsync(view);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Протокол сессии #{SessionId}: «Это тот же…» не выполнено", _sessionId);
        }
    }

    /// <summary>Прослушать указанный отрезок звонка; без отрезка ничего не делает.</summary>
    private async Task ListenAsync((TimeSpan Start, TimeSpan End)? range)
    {
        if (range is not { } selected || _player is not { } player)
            return;

        // Оба конца переводятся в позицию записанного файла; конец вне файла — до конца записи.
        var start = StoredAudioTimeline.PositionOf(selected.Start, player.Duration);
        // If the start cannot be mapped to a position in the stored file, nothing is played.
        if (start is null)
            return;

        var stored = StoredAudioTimeline.PositionOf(selected.End, player.Duration);
        // Example: when the end maps to null and the file lasts 10:00, playback runs from the
        // mapped start to 10:00.
        var end = stored ?? player.Duration;

        await RunPlayerAsync(p => p.PlayRangeAsync(start.Value, end));
    }

    // === Тики позиции ===

    private void OnPositionTick(object? sender, EventArgs e)
    {
        // Failures during a tick are logged only by exception type, as a warning, so a single bad
        // tick does not escape the event handler.
        try
        {
            RefreshPosition();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: позиция не обновлена ({ErrorType})",
                _sessionId, ex.GetType().Name);
        }
    }

    private void RefreshPosition()
    {
        var player = _player;
        if (player is null)
            return;

        var position = player.Position;

        var text = PlayerControls.PositionText(position, player.Duration);
        // The label is assigned only when the text differs, which avoids a property change on
        // every tick when the position text is unchanged.
        if (!string.Equals(PositionLabel.Text, text, StringComparison.Ordinal))
            PositionLabel.Text = text;

        // Курсор — только перерисовка на месте.
        _waveformDrawable.Duration = player.Duration;
        // The waveform drawable gets the duration and position, and Invalidate asks the view to
        // redraw the cursor.
        _waveformDrawable.Position = position;
        WaveformView.Invalidate();

        // Подсветка и прокрутка — только когда звонок звучит или стоит на паузе; иначе подсветка снимается.
        var showHighlight = player.State is PlaybackState.Playing or PlaybackState.Paused;

        // Passing null clears the highlight whenever the player is neither playing nor paused.
        UpdateHighlight(showHighlight ? position : null);
    }

    // === Подсветка текущей реплики и прокрутка ===

    private void UpdateHighlight(TimeSpan? position)
    {
        if (_transcript is null)
            return;

        // SetPosition returns the indices of lines whose highlight state changed; an empty result
        // means no row needs rebuilding.
        var affected = _transcript.SetPosition(position);
        if (affected.Count == 0)
            return;

        // Заменяются только строки, пересёкшие границу, — кроме редактируемых.
        var culture = CultureInfo.CurrentUICulture;
        foreach (var index in affected)
        {
            // The index is checked against the row count because rows and transcript lines are
            // separate lists, and a row in edit mode is left in place so its open editor is not
            // replaced.
            if (index < _rows.Count && !_rows[index].IsEditing)
                _rows[index] = ProtocolRow.From(_transcript.Lines[index], culture);
        }

        var currentIndex = _transcript.CurrentIndex;
        // Scrolling happens only when there is a current line and the follower reports that the
        // view should follow it.
        if (currentIndex is int lineIndex && _follower.OnCurrentChanged())
            ScrollToLine(lineIndex);

        UpdateJumpButton();
    }

    /// <summary>Подсветить явную строку или снять подсветку (null).</summary>
    private void HighlightLine(int? lineIndex)
    {
        if (_transcript is null)
            return;

        // Same row refresh as UpdateHighlight, but for an explicitly chosen line, and without any
        // scrolling.
        var affected = _transcript.SetCurrentLine(lineIndex);
        if (affected.Count == 0)
            return;

        var culture = CultureInfo.CurrentUICulture;
        foreach (var index in affected)
        {
            if (index < _rows.Count && !_rows[index].IsEditing)
                _rows[index] = ProtocolRow.From(_transcript.Lines[index], culture);
        }

        UpdateJumpButton();
    }

    private void ScrollToLine(int index, bool center = true)
    {
        // The follower is told about this scroll before ScrollTo is called, so it can tell the
        // page's own scroll apart from one made by the user.
        _follower.OnOwnScroll();

        // Цель сдвигается на две строки в сторону движения, чтобы за текущей репликой был виден запас;
        // у краёв — не дальше первой и последней строки.
        var target = index;
        if (center && _rows.Count > 0)
        {
            target = index >= _lastScrolledLine
                ? Math.Min(index + 2, _rows.Count - 1)
                : Math.Max(index - 2, 0);
        }

        // The real line index is stored, not the shifted target, so the next direction check
        // compares lines with lines.
        _lastScrolledLine = index;
        // MakeVisible without animation only brings the target into view, and does not pin it to a
        // fixed place in the list.
        TranscriptList.ScrollTo(target, position: ScrollToPosition.MakeVisible, animate: false);
    }

    /// <summary>«К текущей реплике».</summary>
    private void OnScrollToCurrentClicked(object? sender, EventArgs e)
    {
        // Кнопка возвращает слежение за текущей репликой.
        _follower.OnJumpRequested();

        // After a jump request, the view scrolls only if a current line exists; the button is
        // refreshed either way.
        if (_transcript?.CurrentIndex is int index)
            ScrollToLine(index);

        UpdateJumpButton();
    }

    private void OnScrollDistanceChanged(double distanceFromBottomDip)
    {
        // Every distance notification is treated as a scroll for the follower, whatever the
        // distance value is.
        _follower.OnScrolled();
        UpdateJumpButton();
    }

    // === Слушатель прокрутки списка ===

    private void AttachScrollWatcher()
    {
        // The flag keeps the handler events from being subscribed more than once across repeated
        // attach calls.
        if (!_watcherHooked)
        {
            _watcherHooked = true;
            TranscriptList.HandlerChanging += OnListHandlerChanging;
            TranscriptList.HandlerChanged += OnListHandlerChanged;
        }

        // A watcher can only be attached once the list has a handler; until then,
        // OnListHandlerChanged attaches it later.
        if (_scrollWatcher is null && TranscriptList.Handler is not null)
            _scrollWatcher = ListScrollWatcher.TryAttach(TranscriptList, OnScrollDistanceChanged, null);
    }

    private void DetachScrollWatcher()
    {
        if (_watcherHooked)
        {
            _watcherHooked = false;
            TranscriptList.HandlerChanging -= OnListHandlerChanging;
            TranscriptList.HandlerChanged -= OnListHandlerChanged;
        }

        DisposeWatcher();
    }

    private void DisposeWatcher()
    {
        // The field is cleared before Dispose, so a repeated call finds nothing to dispose and a
        // new watcher can be attached.
        var watcher = _scrollWatcher;
        _scrollWatcher = null;

        try
        {
            watcher?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Слушатель прокрутки протокола не снят ({ErrorType})", ex.GetType().Name);
        }
    }

    /// <summary>
    /// The watcher is disposed before the handler is replaced, so it is not left bound to the old
    /// handler.
    /// </summary>
    private void OnListHandlerChanging(object? sender, HandlerChangingEventArgs e) =>
        DisposeWatcher();

    private void OnListHandlerChanged(object? sender, EventArgs e)
    {
        try
        {
            // A new watcher is attached only if none exists and the new handler is present;
            // failures are logged by exception type only.
            if (_scrollWatcher is null && TranscriptList.Handler is not null)
                _scrollWatcher = ListScrollWatcher.TryAttach(TranscriptList, OnScrollDistanceChanged, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Слушатель прокрутки протокола не подключён ({ErrorType})", ex.GetType().Name);
        }
    }
}
