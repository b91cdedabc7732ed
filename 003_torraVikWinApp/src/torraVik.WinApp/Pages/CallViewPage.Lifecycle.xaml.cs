/*
 * Runs the lifecycle of the call protocol page. The constructor resolves its services and binds
 * the transcript list and waveform. OnAppearing subscribes to controller events. On the first
 * appearance it loads the session with audio, and on later appearances it defers to
 * OnReturnedAsync. ReloadAsync runs one reload at a time. Each reload reads the session from the
 * store, builds the view state and transcript off the UI thread, then updates the header, rows,
 * speaker panels, audio, overlaps and position in that order. OnNavigatedFrom tears everything
 * down only once the page has left the navigation stack.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Просмотр протокола созвона: StoredSession перечитывается из store после изменений,
/// имя созвона правится инлайн-редактором в шапке.
/// </summary>
public partial class CallViewPage : ContentPage
{
    private readonly OverlapModelRequest _modelRequest = new();
    private int _seenProcessed = -1;
    private ObservableCollection<OverlapRowItem> _overlapRows = [];
    private IReadOnlyList<ParticipantItem> _shownParticipants = [];
    private IReadOnlyList<NewVoiceItem> _shownVoices = [];
    /// <summary>
    /// Bound to WaveformView in the constructor with a zero duration, so nothing is scaled until
    /// audio supplies a real length.
    /// </summary>
    private readonly WaveformDrawable _waveformDrawable = new();
    private int _lastScrolledLine = -1;
    /// <summary>
    /// Has a single permit, so reloads triggered by appearing and by diarization events run one
    /// after another and never interleave their updates to the rows and controls.
    /// </summary>
    private readonly SemaphoreSlim _reloadLock = new(1, 1);
    /// <summary>
    /// Starts empty and is replaced by a new bound collection on the first fill; after that,
    /// ApplyRows patches it in place.
    /// </summary>
    private ObservableCollection<ProtocolRow> _rows = [];
    /// <summary>
    /// Refreshed from the built view state on every successful reload.
    /// </summary>
    private string _title = string.Empty;

    /// <summary>
    /// When lossy is true, a warning banner is shown for the lifetime of the page; sessionId
    /// selects the protocol that every reload reads.
    /// </summary>
    public CallViewPage(IServiceProvider services, long sessionId, bool lossy = false)
    {
        ArgumentNullException.ThrowIfNull(services);

        InitializeComponent();

        _services = services;
        _update = services.GetRequiredService<UpdateService>();
        _store = services.GetRequiredService<AppStoreHost>();
        _diarization = services.GetRequiredService<DiarizationController>();
        _requests = services.GetRequiredService<DiarizationRequests>();
        _overlaps = services.GetRequiredService<OverlapController>();
        _model = services.GetRequiredService<OverlapModelState>();
        _offers = services.GetRequiredService<OverlapOffers>();
        _shutdown = services.GetRequiredService<AppShutdown>();
        _deletion = services.GetRequiredService<CallDeletion>();
        _export = services.GetRequiredService<CallExportFlow>();
        _activity = services.GetRequiredService<AppActivity>();
        _background = services.GetRequiredService<BackgroundDiarization>();
        _recording = services.GetRequiredService<RecordingController>();
        // Resolved with GetService rather than GetRequiredService, so it may be null; every use in
        // this page checks for null first.
        _retranscription = services.GetService<RetranscriptionController>();
        _notices = services.GetRequiredService<AppNotices>();
        _createOutput = services.GetRequiredService<Func<IPlaybackOutput>>();
        _time = services.GetRequiredService<TimeProvider>();
        _loggers = services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        _logger = services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CallViewPage>>();
        _follower = new CurrentLineFollower(_time);
        _sessionId = sessionId;

        // Binds the initial empty collection; ApplyRows rebinds once the first transcript arrives.
        TranscriptList.ItemsSource = _rows;
        _waveformDrawable.Duration = TimeSpan.Zero;
        WaveformView.Drawable = _waveformDrawable;
        SizeChanged += OnPageSizeChanged;
        // The overlaps tab starts with a count of 0, and the non-overlap tab is selected until
        // overlaps are refreshed.
        TabOverlapsButton.Text = UiText.Format("CallView_TabOverlaps", CultureInfo.CurrentUICulture, 0);
        SelectPanelTab(overlaps: false);
        NoticeBar.OpenRequested += OnNoticeOpenRequested;
        UpdateBarControl.DetailsRequested += OnUpdateDetailsRequested;
        if (lossy)
        {
            LossyLabel.Text = CallView.LossyText(CultureInfo.CurrentUICulture);
            LossyBorder.IsVisible = true;
        }
    }

    /// <summary>Идентификатор открытого протокола.</summary>
    public long SessionId => _sessionId;

    /// <summary>Созвон удалён; страница уже закрыта.</summary>
    public event Action<CallDeleteResult>? Deleted;

    /// <summary>Данные созвона изменены.</summary>
    public event Action<long>? Changed;

    /// <summary>Запрошен переход к другому созвону; страница уже закрыта.</summary>
    public event Action<long>? OpenRequested;

    /// <summary>
    /// Runs as async void, so the first load is wrapped in try/catch; an exception escaping here
    /// would not reach any caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _active = true;
        // Detaching before attaching keeps each handler subscribed at most once, even though
        // OnAppearing runs again whenever the page returns to the top of the stack.
        _diarization.StateChanged -= OnDiarizationStateChanged;
        _diarization.StateChanged += OnDiarizationStateChanged;
        _recording.PhaseChanged -= OnRecordingPhaseChanged;
        _recording.PhaseChanged += OnRecordingPhaseChanged;
        _overlaps.StateChanged -= OnOverlapQueueChanged;
        _overlaps.StateChanged += OnOverlapQueueChanged;
        _model.Changed -= OnOverlapModelChanged;
        _model.Changed += OnOverlapModelChanged;
        _offers.Changed -= OnOffersChanged;
        _offers.Changed += OnOffersChanged;
        if (_retranscription is not null)
        {
            _retranscription.ProgressChanged -= OnRetranscriptionProgressChanged;
            _retranscription.ProgressChanged += OnRetranscriptionProgressChanged;
            _retranscription.Completed -= OnRetranscriptionCompleted;
            _retranscription.Completed += OnRetranscriptionCompleted;
            _retranscription.Cancelled -= OnRetranscriptionCancelled;
            _retranscription.Cancelled += OnRetranscriptionCancelled;
            _retranscription.Failed -= OnRetranscriptionFailed;
            _retranscription.Failed += OnRetranscriptionFailed;
            // If a retranscription of this session is already running when the page appears, the
            // progress card is restored and the latest known progress is replayed through the
            // normal handler.
            if (_retranscription.IsRunning(_sessionId))
            {
                SetRetranscribing(true);
                RetranscribeProgressCard.IsVisible = true;
                var current = _retranscription.GetProgress(_sessionId);
                if (current is not null)
                {
                    OnRetranscriptionProgressChanged(_sessionId, current);
                }
            }
        }
        _notices.DismissFor(_sessionId);
        NoticeBar.Attach(_notices, "CallView", _sessionId);
        UpdateBarControl.Attach(_update, "CallView", _logger);

        // A page that was already loaded is coming back from a page pushed over it, so it skips
        // the full reload; OnReturnedAsync is started without being awaited.
        if (_loaded)
        {
            OnReturnedAsync();
            return;
        }

        _loaded = true;
        try
        {
            await ReloadAsync(openAudio: true);
            // The scroll watcher is attached only after the first reload, when the rows exist.
            AttachScrollWatcher();
            TryShowOfferAsync(TimeSpan.Zero);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: чтение не удалось", _sessionId);
        }
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // While the page is still in the stack, another page such as Settings was pushed over it,
        // so subscriptions and state are kept; teardown happens only once the page is popped.
        if (Navigation.NavigationStack.Contains(this))
        {
            return;
        }

        _active = false;
        // Clearing _loaded makes the next appearance do a full reload with audio, and clearing the
        // edit fields drops any unfinished inline edit.
        _loaded = false;
        _edit = null;
        _editSequence = _editVoiceMoment = null;
        _diarization.StateChanged -= OnDiarizationStateChanged;
        _recording.PhaseChanged -= OnRecordingPhaseChanged;
        _overlaps.StateChanged -= OnOverlapQueueChanged;
        _model.Changed -= OnOverlapModelChanged;
        if (_retranscription is not null)
        {
            _retranscription.ProgressChanged -= OnRetranscriptionProgressChanged;
            _retranscription.Completed -= OnRetranscriptionCompleted;
            _retranscription.Cancelled -= OnRetranscriptionCancelled;
            _retranscription.Failed -= OnRetranscriptionFailed;
        }
        ResetOfferState();
        NoticeBar.Detach();
        UpdateBarControl.Detach();
        DetachScrollWatcher();
        CloseAudioQuietlyAsync();
    }

    private async Task ReloadAsync(bool openAudio = false)
    {
        // ConfigureAwait(true) keeps the continuation on the UI thread, because the reload writes
        // to controls.
        await _reloadLock.WaitAsync().ConfigureAwait(true);
        try
        {
            await ReloadCoreAsync(openAudio).ConfigureAwait(true);
        }
        finally
        {
            _reloadLock.Release();
        }
    }

    private async Task ReloadCoreAsync(bool openAudio)
    {
        // Without an open store the reload does nothing and the page keeps its current content.
        var store = _store.Store;
        if (store is null)
        {
            return;
        }

        // The start timestamp feeds the open-time log written after the first successful load.
        var started = _time.GetTimestamp();
        StoredSession? session;
        try
        {
            session = await store.GetSessionAsync(_sessionId).ConfigureAwait(true);
        }
        catch (SessionStoreException exception)
        {
            // Only the error code is logged, and the previously shown protocol stays on screen.
            _logger.LogWarning("Протокол сессии #{SessionId}: не прочитан ({Code})", _sessionId, exception.Code);
            return;
        }

        if (session is null)
        {
            // A missing session means the call was deleted elsewhere, so the page closes and
            // reports AlreadyGone through Deleted.
            await LeaveAsync(CallDeleteResult.AlreadyGone).ConfigureAwait(true);
            return;
        }

        var culture = CultureInfo.CurrentUICulture;
        var appRun = _diarization.GetState(_sessionId);
        var processingMomentId = _overlaps.GetState(_sessionId)?.CurrentMomentId;
        // The id of the moment the overlap controller is processing, or null, is stored for later
        // use and also passed to the transcript builder so it can mark that moment.
        _processingMomentId = processingMomentId;
        // Both builders run on a pool thread. The culture is read once beforehand, so they and the
        // row formatting below use the same value.
        var (state, transcript) = await Task.Run(
            () => (
                CallView.Build(session, appRun, culture),
                new ProtocolTranscript(session, culture, processingMomentId))).ConfigureAwait(true);
        if (!_active)
        {
            // Страницу увели с экрана, пока протокол собирался: поздний результат не применяется.
            return;
        }

        _session = session;
        _transcript = transcript;
        _title = state.Title;

        TitleLabel.Text = state.Title;
        MetaLabel.Text = state.Meta;
        var player = _player;
        // The transcript position is synced only once the player has started; a player that is
        // still loading or absent leaves the transcript's default position.
        if (player is { State: PlaybackState.Playing or PlaybackState.Paused or PlaybackState.Ended })
        {
            transcript.SetPosition(player.Position);
        }

        // Reapplying the selected overlap keeps the user's selection across reloads.
        transcript.SelectOverlap(_selectedMomentId);
        ApplyRows(transcript, culture);
        
        if (_processingMomentId is { } processedMomentId)
        {
            // The view scrolls to the moment being processed only when it is found in the new
            // transcript, that is when the index is 0 or more.
            var processedIndex = transcript.IndexOfMoment(processedMomentId);
            if (processedIndex >= 0)
            {
                ScrollToLine(processedIndex);
            }
        }

        ShowSpeakerPanels(session);

        EmptyLabel.Text = transcript.EmptyText ?? string.Empty;
        EmptyLabel.IsVisible = transcript.EmptyText is not null;
        ShowDiarization(state.DiarizationStatus);
        UpdateDiarizationActions();
        // Deleting is disabled while this call is still being recorded.
        DeleteButton.IsEnabled = !session.Summary.IsRecordingNow;

        // _opened is never cleared in this file, so only the first successful load writes the
        // timing line.
        if (!_opened)
        {
            _opened = true;
            _logger.LogInformation(
                "Протокол сессии #{SessionId}: открыт за {OpenMs} мс, реплик {Utterances}",
                _sessionId,
                (long)_time.GetElapsedTime(started).TotalMilliseconds,
                transcript.Lines.Count);
        }

        // Audio is applied before the position refresh, so the position reflects the player this
        // reload opened or kept.
        await ApplyAudioAsync(session, openAudio).ConfigureAwait(true);
        UpdateRedoButton();
        await RefreshOverlapsAsync().ConfigureAwait(true);
        RefreshPosition();
    }

    private void ApplyRows(ProtocolTranscript transcript, CultureInfo culture)
    {
        // An unfinished inline edit is dropped when its target is gone from the new transcript. A
        // second-voice edit is looked up by moment with IndexOfSecondVoice; any other edit is
        // looked up by its sequence with IndexOf.
        if (_edit is not null
            && (_editVoiceMoment is { } voiceMoment
                ? transcript.IndexOfSecondVoice(voiceMoment) < 0
                : transcript.IndexOf(_editSequence ?? -1) < 0))
        {
            _edit = null;
            _editSequence = _editVoiceMoment = null;
        }

        var lines = transcript.Lines;
        // On the first fill, a whole collection is built and rebound at once.
        if (_rows.Count == 0)
        {
            _rows = new ObservableCollection<ProtocolRow>(lines.Select(line => MakeRow(line, culture)));
            TranscriptList.ItemsSource = _rows;
            return;
        }

        // Later fills are diffed by index. Rows that compare unequal are replaced, extra lines are
        // appended, and the tail is trimmed. For example, with 5 rows and 3 new lines, rows 0 to 2
        // are replaced only if they changed, then rows 4 and 3 are removed. Unchanged rows raise
        // no change notification.
        for (var index = 0; index < lines.Count; index++)
        {
            var row = MakeRow(lines[index], culture);
            if (index >= _rows.Count)
            {
                _rows.Add(row);
            }
            else if (!row.Equals(_rows[index]))
            {
                _rows[index] = row;
            }
        }

        while (_rows.Count > lines.Count)
        {
            _rows.RemoveAt(_rows.Count - 1);
        }
    }

    private void ShowDiarization(string? text)
    {
        DiarizationLabel.Text = text ?? string.Empty;
        // A null or empty status hides the label, and the speakers panel visibility is then
        // recomputed to match.
        DiarizationLabel.IsVisible = !string.IsNullOrEmpty(text);
        UpdateSpeakersPanelVisibility();
    }

    private async Task LeaveAsync(CallDeleteResult outcome)
    {
        // The audio is closed before the page is popped, and Deleted is raised only after the pop,
        // so subscribers see the page already closed.
        await CloseAudioAsync();
        await Navigation.PopAsync();
        Deleted?.Invoke(outcome);
    }

    private async void OnDiarizationStateChanged(long sessionId, DiarizationRunState state)
    {
        // Events for other sessions are ignored, as are events arriving before the first load has
        // set _session.
        if (sessionId != _sessionId || _session is null)
        {
            return;
        }

        try
        {
            // When the run state requires it, the session is reread from the store without
            // reopening audio. Otherwise only the status, actions, speaker panels and overlaps are
            // refreshed from the cached session.
            if (CallView.NeedsReload(state))
            {
                await ReloadAsync(openAudio: false);
                ShowRunOutcome(state);
                return;
            }

            ShowDiarization(DiarizationStatusText.ForSession(_session, state, CultureInfo.CurrentUICulture));
            UpdateDiarizationActions();
            ShowSpeakerPanels(_session);
            await RefreshOverlapsAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: разметка не отображена", _sessionId);
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try
        {
            await Navigation.PopAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Возврат из протокола не выполнен");
        }
    }

    private async void OnNoticeOpenRequested(long sessionId)
    {
        try
        {
            // This page is popped first, then OpenRequested is raised, so the subscriber opens the
            // other call with this page already closed.
            await Navigation.PopAsync();
            OpenRequested?.Invoke(sessionId);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Переход из протокола к другому созвону не выполнен");
        }

    }

    private async void OnUpdateDetailsRequested()
    {
        try
        {
            var page = new SettingsPage(_services);
            // The settings page's open requests are routed through the same handler, so they also
            // surface as this page's OpenRequested.
            page.OpenRequested += OnNoticeOpenRequested;
            await Navigation.PushAsync(page);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: «Настройки» не открыты", _sessionId);
        }
    }

    private void OnRenameClicked(object? sender, EventArgs e)
    {
        // The editor is prefilled with the stored summary title, or left empty if no session has
        // loaded yet.
        RenameBox.Text = _session?.Summary.Title ?? string.Empty;
        RenameErrorLabel.IsVisible = false;
        SetRenameEditing(true);
        RenameBox.Focus();
    }

    private void OnTitleTapped(object? sender, TappedEventArgs e) => OnRenameClicked(sender, e);

    private void OnRenameCancelClicked(object? sender, EventArgs e) => SetRenameEditing(false);

    /// <summary>
    /// The title row and the inline editor are shown alternately, never together.
    /// </summary>
    private void SetRenameEditing(bool editing)
    {
        RenameEditor.IsVisible = editing;
        TitleRow.IsVisible = !editing;
        if (!editing)
        {
            RenameErrorLabel.IsVisible = false;
            // When editing ends, the error is hidden and TryShowOfferAsync is called with no
            // delay, as after the first load.
            TryShowOfferAsync(TimeSpan.Zero);
        }
    }

    private void ShowRenameError(string text)
    {
        RenameErrorLabel.Text = text;
        RenameErrorLabel.IsVisible = true;
    }

}
