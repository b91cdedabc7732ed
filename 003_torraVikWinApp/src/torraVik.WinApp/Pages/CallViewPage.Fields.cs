/*
 * Holds the call protocol page's services, per-call state and code-built controls, and handles the
 * notice bar, export, deletion, diarization retry, skip and redo, and the rename button.
 * `_session` and `_isRetranscribing` act as shared guards: export, delete and redo do nothing
 * while the session isn't loaded, and export and delete also stay off during retranscription. Each
 * handler takes an `_activity` token or hides its own button before awaiting, then restores the
 * button state from current fields. Every notice goes through `ShowNotice`, whose generation
 * counter keeps a late auto-hide from closing a newer notice.
 */
using System.Globalization;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using torraVik.Core.Export;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Поля страницы протокола (службы, состояние, элементы, которые собирает InitializeComponent в коде),
/// уведомления, выгрузка, удаление, кнопки разметки и переименование созвона.
/// </summary>
public partial class CallViewPage : ContentPage
{
    // Информационное уведомление само скрывается через это время; предупреждение висит до замены.
    private static readonly TimeSpan InfoNoticeTime = TimeSpan.FromSeconds(6);

    // === Службы (из контейнера в конструкторе) ===
    private readonly IServiceProvider _services = null!;
    private readonly UpdateService _update = null!;
    private readonly AppStoreHost _store = null!;
    private readonly DiarizationController _diarization = null!;
    private readonly DiarizationRequests _requests = null!;
    private readonly OverlapController _overlaps = null!;
    private readonly OverlapModelState _model = null!;
    private readonly OverlapOffers _offers = null!;
    private readonly AppShutdown _shutdown = null!;
    private readonly CallDeletion _deletion = null!;
    private readonly CallExportFlow _export = null!;
    private readonly AppActivity _activity = null!;
    private readonly BackgroundDiarization _background = null!;
    private readonly RecordingController _recording = null!;
    /// <summary>
    /// Unlike the other services this one is nullable, so any use of it has to handle null.
    /// </summary>
    private readonly RetranscriptionController? _retranscription;
    private readonly AppNotices _notices = null!;
    private readonly Func<IPlaybackOutput> _createOutput = null!;
    private readonly TimeProvider _time = null!;
    private readonly ILoggerFactory _loggers = null!;
    private readonly ILogger<CallViewPage> _logger = null!;
    private readonly CurrentLineFollower _follower = null!;
    /// <summary>
    /// The call every action on the page targets; it also appears in every log line.
    /// </summary>
    private readonly long _sessionId;

    // === Жизненный цикл и данные созвона ===
    private bool _active;
    /// <summary>
    /// Set to false on successful deletion before the page is popped.
    /// </summary>
    private bool _loaded;
    private bool _opened;
    private bool _sessionGone;
    /// <summary>
    /// Stays null until the call is loaded; export, delete and redo return early while it is null.
    /// </summary>
    private StoredSession? _session;
    private ProtocolTranscript? _transcript;
    private CallAudioInfo? _audio;

    // === Правка реплики ===
    private RowEdit? _edit;
    /// <summary>
    /// `_edit` is passed to `ProtocolRow.From` only for the line being edited, so redrawing rows
    /// keeps the draft.
    /// </summary>
    private long? _editSequence;
    private long? _editVoiceMoment;
    private bool _lineBusy;

    // === Плеер созвона и волна ===
    private CallAudioPlayer? _player;
    private Action<PlaybackState>? _stateHandler;
    /// <summary>
    /// Checked after a failed deletion: if the pre-delete close left audio suspended, it is resumed
    /// and the call is reloaded with audio.
    /// </summary>
    private bool _audioSuspended;
    private bool _savedOpening;
    private IDispatcherTimer? _positionTimer;
    private IDispatcherTimer? _waveTimer;
    private CancellationTokenSource? _waveCancel;
    private WaveformTrack? _waveMe;
    private WaveformTrack? _waveThem;
    private long _waveStarted;

    // === Плеер второго (или отделённого первого) голоса ===
    private CallAudioPlayer? _voicePlayer;
    private Action<PlaybackState>? _voiceHandler;
    private IDispatcherTimer? _voiceTimer;
    private bool _playingFirstVoice;

    // === Прокрутка протокола ===
    private ListScrollWatcher? _scrollWatcher;
    private bool _watcherHooked;

