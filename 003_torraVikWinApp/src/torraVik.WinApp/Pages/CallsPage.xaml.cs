/*
 * Runs the calls list page. It turns taps, card menus, search text, the participant picker and the
 * record button into calls on helper objects such as the store host, the deletion and
 * recording-start flows and the debouncer, then pushes pages or shows notices. Every way of
 * opening a call goes through OpenCallAsync, which wires the view page's Deleted, Changed and
 * OpenRequested events back into list reloads, card refreshes and participant refreshes. Search
 * text and participant changes both end in ApplyQueryAsync, and nothing runs until _started is
 * set. Counters drop stale name reads and ignore picker events caused by the page's own rebuilds.
 */
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;

namespace torraVik.WinApp.Pages;

/// <summary>"Поиск и список созвонов". Вся бизнес-логика — в Logic, здесь только
/// подписка на события и отображение.</summary>
public partial class CallsPage : ContentPage, IRecordingStartUi
{
    const int LoadMoreThreshold = 6;

    readonly IServiceProvider _services;
    readonly AppStartup _startup;
    readonly AppStoreHost _store;
    readonly ModelsState _models;
    readonly SettingsService _settings;
    readonly FirstRunDevOptions _devOptions;
    readonly DiarizationController _diarization;
    readonly RecordingController _recording;
    readonly CallDeletion _deletion;
    readonly AppNotices _notices;
    readonly UpdateService _update;
    readonly TimeProvider _timeProvider;
    readonly ILogger<CallsPage> _logger;

    readonly CallsListState _list;
    readonly QueryDebouncer _debounce;
    bool _started;            // старт выполнен; поисковые события до этого просто ждут
    bool _loadingMore;
    bool _modelsStepShown;
    CancellationTokenSource? _listCancel;   // отменяет устаревшую страницу при пересборке

    // Снимок варианта написания для строки «Участник». Не из БД на каждую страницу:
    // список пересобирается часто, а набор имён меняется редко. null — фильтра нет.
    ParticipantOption? _participant;
    /// <summary>
    /// Incremented on each RefreshParticipantsAsync; a read finishing under an older number is
    /// dropped. Example: reads 1 and 2 overlap, read 1 finishes last, sees 2 and returns.
    /// </summary>
    int _participantsVersion;
    int _participantsSuppressed;   // вложенная глубина: не отвечать на свои же перестройки
    PeriodChoice _period;

    SupportService? _support;
    bool _hasSavedSessions;
    int _supportGeneration;
    int _sessionsQuery;

    /// <summary>
    /// An exception escaping an async void handler cannot be awaited by the caller, so it is logged
    /// here.
    /// </summary>
    async void OnModelsBannerClicked(object? sender, EventArgs e)
    { try { await OpenModelsPageAsync(); } catch (Exception ex) { _logger.LogError(ex, "Страница моделей не открыта"); } }

    Task OpenModelsPageAsync()
        => OpenFirstRunAsync(FirstRunMode.ModelsOnly);

    /// Открытую полноэкранную страницу нельзя заменить второй копией на том же маршруте.
    Task OpenFirstRunAsync(FirstRunMode mode)
    {
        // If the wizard page is already on top, nothing is pushed, so repeated banner clicks or
        // the models step cannot stack a second copy.
        if (Navigation.NavigationStack.LastOrDefault() is FirstRunPage) return Task.CompletedTask;
        return Navigation.PushAsync(new FirstRunPage(_services, mode));
    }

    /// Шаг «Моделей нет» мастера: разовый показ при открытии созвонов. FirstRunGate.
    async void TryOpenModelsStep()
    {
        try
        {
            // Skipped while exiting, while another page covers this one (stack deeper than the
            // root), or before start.
            if (ExitStarted || Navigation.NavigationStack.Count > 1 || !_started) return;
            if (!FirstRunGate.ShouldOpenModelsStep(
                    _settings.Current, _models.Status, _devOptions.SkipFirstRun, _modelsStepShown)) return;
            // The flag is set before the await, so a second call during the push cannot open the
            // step again for this page instance.
            _modelsStepShown = true;
            await OpenFirstRunAsync(FirstRunMode.ModelsOnly);
        }
        catch (Exception ex) { _logger.LogError(ex, "Шаг моделей мастера не открыт"); }
    }

    async void OnSettingsClicked(object? sender, EventArgs e)
    {
        try
        {
            var settingsPage = new SettingsPage(_services);
            // Calls requested from settings take the same path as a tap, including the
            // deleted-call check.
            settingsPage.OpenRequested += requestedId => _ = OpenCallAsync(requestedId);
            await Navigation.PushAsync(settingsPage);
        }
        catch (Exception ex) { _logger.LogError(ex, "«Настройки» не открыты"); }
    }

