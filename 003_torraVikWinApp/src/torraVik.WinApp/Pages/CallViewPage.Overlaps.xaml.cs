/*
 * Shows and drives the "overlaps" tab of the call protocol page, and keeps it in step with the
 * transcript and the player. Queue and model events from background services reach
 * OnOverlapQueueChanged and OnOverlapModelChanged, which either reload the whole session or
 * rebuild only the panel. RefreshOverlapsAsync builds an OverlapPanel off the UI thread and
 * applies it to labels, buttons and the row list. Row, menu and transcript-mark handlers change
 * the selected moment, seek the player, queue moments for processing, or write decisions to the
 * session store and then reload. Shared fields such as _selectedMomentId, _overlapVersion and
 * _overlapBusy carry state between these calls.
 */
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Maui;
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
    /// <summary>
    /// Ignores events for another session or after the page is inactive. A change in the processed
    /// count, or a newly entered cancellation kind, needs a full reload; otherwise only the
    /// highlighted moment and the panel are refreshed.
    /// </summary>
    async void OnOverlapQueueChanged(long sessionId, OverlapQueueState state)
    {
        if (sessionId != _sessionId || !_active) return;
        try
        {
            // True only for the three cancellation kinds, and only when the kind differs from the
            // last one seen, so a repeated cancel event does not reload again.
            var cancelled = state.Kind is OverlapQueueKind.CancelledUser
                or OverlapQueueKind.CancelledProcessShutdown
                or OverlapQueueKind.CancelledRecord
                && state.Kind != _seenQueueKind;
            var changed = state.Processed != _seenProcessed;
            // The seen values are stored before any await, so the next event compares against this
            // one even if the reload below fails.
            _seenProcessed = state.Processed;
            _seenQueueKind = state.Kind;
            if (changed || cancelled)
            {
                await ReloadAsync(false);
                return;
            }
            UpdateProcessingMoment(state.CurrentMomentId);
            await RefreshOverlapsAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: состояние обработки спорных моментов не показано", _sessionId);
        }
    }

    /// <summary>
    /// Does nothing when the id is unchanged. Otherwise it asks the transcript which line indexes
    /// changed their processing mark, rebuilds only those rows, and scrolls to the moment's line
    /// when it is found.
    /// </summary>
    void UpdateProcessingMoment(long? momentId)
    {
        if (momentId == _processingMomentId) return;
        _processingMomentId = momentId;
        if (_transcript is null) return;
        var rows = _transcript.SetProcessingOverlap(momentId);
        ReplaceTranscriptRows(rows);
        // A null id or a negative index clears the mark without scrolling.
        if (momentId is { } current && _transcript.IndexOfMoment(current) is { } index and >= 0)
            ScrollToLine(index, true);
    }

    /// <summary>
    /// The model event may arrive off the UI thread, so the refresh is posted to it.
    /// </summary>
    void OnOverlapModelChanged() => PostToUi(() => RefreshOverlapsAsync());

    /// <summary>
    /// Queues every moment that OverlapActions.ProcessAllSelection picks. Nothing is queued when
    /// that selection is empty or the session has no overlaps.
    /// </summary>
    async void OnOverlapsProcessAllClicked(object? sender, EventArgs e)
    {
        try
        {
            if (_session?.Overlaps is not { } overlaps) return;
            var ids = OverlapActions.ProcessAllSelection(overlaps);
            if (ids.Count > 0) await ProcessMomentsAsync(ids);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: «Обработать все» не выполнено", _sessionId);
        }
    }

    async void OnOverlapsStopClicked(object? sender, EventArgs e)
    {
        try
        {
            // The button is disabled at once so a second click cannot send another stop. The
            // reload afterwards rebuilds the panel, which sets the button's enabled state again.
            OverlapsStopButton.IsEnabled = false;
            await _overlaps.StopAsync(_sessionId);
            await ReloadAsync(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: «Остановить» не выполнено", _sessionId);
        }
    }

    async void OnOverlapsGetModelClicked(object? sender, EventArgs e)
    {
        try { await OfferModelAsync(); }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: шаг моделей не открыт", _sessionId);
        }
    }

    /// <summary>
    /// When the model is not ready, the moments are not queued. The ids are remembered only if a
    /// new model wizard was actually opened. If the wizard is already on top, OfferModelAsync
    /// returns null and the ids are dropped.
    /// </summary>
    async Task ProcessMomentsAsync(IReadOnlyList<long> momentIds)
    {
        if (!_model.IsReady)
        {
            var wizard = await OfferModelAsync();
            if (wizard is not null)
            {
                _modelWizard = wizard;
                _modelRequest.Remember(momentIds);
            }
            return;
        }
        // Clears any earlier notice before the user request is queued.
        ShowNotice(null, false);
        _overlaps.Enqueue(_sessionId, momentIds, OverlapRequestKind.User);
        await RefreshOverlapsAsync();
    }

    /// <summary>
    /// Always shows the "model needed" notice with its size and source host. It pushes a
    /// models-only FirstRunPage unless one is already the top page, and then returns null.
    /// </summary>
    async Task<FirstRunPage?> OfferModelAsync()
    {
        var culture = CultureInfo.CurrentUICulture;
        ShowNotice(UiText.Format("Overlaps_ModelNeeded", culture,
            ModelStepText.SizeText(_model.Bytes, culture), _model.SourceHost), false);
        if (Navigation.NavigationStack.LastOrDefault() is FirstRunPage) return null;
        var wizard = new FirstRunPage(_services, FirstRunMode.ModelsOnly);
        await Navigation.PushAsync(wizard);
        return wizard;
    }

    void OnTabParticipantsClicked(object? sender, EventArgs e) => SelectPanelTab(false);

    void OnTabOverlapsClicked(object? sender, EventArgs e) => SelectPanelTab(true);

    /// <summary>
    /// Both the participants and overlaps tabs are toggled together, so exactly one panel, one
    /// button style and one indicator is active. The flag is kept so that ApplyOverlapPanel can
    /// restore the same tab.
    /// </summary>
    void SelectPanelTab(bool overlaps)
    {
        _overlapsTabActive = overlaps;
        SpeakersScroll.IsVisible = !overlaps;
        OverlapsTab.IsVisible = overlaps;
        TabParticipantsButton.Style = TabStyle(!overlaps);
        TabOverlapsButton.Style = TabStyle(overlaps);
        TabParticipantsIndicator.IsVisible = !overlaps;
        TabOverlapsIndicator.IsVisible = overlaps;
    }

    /// <summary>
    /// Returns null when there is no running application or the style key is missing from its
    /// resources.
    /// </summary>
    static Style? TabStyle(bool selected)
    {
        var app = Application.Current;
        return app is not null
               && app.Resources.TryGetValue(selected ? "TabSelectedButton" : "TabButton",
                   out var value)
            ? value as Style
            : null;
    }

    /// <summary>
    /// Builds the panel on a worker thread. Each call takes a new version number, and a result is
    /// applied only if no later call started meanwhile and the page is still active. For example,
    /// if calls with versions 5 and 6 overlap and 5 finishes last, the check finds 5 ≠ 6 and drops
    /// 5.
    /// </summary>
    async Task RefreshOverlapsAsync()
    {
        try
        {
            if (_session is not { } session) return;
            var version = ++_overlapVersion;
            var culture = CultureInfo.CurrentUICulture;
            var input = BuildOverlapInput(session);
            var panel = await Task.Run(() => OverlapPanelView.Build(input, culture));
            if (version != _overlapVersion || !_active) return;
            ApplyOverlapPanel(panel, culture);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: вкладка «Спорные моменты» не построена", _sessionId);
        }
    }

    /// <summary>
    /// Captures the service states and model data on the calling thread, so the worker in Task.Run
    /// reads only this snapshot.
    /// </summary>
    OverlapPanelInput BuildOverlapInput(StoredSession session) => new(
        session, _audio, _overlaps.GetState(_sessionId), _diarization.GetState(_sessionId),
        _model.IsReady, _model.Bytes, _model.SourceHost, _recording.Phase);

    void ApplyOverlapPanel(OverlapPanel panel, CultureInfo culture)
    {
        _overlapPanel = panel;
        TabOverlapsButton.Text = panel.TabTitle;
        var status = StatusOf(panel);
        SetLabel(OverlapsStatusLabel, status);
        SetLabel(OverlapsSummaryLabel, panel.Summary);
        SetLabel(OverlapsEmptyLabel, panel.EmptyReason);
        SetLabel(OverlapsModelNoteLabel, panel.ModelNote);
        ApplyButton(OverlapsFindButton, panel.Find);
        ApplyButton(OverlapsProcessAllButton, panel.ProcessAll);
        ApplyButton(OverlapsStopButton, panel.Stop);
        ApplyButton(OverlapsGetModelButton, panel.GetModel);
        // If the selected moment no longer has a row, the selection is cleared both here and in
        // the transcript, so no line keeps a stale highlight.
        if (_selectedMomentId is { } selected
            && panel.Rows.All(row => row.MomentId != selected))
        {
            _selectedMomentId = null;
            ReplaceTranscriptRows(_transcript?.SelectOverlap(null) ?? Array.Empty<int>());
        }
        ApplyOverlapRows(panel.Rows, culture);
        // Reapplied because the tab button's style and visibility may need to match the current
        // tab after the text change.
        SelectPanelTab(_overlapsTabActive);
    }

    /// <summary>
    /// Joins the panel status with the reason the visible but disabled Find button gives. For
    /// example, status "Scanning" and reason "Recording" give "Scanning", a newline and
    /// "Recording". A reason equal to the status is not repeated, and without a status only the
    /// reason is shown.
    /// </summary>
    static string? StatusOf(OverlapPanel panel)
    {
        var find = panel.Find;
        var reason = find is { Visible: true, Enabled: false }
                     && !string.IsNullOrEmpty(find.Reason)
            ? find.Reason
            : null;
        return reason is { } && !string.Equals(reason, panel.Status, StringComparison.Ordinal)
            ? panel.Status is null ? reason : panel.Status + Environment.NewLine + reason
            : panel.Status;
    }

    static void ApplyButton(Button button, OverlapButton state)
    {
        button.IsVisible = state.Visible;
        button.IsEnabled = state.Enabled;
        button.SetValue(ToolTipProperties.TextProperty, state.Reason);
    }

    /// <summary>
    /// A null or empty text hides the label rather than leaving an empty gap.
    /// </summary>
    static void SetLabel(Label label, string? text)
    {
        label.Text = text ?? string.Empty;
        label.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// Updates the bound collection in place so the list keeps its scroll position. Only rows that
    /// differ by Equals are replaced, extra rows are appended, and surplus rows are removed from
    /// the end. For example, with 3 old rows and 2 new rows, changed rows 0 and 1 are replaced and
    /// row 2 is removed.
    /// </summary>
    void ApplyOverlapRows(IReadOnlyList<OverlapRowView> views, CultureInfo culture)
    {
        var models = views
            .Select(view => OverlapRowItem.From(view, view.MomentId == _selectedMomentId, culture))
            .ToArray();
        // An empty collection is swapped for a new one and bound again, instead of being filled
        // row by row.
        if (_overlapRows.Count == 0)
        {
            _overlapRows = new System.Collections.ObjectModel.ObservableCollection<OverlapRowItem>(models);
            OverlapsList.ItemsSource = _overlapRows;
            return;
        }
        for (var i = 0; i < models.Length; i++)
        {
            if (i >= _overlapRows.Count) _overlapRows.Add(models[i]);
            else if (!models[i].Equals(_overlapRows[i])) _overlapRows[i] = models[i];
        }
        while (_overlapRows.Count > models.Length) _overlapRows.RemoveAt(_overlapRows.Count - 1);
    }

    /// <summary>
    /// Rebuilds only the listed transcript rows. Indexes beyond the current row list are skipped,
    /// and so are rows open for editing, so they keep their editor state.
    /// </summary>
    void ReplaceTranscriptRows(IReadOnlyList<int> indexes)
    {
        if (_transcript is null) return;
        var culture = CultureInfo.CurrentUICulture;
        foreach (var index in indexes)
        {
            if (index >= _rows.Count || _rows[index].IsEditing) continue;
            _rows[index] = ProtocolRow.From(_transcript.Lines[index], culture, null);
        }
    }

    async void OnOverlapRowSelectClicked(object? sender, EventArgs e) => await SelectFromRowAsync(sender);

    async void OnOverlapRowTapped(object? sender, TappedEventArgs e) => await SelectFromRowAsync(sender);

    async Task SelectFromRowAsync(object? sender)
    {
        if (sender is not BindableObject bindable || bindable.BindingContext is not OverlapRowItem item) return;
        try { await SelectOverlapAsync(item.View, false); }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: выбор спорного момента не выполнен", _sessionId);
        }
    }

    /// <summary>
    /// Marks the moment as selected in the list and the transcript, optionally scrolls the list to
    /// it, seeks the player to the moment when a player exists and PositionOf maps the time, then
    /// scrolls the transcript to the moment's line.
    /// </summary>
    async Task SelectOverlapAsync(OverlapRowView view, bool scrollList)
    {
        if (_transcript is null || _overlapPanel is null) return;
        _selectedMomentId = view.MomentId;
        var culture = CultureInfo.CurrentUICulture;
        ApplyOverlapRows(_overlapPanel.Rows, culture);
        ReplaceTranscriptRows(_transcript.SelectOverlap(view.MomentId));
        if (scrollList && _overlapRows.FirstOrDefault(item => item.MomentId == view.MomentId) is { } selected)
            OverlapsList.ScrollTo(selected, null, ScrollToPosition.MakeVisible, false);
        var target = _player is { } player
            ? StoredAudioTimeline.PositionOf(view.SeekTo, player.Duration)
            : null;
        if (target is { } position)
            await RunPlayerAsync(p => p.SeekAsync(position), false);
        if (_transcript.IndexOf(view.Sequence) is { } line and >= 0)
            ScrollToLine(line, true);
    }

    async void OnLineOverlapMarkClicked(object? sender, EventArgs e)
    {
        // Acts only for a transcript row linked to a moment that is present in the current panel.
        if (sender is not BindableObject { BindingContext: ProtocolRow { Line.OverlapMomentId: { } momentId } }
            || _overlapPanel is null) return;
        try
        {
            var view = _overlapPanel.Rows.FirstOrDefault(row => row.MomentId == momentId);
            if (view is null) return;
            // In the narrow layout the side panel is an overlay, so it is opened first or the
            // selected row would not be visible.
            if (_narrow) { _overlayOpen = true; RefreshSpeakersPanel(); }
            SelectPanelTab(true);
            await SelectOverlapAsync(view, true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: значок спорного момента не обработан", _sessionId);
        }
    }

    async void OnOverlapRowListenFirstClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: OverlapRowItem item }) return;
        try { await PlayFirstVoiceAsync(item); }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: прослушивание первого голоса спорного момента не выполнено", _sessionId);
        }
    }

    async void OnOverlapRowListenVoiceClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: OverlapRowItem item }) return;
        try { await PlayVoiceAsync(item.MomentId, false); }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: прослушивание второго голоса спорного момента не выполнено", _sessionId);
        }
    }

    async void OnOverlapRowMenuClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: OverlapRowItem item } || !item.HasActions) return;
        try
        {
            var menu = new OverlapMenuPopup(item.View.Actions);
            var result = await this.ShowPopupAsync<int>(menu, PopupOptions.Empty, CancellationToken.None);
            // Tapping outside the popup, or getting no result, means no action.
            if (result is not { WasDismissedByTappingOutsideOfPopup: false } popup) return;
            // Listen plays the range from SeekTo to ListenEnd. Skip, Restore and RestoreVoice
            // write a decision through DecideOverlapAsync. Process and Retry queue the moment
            // again.
            switch ((OverlapAction)popup.Result)
            {
                case OverlapAction.Listen:
                    await ListenAsync((item.View.SeekTo, item.View.ListenEnd));
                    break;
                case OverlapAction.Skip:
                    await DecideOverlapAsync(store => store.SkipOverlapAsync(_sessionId, item.MomentId, CancellationToken.None));
                    break;
                case OverlapAction.Restore:
                case OverlapAction.RestoreVoice:
                    await DecideOverlapAsync(store => store.RestoreOverlapAsync(_sessionId, item.MomentId, CancellationToken.None));
                    break;
                case OverlapAction.Process:
                    await ProcessMomentsAsync(new[] { item.MomentId });
                    break;
                case OverlapAction.Retry:
                    await ProcessMomentsAsync(new[] { item.MomentId });
                    break;
                case OverlapAction.Reprocess:
                    await ReprocessAsync(item.MomentId);
                    break;
                case OverlapAction.ListenVoice:
                    await PlayVoiceAsync(item.MomentId, false);
                    break;
                case OverlapAction.Reject:
                    await RejectVoiceAsync(item.MomentId);
                    break;
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: меню спорного момента завершилось ошибкой", _sessionId);
        }
    }

    /// <summary>
    /// Runs one store write at a time. While a write is in progress, later calls return at once.
    /// After a success the session reloads. A missing session leaves the page; other store errors
    /// reload and show a notice, except EmptyText and SummaryTooLong, which show none.
    /// </summary>
    async Task DecideOverlapAsync(Func<SessionStore, Task> write)
    {
        if (_store.Store is not { } store || _overlapBusy) return;
        _overlapBusy = true;
        try
        {
            await write(store);
            await ReloadAsync(false);
        }
        catch (SessionStoreException error)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: решение по спорному моменту не записано ({Code})",
                _sessionId, error.Code);
            if (error.Code == StoreErrorCode.SessionNotFound)
            {
                await LeaveAsync(CallDeleteResult.AlreadyGone);
                return;
            }
            await ReloadAsync(false);
            if (error.Code is not (StoreErrorCode.EmptyText or StoreErrorCode.SummaryTooLong))
                ShowNotice(EditMessages.StoreError(error.Code,
                    CultureInfo.CurrentUICulture), false);
        }
        finally { _overlapBusy = false; }
    }

    async void OnOverlapsFindClicked(object? sender, EventArgs e)
    {
        try
        {
            // Disabled while the scan request is sent; the refresh afterwards sets the button
            // state again.
            OverlapsFindButton.IsEnabled = false;
            ShowNotice(null, false);
            await _requests.ScanAsync(_sessionId);
            UpdateDiarizationActions();
            await RefreshOverlapsAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: поиск спорных моментов не поставлен в очередь", _sessionId);
        }
    }

    /// <summary>
    /// Shows the scan outcome text if there is one; otherwise ShowRedoOutcome handles the state.
    /// </summary>
    void ShowRunOutcome(DiarizationRunState state)
    {
        var culture = CultureInfo.CurrentUICulture;
        var outcome = OverlapScanText.OutcomeText(state, culture);
        if (outcome is not null) ShowNotice(outcome, false);
        else ShowRedoOutcome(state);
    }

    /// <summary>
    /// Applies the stored refinement for this moment, reloads, then raises Changed so listeners see
    /// the edit. Any store error is shown as a notice, and other errors are only logged.
    /// </summary>
    async void OnOverlapApplyRefinementClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: OverlapRowItem row } || _store.Store is not { } store) return;
        try
        {
            await store.ApplyOverlapRefinementAsync(_sessionId, row.MomentId, CancellationToken.None);
            await ReloadAsync(false);
            Changed?.Invoke(_sessionId);
        }
        catch (SessionStoreException error)
        {
            ShowNotice(EditMessages.StoreError(error.Code, CultureInfo.CurrentUICulture), false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: ошибка применения уточнения момента #{MomentId}", _sessionId, row.MomentId);
        }
    }

    /// <summary>
    /// Like the apply handler, but discards the refinement; the reload, notification and error
    /// handling are the same.
    /// </summary>
    async void OnOverlapDismissRefinementClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: OverlapRowItem row } || _store.Store is not { } store) return;
        try
        {
            await store.DismissOverlapRefinementAsync(_sessionId, row.MomentId, CancellationToken.None);
            await ReloadAsync(false);
            Changed?.Invoke(_sessionId);
        }
        catch (SessionStoreException error)
        {
            ShowNotice(EditMessages.StoreError(error.Code, CultureInfo.CurrentUICulture), false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: ошибка отклонения уточнения момента #{MomentId}", _sessionId, row.MomentId);
        }
    }
}