    // === Панель участников ===
    private bool _speakerErrorShown;
    private bool _narrow;
    private bool _overlayOpen;
    private bool _speakersAvailable;
    private int _speakersTotal;
    private int _newVoicesCount;

    // === Спорные моменты и предложения ===
    private bool _offerShowing;
    private bool _overlapBusy;
    private bool _overlapsTabActive;
    private OverlapPanel? _overlapPanel;
    private int _overlapVersion;
    private OverlapQueueKind? _seenQueueKind;
    private long? _selectedMomentId;
    private long? _processingMomentId;
    private FirstRunPage? _modelWizard;

    // === Повторная транскрибация и уведомления ===
    private bool _isRetranscribing;
    /// <summary>
    /// Incremented by each `ShowNotice`. A delayed hide acts only if the number it captured is
    /// still current. Example: an info notice gets 3, a warning 2 s later gets 4; when the timer
    /// for 3 fires, 3 ≠ 4, so the warning stays.
    /// </summary>
    private int _noticeGeneration;
    /// <summary>
    /// Holds a path only while the current notice is a saved export; every `ShowNotice` clears it.
    /// </summary>
    private string? _noticeFolderPath;

    // === Элементы страницы: их создаёт InitializeComponent (CallViewPage.Layout.xaml.cs) ===
    private Label AudioInfoLabel = null!;
    private Label AudioInfoSeparator = null!;
    private Label AudioNotesLabel = null!;
    private Label AudioUnavailableLabel = null!;
    private Button Back10Button = null!;
    private Grid BodyGrid = null!;
    private Button DeleteButton = null!;
    private HorizontalStackLayout DiarizationButtons = null!;
    private Label DiarizationLabel = null!;
    private Label DiarizationNoteLabel = null!;
    private Button DiarizationRedoButton = null!;
    private Button DiarizationRetryButton = null!;
    private Button DiarizationSkipButton = null!;
    private Label EmptyLabel = null!;
    private Button ExportDocxButton = null!;
    private Button ExportMarkdownButton = null!;
    private Button Forward10Button = null!;
    private Border LossyBorder = null!;
    private Label LossyLabel = null!;
    private Grid MainColumn = null!;
    private Label MetaLabel = null!;
    private Label NewVoicesHeader = null!;
    private VerticalStackLayout NewVoicesLayout = null!;
    private Button NoticeActionButton = null!;
    private AppNoticeBar NoticeBar = null!;
    private Border NoticeBorder = null!;
    private Label NoticeLabel = null!;
    private Button OnlyMeAtMicButton = null!;
    private Label OverlapsEmptyLabel = null!;
    private Button OverlapsFindButton = null!;
    private Button OverlapsGetModelButton = null!;
    private AotCollectionView OverlapsList = null!;
    private Label OverlapsModelNoteLabel = null!;
    private Button OverlapsProcessAllButton = null!;
    private Label OverlapsStatusLabel = null!;
    private Button OverlapsStopButton = null!;
    private Label OverlapsSummaryLabel = null!;
    private Grid OverlapsTab = null!;
    private VerticalStackLayout ParticipantsLayout = null!;
    private Button PlayPauseButton = null!;
    private Border PlayerPanel = null!;
    private Label PlayerStatusLabel = null!;
    private Label PositionLabel = null!;
    private Entry RenameBox = null!;
    private Button RenameButton = null!;
    private Grid RenameEditor = null!;
    private Label RenameErrorLabel = null!;
    private Button RetranscribeButton = null!;
    private Button RetranscribeCancelButton = null!;
    private Label RetranscribeEtaLabel = null!;
    private ProgressBar RetranscribeProgressBar = null!;
    private Border RetranscribeProgressCard = null!;
    private Label RetranscribeStageLabel = null!;
    private Button ScrollToCurrentButton = null!;
    private Button SpeakersCloseButton = null!;
    private Border SpeakersPanel = null!;
    private ScrollView SpeakersScroll = null!;
    private Button SpeakersToggle = null!;
    private Grid SpeakersToggleBar = null!;
    private Button TabOverlapsButton = null!;
    private BoxView TabOverlapsIndicator = null!;
    private Button TabParticipantsButton = null!;
    private BoxView TabParticipantsIndicator = null!;
    private Label TitleLabel = null!;
    private FlexLayout TitleRow = null!;
    private AotCollectionView TranscriptList = null!;
    private UpdateBar UpdateBarControl = null!;
    private Border VoicePlayerPanel = null!;
    private Label VoicePlayerStatusLabel = null!;
    private Button VoiceStopButton = null!;
    private GraphicsView WaveformView = null!;