    void OnSettingsResetDismissClicked(object? sender, EventArgs e)
        => SettingsResetBorder.IsVisible = false;

    async void OnStoreRetryClicked(object? sender, EventArgs e)
    {
        try { await _store.RetryAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Повторное открытие хранилища не удалось"); }
    }

    async void OnCardTapped(object? sender, TappedEventArgs e)
    {
        // Card, search-group and search-hit taps all resolve to a SessionId from the tapped
        // element's BindingContext.
        if (sender is BindableObject { BindingContext: CallCardItem item })
            await OpenCallAsync(item.SessionId);
    }

    async void OnSearchGroupTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: SearchGroup g })
            await OpenCallAsync(g.SessionId);
    }

    async void OnSearchHitTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: SearchHitView h })
            await OpenCallAsync(h.SessionId);
    }

    async void OnCardMenuClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: CallCardItem item }) return;
        try
        {
            var popup = new CardMenuPopup(item.CanDelete);
            var result = await this.ShowPopupAsync<int>(popup);
            // Returns on a null result or a tap outside the popup. The pattern matches only a
            // non-null result whose dismiss flag is false.
            if (result is not { WasDismissedByTappingOutsideOfPopup: false }) return;
            // The popup's int is cast to the enum; unknown values reach default and do nothing.
            switch ((CardMenuChoice)result.Result)
            {
                case CardMenuChoice.Open:   await OpenCallAsync(item.SessionId); break;
                case CardMenuChoice.Delete: await DeleteCallAsync(item); break;
                default: break;
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "Меню карточки завершилось с ошибкой"); }
    }

    /// Открывает просмотр. Удалённый созвон — сообщение и перезагрузка списка.
    async Task OpenCallAsync(long sessionId, bool lossy = false)
    {
        // The store is read once. When it is not open, the method returns without a notice.
        var store = _store.Store;
        if (store is null) return;
        try
        {
            var session = await store.GetSessionAsync(sessionId);
            // The session was removed between listing and tapping: the page shows a notice and
            // reloads so the stale card goes away.
            if (session is null)
            {
                ShowNotice(AppResources.Calls_Notice_Deleted);
                await ReloadListAsync();
                return;
            }
            var page = new CallViewPage(_services, sessionId, lossy);
            page.Deleted += OnCallDeletedInView;
            // Changed refreshes only that card and re-reads speaker names for the picker; both
            // tasks are fire-and-forget.
            page.Changed += changedId =>
            {
                _ = RefreshCardAsync(changedId);
                _ = RefreshParticipantsAsync();
            };
            page.OpenRequested += requestedId => _ = OpenCallAsync(requestedId);
            await Navigation.PushAsync(page);
        }
        catch (SessionStoreException ex)
        {
            // Store errors are logged as a warning with their code only, without the exception
            // object.
            _logger.LogWarning("Созвон #{SessionId} не открыт: {Code}", sessionId, ex.Code);
        }
        catch (Exception ex) { _logger.LogError(ex, "Созвон #{SessionId} не открыт", sessionId); }
    }

    async void OnCallDeletedInView(CallDeleteResult outcome)
    {
        try
        {
            ShowNotice(CallDeletion.NoticeText(outcome));
            await ReloadListAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "Список после удаления из просмотра не обновлён"); }
    }

    // ---- удаление ----

    async Task DeleteCallAsync(CallCardItem item)
    {
        // The deletion activity is disposed in finally even if the flow throws; `?.` allows Begin
        // to return null.
        var busy = _services.GetRequiredService<AppActivity>().Begin(Services.ActivityKind.Deletion);
        try
        {
            var outcome = await CallDeleteFlow.RunAsync(this, _deletion, item.SessionId, item.Title);
            // A null outcome ends the method with no notice and no reload.
            if (outcome is not { } result) return;
            ShowNotice(CallDeletion.NoticeText(result));
            // NotFound also reloads because the card is stale. Other outcomes keep the current
            // list.
            if (result is CallDeleteResult.Deleted or CallDeleteResult.NotFound)
                await ReloadListAsync();
        }
        finally
        {
            busy?.Dispose();
        }
    }

    // ---- фильтр «Участник» ----

    IReadOnlyList<string>? ParticipantVariants => _participant?.Variants;

    async Task RefreshParticipantsAsync()
    {
        var store = _store.Store;
        if (store is null) return;
        var version = ++_participantsVersion;
        try
        {
            // No token is passed; the version check below discards late results instead.
            var names = await store.ListSpeakerNamesAsync(CancellationToken.None);
            if (version != _participantsVersion || ExitStarted) return;
            ApplyParticipants(ParticipantFilter.Options(names, CultureInfo.CurrentUICulture));
        }
        catch (Exception ex) when (ex is SessionStoreException or ObjectDisposedException)
        {
            _logger.LogWarning("Фильтр «Участник»: имена не прочитаны ({ErrorType})", ex.GetType().Name);
        }
    }

    void ApplyParticipants(IReadOnlyList<ParticipantOption> options)
    {
        var previous = _participant;
        // A null result means the previously chosen participant has no matching option any more.
        var reselected = previous is null ? null : ParticipantFilter.Reselect(previous, options);
        var gone = previous is not null && reselected is null;
        // `&&` binds tighter than `||`: the change counts when the choice is gone, or when it
        // survived with a different ordinal list of spellings.
        var variantsChanged = gone || reselected is not null
            && !reselected.Variants.SequenceEqual(previous!.Variants, StringComparer.Ordinal);
        // Titles are compared with the previous options, so the picker is rebuilt only when its
        // visible entries change.
        var titlesChanged = !options.Select(option => option.Title)
            .SequenceEqual(_participantOptions.Select(option => option.Title), StringComparer.Ordinal);
        _participantOptions = options;
        _participant = reselected;
        // The picker is rebuilt when the titles change or the choice vanished. It is not rebuilt
        // when only spellings change.
        if (titlesChanged | gone)
        {
            // Assigning ItemsSource and SelectedIndex raises selection events. The counter makes
            // OnParticipantChanged ignore them, and finally restores it even if an assignment
            // throws.
            _participantsSuppressed++;
            try
            {
                ParticipantPicker.ItemsSource = options.Select(option => option.Title).ToList();
                // With no surviving choice, the picker falls back to index 0.
                ParticipantPicker.SelectedIndex = reselected is null ? 0 : IndexOfOption(options, reselected);
            }
            finally
            {
                _participantsSuppressed--;
            }
        }
        // The picker is enabled only with more than one option; otherwise the hint text explains
        // why it is disabled.
        var hasChoice = options.Count > 1;
        ParticipantPicker.IsEnabled = hasChoice;
        var hint = hasChoice ? null : UiText.Get("Calls_Participant_Hint");
        ToolTipProperties.SetText(ParticipantPicker, hint ?? string.Empty);
        SemanticProperties.SetHint(ParticipantPicker, hint ?? string.Empty);
        if (gone) ShowNotice(AppResources.Calls_Participant_Gone);
        // The query is rerun only when the active filter's spellings changed and the page has
        // started. Title-only changes do not rerun it.
        if (variantsChanged && _started)
        {
            _logger.LogInformation("Фильтр «Участник»: {Reason}",
                gone ? "участника больше нет, сброшен" : "написания имени изменились");
            _ = ApplyQueryAsync(immediately: true);
        }
    }

    /// <summary>
    /// Matches by reference, so it finds the option only if that exact instance is in the list;
    /// otherwise it returns 0.
    /// </summary>
    static int IndexOfOption(IReadOnlyList<ParticipantOption> options, ParticipantOption option)
    {
        for (var i = 0; i < options.Count; i++)
            if (ReferenceEquals(options[i], option)) return i;
        return 0;
    }

    void OnParticipantChanged(object? sender, EventArgs e)
    {
        var index = ParticipantPicker.SelectedIndex;
        // Ignores events from the page's own rebuilds and indices outside the list, such as -1
        // when the picker has no selection.
        if (_participantsSuppressed > 0 || index < 0 || index >= _participantOptions.Count) return;
        var chosen = _participantOptions[index];
        // An option without Variants means no filter, stored as null.
        var chosenVariants = chosen.Variants is null ? null : chosen;
        // Returns when the selection is equivalent: both null, or the same spellings compared
        // ordinally. Re-picking the same participant therefore does not rerun the query.
        if (chosenVariants is null ? _participant is null
            : _participant is not null && chosenVariants.Variants.SequenceEqual(_participant.Variants, StringComparer.Ordinal))
            return;
        _participant = chosenVariants;
        if (_started) _ = ApplyQueryAsync(immediately: true);
    }

    /// Нет модели → её экран. Модели есть — поток старта записи.
    async void OnStartRecordingClicked(object? sender, EventArgs e)
    {
        if (ExitStarted) return;
        // The button is disabled for the whole operation. The finally calls UpdateChrome on every
        // path, including the early return to the models page.
        StartRecordingButton.IsEnabled = false;
        try
        {
            if (_models.Status == ModelsStatus.Missing) { await OpenModelsPageAsync(); return; }
            // Any open recording window is closed before the flow runs. The flow calls back
            // through IRecordingStartUi for consent and to open a new window.
            CloseRecordingWindow();
            var start = await _services.GetRequiredService<RecordingStartFlow>()
                .RunAsync(this, CancellationToken.None);
            await ShowStartResultAsync(start);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "«Начать запись» не выполнено");
        }
        finally
        {
            UpdateChrome();
        }
    }

    async Task ShowStartResultAsync(RecordingStartResult result)
    {
        // Outcomes not listed here, including success, need no action on this page.
        switch (result.Outcome)
        {
            case RecordingStartOutcome.ModelsMissing:
                CloseRecordingWindow();
                await OpenModelsPageAsync();
                break;
            case RecordingStartOutcome.FirstRunRequired:
                // A null RequiredMode becomes the enum's default value.
                await OpenFirstRunAsync(result.RequiredMode.GetValueOrDefault());
                break;
            case RecordingStartOutcome.StoreUnavailable:
            case RecordingStartOutcome.Failed:
                // The failure notice is shown only when no recording window is being tracked.
                if (_recordingWindows.Value is null)
                    ShowNotice(RecordingStatusText.StartFailed(result.Problem));
                break;
        }
    }

    Task<ConsentAnswer> IRecordingStartUi.ShowConsentAsync(ConsentContent content, CancellationToken closeToken)
        => ShowConsentAsync(content, closeToken);

    void IRecordingStartUi.OpenRecordingWindow() => OpenRecordingWindow();

    void OpenRecordingWindow()
    {
        // Keeps at most one tracked recording window by closing the previous one first.
        CloseRecordingWindow();
        var page = new RecordingWindow(_services);
        page.OpenCallRequested += OnRecordingOpenCallRequested;
        page.Destroying += OnRecordingWindowDestroying;
        _recordingWindows.Set(page);
        Application.Current!.OpenWindow(page);
    }

    void CloseRecordingWindow()
    {
        if (_recordingWindows.Value is { } page)
        {
            // The slot is cleared before CloseWindow. OnRecordingWindowDestroying later clears it
            // again with the same page.
            _recordingWindows.Clear(page);
            page.CloseWindow();
        }
    }

    void OnRecordingWindowDestroying(object? sender, EventArgs e)
    {
        if (sender is not RecordingWindow page) return;
        // Both handlers are detached so the closed window holds no references back to this page.
        page.OpenCallRequested -= OnRecordingOpenCallRequested;
        page.Destroying -= OnRecordingWindowDestroying;
        _recordingWindows.Clear(page);
    }

    async void OnRecordingOpenCallRequested(long sessionId, bool lossy)
    {
        try { await ShowSavedCallAsync(sessionId, lossy); }
        catch (Exception ex) { _logger.LogError(ex, "Созвон #{SessionId} после записи не открыт", sessionId); }
    }

    async Task ShowSavedCallAsync(long sessionId, bool lossy)
    {
        try
        {
            // Returns to the list first, so the saved call opens directly above it rather than
            // over settings or another call.
            await Navigation.PopToRootAsync();
            await OpenCallAsync(sessionId, lossy);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Просмотр сохранённого созвона #{SessionId} не открыт", sessionId);
        }
    }

    // ---- поиск по тексту ----

    void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The text is stored even before start, so the first query after start uses the latest
        // input.
        _query = e.NewTextValue ?? string.Empty;
        if (!_started) return;
        _ = ApplyQueryAsync(immediately: false);
    }

    async Task ApplyQueryAsync(bool immediately)
    {
        try
        {
            // A blank query cancels any pending debounced search, hides the search results and
            // reloads the plain list.
            if (string.IsNullOrWhiteSpace(_query))
            { _debounce.Cancel(); HideSearch(); await ReloadListAsync(); return; }
            // The picker uses the immediate path: the pending debounce is cancelled and the search
            // runs at once without cancellation.
            if (immediately)
            { _debounce.Cancel(); await RunSearchAsync(_query, CancellationToken.None); return; }
            // Typed text goes through the debouncer. The lambda reads _query when it runs, so the
            // search uses the latest text.
            await _debounce.SubmitAsync(token => RunSearchAsync(_query, token));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Поиск не выполнен");
        }
    }
}