    // === Уведомление страницы ===

    /// <summary>Показывает строку уведомления над протоколом или скрывает её (<see langword="null"/>).</summary>
    /// <param name="text">Текст; <see langword="null"/> или пусто — скрыть.</param>
    /// <param name="info">Сведение, а не предупреждение: скрывается само через <see cref="InfoNoticeTime"/>.</param>
    private void ShowNotice(string? text, bool info = false)
    {
        // The counter goes up even when hiding, so an info notice's pending auto-hide is cancelled
        // by any later call.
        var generation = ++_noticeGeneration;
        // Reset the folder action first so a new notice never keeps the previous export's button
        // or path.
        _noticeFolderPath = null;
        NoticeActionButton.IsVisible = false;
        NoticeLabel.Text = text ?? string.Empty;
        // Null and the empty string both hide the bar.
        NoticeBorder.IsVisible = !string.IsNullOrEmpty(text);
        if (!NoticeBorder.IsVisible)
        {
            return;
        }

        // Only visible notices are announced to the screen reader.
        SemanticScreenReader.Announce(text);
        if (info)
        {
            // Not awaited: `HideNoticeLaterAsync` catches and logs its own failures, so the caller
            // returns immediately.
            _ = HideNoticeLaterAsync(generation);
        }
    }

    /// <summary>Уведомление об итоге выгрузки; у сохранённого файла — кнопка «Показать в папке».</summary>
    private void ShowExportNotice(ExportOutcome outcome)
    {
        // `ExportNotices.Text` may return null; `ShowNotice` then hides the bar and the folder
        // button below is not set.
        var text = ExportNotices.Text(outcome, CultureInfo.CurrentUICulture);
        ShowNotice(text, info: false);
        // This runs after `ShowNotice` because `ShowNotice` resets the button and path. The button
        // appears only for a saved file with a known path.
        if (text is not null && outcome.Status == ExportStatus.Saved && outcome.Path is { } path)
        {
            _noticeFolderPath = path;
            NoticeActionButton.Text = AppResources.Export_ShowInFolder;
            NoticeActionButton.IsVisible = true;
        }
    }

    private async Task HideNoticeLaterAsync(int generation)
    {
        try
        {
            // The delay runs on the injected `TimeProvider`, so the six-second wait follows
            // whatever clock the page was given.
            await Task.Delay(InfoNoticeTime, _time);
            // Hide only if no newer notice was shown during the wait.
            if (generation == _noticeGeneration)
            {
                NoticeBorder.IsVisible = false;
            }
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged.
            _logger.LogWarning("Протокол сессии #{SessionId}: уведомление не скрыто ({ErrorType})",
                _sessionId, exception.GetType().Name);
        }
    }

    /// <summary>Кнопка уведомления: показывает выгруженный файл в проводнике.</summary>
    private void OnNoticeActionClicked(object? sender, EventArgs e)
    {
        // The path is set only while the bar shows a saved-export notice; otherwise the click does
        // nothing.
        if (_noticeFolderPath is { } path)
        {
            ExplorerLauncher.ShowInFolder(path, _logger);
        }
    }

    /// <summary>Подтверждение действия в окне с двумя кнопками.</summary>
    private Task<bool> ConfirmAsync(string title, string body, string confirmText, string cancelText) =>
        ConfirmCollapseMicAsync(title, body, confirmText, cancelText);

    // === Строки протокола ===

    /// <summary>Строка протокола; у открытой правки — вместе с черновиком.</summary>
    private ProtocolRow MakeRow(ProtocolLine line, CultureInfo culture) =>
        ProtocolRow.From(line, culture, IsEditedLine(line) ? _edit : null);

    /// <summary>Перерисовывает строки из текущего протокола, не закрывая открытую правку.</summary>
    private void RefreshRowsPreservingState()
    {
        // With no transcript loaded there are no rows to redraw.
        if (_transcript is { } transcript)
        {
            ApplyRows(transcript, CultureInfo.CurrentUICulture);
        }
    }

    /// <summary>Сбой записи строки, не относящийся к хранилищу: в журнал и неброское сообщение.</summary>
    private Task<bool> HandleLineWriteExceptionAsync(Exception error)
    {
        // Logged with the full exception, but the user sees only the generic "unexpected" store
        // message.
        _logger.LogError(error, "Протокол сессии #{SessionId}: запись строки завершилась ошибкой", _sessionId);
        ShowNotice(EditMessages.StoreError(StoreErrorCode.Unexpected, CultureInfo.CurrentUICulture), info: false);
        // Rows are redrawn from the transcript in memory. The open edit is kept through `MakeRow`.
        RefreshRowsPreservingState();
        // False tells the caller the line was not written.
        return Task.FromResult(false);
    }

    /// <summary>Сохраняет открытую правку (реплики или второго голоса).</summary>
    private Task<bool> SaveEditAsync() => SaveUtteranceEditAsync();

    /// <summary>Записывает имя говорящего; возвращает текст ошибки или <see langword="null"/>.</summary>
    private Task<string?> WriteSpeakerNameAsync(long speakerId, string? name) =>
        SaveSpeakerNameAsync(speakerId, name);

    /// <summary>Кнопка «К текущей реплике» видна, когда протокол не следует за звучащей репликой.</summary>
    private void UpdateJumpButton()
    {
        // Both conditions are needed: with no current index there is no line to jump to, even if
        // the follower has stopped following.
        ScrollToCurrentButton.IsVisible = _follower.ShowJumpButton && _transcript?.CurrentIndex is not null;
    }

    // === Голоса спорных моментов ===

    /// <summary>«Прослушать» первого голоса из строки спорного момента.</summary>
    private Task PlayFirstVoiceAsync(OverlapRowItem item) => ListenOverlapAsync(item);

    /// <summary>«Обработать заново» из меню спорного момента.</summary>
    private Task ReprocessAsync(long momentId) => ReprocessMomentAsync(momentId);

    /// <summary>Тик плеера голоса: закрывает доигравший плеер и обновляет позицию.</summary>
    private void UpdateVoiceTick()
    {
        // With no voice player the timer stops itself, so a stale tick doesn't keep running.
        if (_voicePlayer is not { } player)
        {
            _voiceTimer?.Stop();
            return;
        }

        // State is checked on each tick as well as through the state handler; `UpdateVoiceStatus`
        // then refreshes the label.
        OnVoiceStateChanged(player);
        UpdateVoiceStatus();
    }

    // === Выгрузка ===

    private async void OnExportMarkdownClicked(object? sender, EventArgs e) => await ExportAsync(ExportFormat.Markdown);

    /// <summary>
    /// The async void handlers rely on `ExportAsync` catching its own failures.
    /// </summary>
    private async void OnExportDocxClicked(object? sender, EventArgs e) => await ExportAsync(ExportFormat.Docx);

    private async Task ExportAsync(ExportFormat format)
    {
        // No export without a loaded call or during retranscription.
        if (_session is null || _isRetranscribing)
        {
            return;
        }

        // Both formats are disabled together so only one export runs at a time. The activity token
        // is disposed in finally.
        ExportMarkdownButton.IsEnabled = false;
        ExportDocxButton.IsEnabled = false;
        var busy = _activity.Begin(ActivityKind.Export);
        try
        {
            // Given `CancellationToken.None`, so the export is never cancelled from this page.
            var outcome = await _export.RunAsync(_sessionId, format, CancellationToken.None);
            _logger.LogInformation("Протокол сессии #{SessionId}: выгрузка {Format} — {Status}",
                _sessionId, format, outcome.Status);
            // The call was deleted elsewhere, so the page leaves instead of showing a notice.
            if (outcome.Status == ExportStatus.SessionGone)
            {
                await LeaveAsync(CallDeleteResult.AlreadyGone);
                return;
            }

            ShowExportNotice(outcome);
        }
        catch (Exception exception)
        {
            // Unexpected failures are only logged; the notice bar keeps whatever it showed before.
            _logger.LogError(exception, "Протокол сессии #{SessionId}: выгрузка завершилась ошибкой", _sessionId);
        }
        finally
        {
            busy.Dispose();
            // Re-enabled unless retranscription started while the export ran.
            ExportMarkdownButton.IsEnabled = !_isRetranscribing;
            ExportDocxButton.IsEnabled = !_isRetranscribing;
        }
    }

    // === Удаление ===

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Deletion is refused while the call is still recording or being retranscribed.
        if (_session is not { } session || session.Summary.IsRecordingNow || _isRetranscribing)
        {
            return;
        }

        DeleteButton.IsEnabled = false;
        var busy = _activity.Begin(ActivityKind.Deletion);
        try
        {
            // Плеер и волна отпускают файлы записи до удаления.
            var outcome = await CallDeleteFlow.RunAsync(
                this, _deletion, _sessionId, _title, () => CloseAudioAsync(beforeDelete: true));
            // A null outcome returns without logging; finally still releases the activity token
            // and recomputes the button.
            if (outcome is not { } result)
            {
                return;
            }

            _logger.LogInformation("Протокол сессии #{SessionId}: удаление — {Result}", _sessionId, result);
            // All three results mean the call no longer exists. `_active` is cleared before
            // `PopAsync`, and `Deleted` is raised only after the page is gone.
            if (result is CallDeleteResult.Deleted or CallDeleteResult.AlreadyGone or CallDeleteResult.NotFound)
            {
                _active = false;
                await Navigation.PopAsync();
                Deleted?.Invoke(result);
                return;
            }

            // Any other result leaves the call in place. The player and wave were closed for
            // deletion, so they are resumed and the call is reloaded with audio.
            ShowNotice(CallDeletion.NoticeText(result), info: false);
            if (_audioSuspended)
            {
                ResumeAudio();
                await ReloadAsync(openAudio: true);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: удаление завершилось ошибкой", _sessionId);
        }
        finally
        {
            busy.Dispose();
            // Re-enabled only if a call is loaded, not recording and not retranscribing.
            DeleteButton.IsEnabled = _session is { Summary.IsRecordingNow: false } && !_isRetranscribing;
        }
    }

    // === Разметка говорящих: повтор, пропуск, разметка заново ===

    /// <summary>Кнопки «Повторить»/«Пропустить» у разметки, которая не удалась или ждёт своей очереди.</summary>
    private void UpdateDiarizationActions()
    {
        var session = _session;
        var run = _diarization.GetState(_sessionId);
        // A run that is starting or running hides the retry and skip buttons even if the stored
        // state is Pending or Failed.
        var running = run.Kind is DiarizationRunKind.Starting or DiarizationRunKind.Running;
        var state = session?.Diarization?.State;
        // Example: the stored state is Failed, recording has ended and the run kind is neither
        // Starting nor Running, so the retry and skip buttons appear.
        var waiting = session is { Summary.IsRecordingNow: false }
                      && !running
                      && state is DiarizationState.Pending or DiarizationState.Failed;
        // Picks the note text only: exhausted attempts say so; otherwise the working-audio note is
        // shown.
        var exhausted = session is not null && _background.AttemptsExhausted(session.Summary.Uid);

        DiarizationRetryButton.IsVisible = waiting;
        DiarizationSkipButton.IsVisible = waiting;
        DiarizationButtons.IsVisible = waiting;
        var culture = CultureInfo.CurrentUICulture;
        // No note when not waiting, which also hides the label.
        var note = !waiting
            ? null
            : exhausted
                ? UiText.Get("Diarization_AttemptsExhausted", culture)
                : UiText.Get("Diarization_WorkingAudio", culture);
        DiarizationNoteLabel.Text = note ?? string.Empty;
        DiarizationNoteLabel.IsVisible = note is not null;
        // Called after the diarization buttons change state; the participants panel visibility is
        // refreshed.
        UpdateSpeakersPanelVisibility();
    }

    /// <summary>«Разметить заново» видна, когда новая разметка может начаться сейчас.</summary>
    private void UpdateRedoButton()
    {
        var session = _session;
        // Requires a loaded call; `RedoDiarization.CanRedo` decides from the call, the audio info
        // and the current run state.
        DiarizationRedoButton.IsVisible = session is not null
                                          && RedoDiarization.CanRedo(session, _audio, _diarization.GetState(_sessionId));
        UpdateSpeakersPanelVisibility();
    }

    /// <summary>Итог разметки заново (что изменилось, что прервалось) — уведомлением.</summary>
    private void ShowRedoOutcome(DiarizationRunState state)
    {
        // A null text means nothing to report, so no notice is shown.
        var text = RedoDiarization.OutcomeText(state, CultureInfo.CurrentUICulture, _session);
        if (text is not null)
        {
            ShowNotice(text, info: true);
        }
    }

    private async void OnDiarizationRetryClicked(object? sender, EventArgs e)
    {
        try
        {
            // Hidden at once so a second click can't queue twice; `UpdateDiarizationActions` then
            // recomputes from the new state.
            DiarizationButtons.IsVisible = false;
            _diarization.Enqueue(_sessionId, DiarizationRequestKind.Repair);
            _logger.LogInformation("Протокол сессии #{SessionId}: разметка поставлена повторно", _sessionId);
            UpdateDiarizationActions();
            // The spotted moments list is refreshed after the request is queued.
            await RefreshOverlapsAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: «Повторить» разметку не выполнено", _sessionId);
        }
    }

    private async void OnDiarizationSkipClicked(object? sender, EventArgs e)
    {
        // Without an open store nothing can be discarded, so the click is ignored.
        if (_store.Store is not { } store)
        {
            return;
        }

        try
        {
            DiarizationButtons.IsVisible = false;
            // The running diarization is cancelled before its audio is discarded.
            await _diarization.CancelAsync(_sessionId);
            // The returned byte count is logged and shown in the notice.
            var bytes = await store.DiscardDiarizationAudioAsync(_sessionId, CancellationToken.None);
            _logger.LogInformation("Протокол сессии #{SessionId}: разметка пропущена, освобождено {Bytes} байт",
                _sessionId, bytes);
            // Reloaded without reopening audio; `Changed` then lets other views refresh this call.
            await ReloadAsync(openAudio: false);
            ShowNotice(DiarizationActions.SkippedText(bytes, CultureInfo.CurrentUICulture), info: true);
            Changed?.Invoke(_sessionId);
        }
        catch (SessionStoreException exception)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: пропуск разметки не записан ({Code})",
                _sessionId, exception.Code);
            // The call disappeared, so the page leaves as after an outside deletion.
            if (exception.Code == StoreErrorCode.SessionNotFound)
            {
                await LeaveAsync(CallDeleteResult.AlreadyGone);
                return;
            }

            // For other store errors the buttons, hidden above, are recomputed so the user can try
            // again.
            ShowNotice(EditMessages.StoreError(exception.Code, CultureInfo.CurrentUICulture), info: false);
            UpdateDiarizationActions();
        }
        catch (Exception exception)
        {
            // Unexpected failures are only logged, and the buttons stay hidden until the next
            // update.
            _logger.LogError(exception, "Протокол сессии #{SessionId}: «Пропустить» разметку не выполнено", _sessionId);
        }
    }

    private async void OnDiarizationRedoClicked(object? sender, EventArgs e)
    {
        // Any open line edit must be resolved first; if `ResolveOpenEditAsync` returns false, redo
        // is abandoned.
        if (_session is not { } session || !await ResolveOpenEditAsync())
        {
            return;
        }

        try
        {
            var culture = CultureInfo.CurrentUICulture;
            var view = RedoDiarization.Dialog(session, culture, _model.IsReady, _model.Bytes, _audio);
            // The popup height is capped from the page height; the file picker service may be
            // absent.
            var popup = new RedoDialogPopup(view, DialogBody.MaxHeightFor(Height), _services.GetService<IFilePickers>());
            var result = await this.ShowPopupAsync<bool>(popup);
            // Continues only on an explicit true result; tapping outside or any other result
            // cancels.
            if (result is not { WasDismissedByTappingOutsideOfPopup: false, Result: true })
            {
                return;
            }

            // The microphone speakers are collapsed into "Me" before redo is requested, and only
            // when the store is open.
            if (popup.CollapseMicRequested && _store.Store is { } store)
            {
                await SpeakerActions.CollapseMicToMeAsync(store, _sessionId, CancellationToken.None);
            }

            // Hidden before the request; on failure the catch recomputes it with
            // `UpdateRedoButton`.
            DiarizationRedoButton.IsVisible = false;
            await _requests.RedoAsync(
                _sessionId,
                popup.SelectedSpeakers,
                popup.SelectedSpeakerNames,
                popup.ProcessOverlaps,
                popup.SelectedChannelTarget);
            _logger.LogInformation("Протокол сессии #{SessionId}: разметка заново поставлена ({Channel})",
                _sessionId, popup.SelectedChannelTarget);
            UpdateDiarizationActions();
            await RefreshOverlapsAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Протокол сессии #{SessionId}: «Разметить заново» не выполнено", _sessionId);
            UpdateRedoButton();
        }
    }

    // === Переименование созвона ===

    /// <summary>Кнопка «Сохранить» встроенного редактора названия — то же, что Enter в поле.</summary>
    private void OnRenameSaveClicked(object? sender, EventArgs e) => OnRenameEditorCompleted(sender, e);
}
