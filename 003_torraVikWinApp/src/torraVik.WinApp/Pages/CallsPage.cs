/*
 * Shows saved calls grouped in a list and keeps that list in step with store, recording and
 * diarization events. The first OnAppearing subscribes to controller events and runs startup, then
 * loads the first list page, participants and support state. Later appearances only refresh
 * participants and support. ReloadListAsync rebuilds the list from page one, while scrolling near
 * the end pulls further pages through CallsListState. In both cases SyncGroups appends only
 * missing groups and cards to the bound collection. UpdateChrome derives the visibility of buttons
 * and labels from the store status and recording phase.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

public partial class CallsPage : ContentPage, IRecordingStartUi
{
  /// <summary>Варианты заголовков для сравнения: порядок один, с фильтром «Говорившие» не расходится.</summary>
  private IReadOnlyList<ParticipantOption> _participantOptions = [];
  private readonly LatestInstance<RecordingWindow> _recordingWindows = new();
  /// <summary>
  /// Bound to CallList once in the constructor; later loads change its contents rather than
  /// replacing the source.
  /// </summary>
  private readonly ObservableCollection<CardGroup> _groups = new();
  /// <summary>
  /// While this holds non-whitespace text, scrolling does not load further list pages.
  /// </summary>
  private string _query = string.Empty;

  public CallsPage(IServiceProvider services)
  {
    ArgumentNullException.ThrowIfNull(services);
    InitializeComponent();

    _services = services;
    _startup = services.GetRequiredService<AppStartup>();
    _store = services.GetRequiredService<AppStoreHost>();
    _models = services.GetRequiredService<ModelsState>();
    _settings = services.GetRequiredService<SettingsService>();
    _devOptions = services.GetRequiredService<FirstRunDevOptions>();
    _diarization = services.GetRequiredService<DiarizationController>();
    _recording = services.GetRequiredService<RecordingController>();
    _deletion = services.GetRequiredService<CallDeletion>();
    _notices = services.GetRequiredService<AppNotices>();
    _update = services.GetRequiredService<UpdateService>();
    _timeProvider = services.GetRequiredService<TimeProvider>();
    _logger = services.GetRequiredService<ILogger<CallsPage>>();
    _list = new CallsListState(_timeProvider);
    // Query input is debounced by 300 ms, measured with the same time provider as the list.
    _debounce = new QueryDebouncer(_timeProvider, TimeSpan.FromMilliseconds(300));

    PeriodPicker.ItemsSource = new[]
    {
      AppResources.Calls_Period_AllTime, AppResources.Calls_Period_Today, AppResources.Calls_Period_Week,
      AppResources.Calls_Period_Month, AppResources.Calls_Period_Year,
    };
    // Index 0 selects the first entry, the all-time period.
    PeriodPicker.SelectedIndex = 0;
    // Participant options start from an empty list and are filled in later by
    // RefreshParticipantsAsync.
    ApplyParticipants(ParticipantFilter.Options([], CultureInfo.CurrentUICulture));

    CallList.ItemsSource = _groups;
    NoticeBar.OpenRequested += id => OpenCallAsync(id, false);
    UpdateBarControl.DetailsRequested += () => OnSettingsClicked(null, EventArgs.Empty);
    MultipleMicSpeakersSwitch.IsToggled = _recording.MultipleMicSpeakers;
    UpdateChrome();
    InitializeSupport();
  }

  protected override async void OnAppearing()
  {
    base.OnAppearing();
    NoticeBar.Attach(_notices, "Calls");
    UpdateBarControl.Attach(_update, "Calls", _logger);
    // Окно вернулось: передай настройку из «Ещё», если запись ещё не идёт.
    if (_recording.Phase == RecordingPhase.Idle)
      MultipleMicSpeakersSwitch.IsToggled = _recording.MultipleMicSpeakers = _settings.Current.Recording.MultipleMicSpeakers;
    if (_started)
    {
      // Открылись повторно: участники и состояние поддержки перечитываются.
      if (_store.State.Status == AppStoreStatus.Ready) RefreshParticipantsAsync();
      _ = RefreshSupportAsync(recheckPeriod: true);
      return;
    }
    // _started is set before the awaits, so an OnAppearing that arrives during startup takes the
    // short branch instead of running startup twice.
    _started = true;
    try
    {
      _store.StateChanged += OnStoreStateChanged;
      _models.StatusChanged += OnModelsStatusChanged;
      _diarization.StateChanged += OnDiarizationStateChanged;
      _recording.PhaseChanged += OnRecordingPhaseChanged;

      // The mic switch is set again after startup, so it reflects settings as they stand once
      // RunAsync has finished.
      bool settingsReset = await _startup.RunAsync();
      SettingsResetBorder.IsVisible = settingsReset;
      if (_recording.Phase == RecordingPhase.Idle)
        MultipleMicSpeakersSwitch.IsToggled = _recording.MultipleMicSpeakers = _settings.Current.Recording.MultipleMicSpeakers;
      UpdateChrome();
      TryOpenModelsStep();
      await ReloadListAsync();
      await RefreshParticipantsAsync();
      await RefreshSupportAsync(recheckPeriod: true);
      _update.OnMainWindowReady();
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "Окно «Созвоны»: старт не удался");
    }
  }

  private void UpdateChrome()
  {
    var s = _store.State;
    bool ready = s.Status == AppStoreStatus.Ready;
    StoreErrorBorder.IsVisible = s.Status == AppStoreStatus.Failed;
    StoreErrorLabel.Text = MigrationText.StoreProblem(s, null) ?? string.Empty;
    ModelsBorder.IsVisible = _models.Status == ModelsStatus.Missing;
    // The record button and the mic switch follow the same rule, so the switch is locked whenever
    // a recording cannot start.
    StartRecordingButton.IsEnabled = WindowClosePolicy.CanStartRecording(ready, _recording.Phase, ExitStarted);
    MultipleMicSpeakersSwitch.IsEnabled = WindowClosePolicy.CanStartRecording(ready, _recording.Phase, ExitStarted);
    SearchRow.IsVisible = ready;
    LoadingLabel.IsVisible = s.Status == AppStoreStatus.Opening;
    MigratingLabel.IsVisible = s.Status == AppStoreStatus.Migrating;
    // When the store is not ready, all content views are hidden, leaving only the loading,
    // migrating or error labels.
    if (!ready)
    {
      CallList.IsVisible = false;
      SearchPanel.IsVisible = false;
      EmptyHintLabel.IsVisible = false;
      NothingFoundLabel.IsVisible = false;
    }
  }

  private void ShowNotice(string? text)
  {
    NoticeBorder.IsVisible = !string.IsNullOrEmpty(text);
    NoticeLabel.Text = text ?? string.Empty;
  }

  private void OnStoreStateChanged(AppStoreState state)
  {
    UpdateChrome();
    if (state.Status == AppStoreStatus.Ready)
    {
      _ = ReloadListAsync();
      _ = RefreshParticipantsAsync();
    }
  }

  private void OnModelsStatusChanged(ModelsStatus status)
  {
    UpdateChrome();
    TryOpenModelsStep();
  }

  private void OnDiarizationStateChanged(long sessionId, DiarizationRunState state)
  {
    // Participants are reread only for states that CallView flags, and only when the page is not
    // shutting down and the store is ready.
    if (CallView.NeedsParticipantsRefresh(state) && !ExitStarted
      && _store.State.Status == AppStoreStatus.Ready)
      _ = RefreshParticipantsAsync();
    if (CallView.NeedsReload(state))
    {
      // Разбор изменил карточку: она перечитывается из базы.
      if (!ExitStarted && _store.State.Status == AppStoreStatus.Ready)
        _ = RefreshCardAsync(sessionId);
      return;
    }
    // Иначе у карточки обновляется только состояние разбора.
    foreach (var group in _groups)
      for (int i = 0; i < group.Count; i++)
      {
        var card = group[i];
        if (card.SessionId != sessionId) continue;
        var view = CallCardText.Build(card.Source, state, card.Culture);
        card.Update(view);
        return;
      }
  }

  /// <summary>
  /// Перечитывает одну карточку по известному идентификатору и не сбрасывает
  /// текущее окно списка.
  /// </summary>
  private async Task RefreshCardAsync(long sessionId)
  {
    var store = _store.Store;
    if (store == null) return;
    try
    {
      var fresh = await store.GetSessionCardAsync(sessionId, CancellationToken.None);
      // The on-screen card is updated only when the store returned it, the page is not shutting
      // down, and _list.Replace accepts it.
      if (fresh == null || ExitStarted || !_list.Replace(fresh)) return;
      foreach (var group in _groups)
        for (int i = 0; i < group.Count; i++)
        {
          if (group[i].SessionId != sessionId) continue;
          var view = CallCardText.Build(fresh, _diarization.GetState(sessionId), CultureInfo.CurrentUICulture);
          group[i].Update(view, fresh, CultureInfo.CurrentUICulture);
          return;
        }
    }
    catch (Exception exception) when (exception is SessionStoreException or ObjectDisposedException)
    {
      _logger.LogWarning("Карточка созвона не перечитана ({ErrorType})",
        exception.GetType().Name);
    }
  }

  private void OnRecordingPhaseChanged(RecordingPhase phase)
  {
    UpdateChrome();
    // В закрывающемся процессе список не перечитывается.
    if (ExitStarted) return;
    // Запись началась или закончилась — список перечитывается: карточки новые.
    if (phase is RecordingPhase.Recording or RecordingPhase.Saved or RecordingPhase.Closing
      && _store.State.Status == AppStoreStatus.Ready)
      _ = ReloadListAsync();
    // Запись закончилась: переключатель снова берёт значение из настроек, поддержка перечитывается.
    if (phase is RecordingPhase.Saved or RecordingPhase.Closing)
    {
      MultipleMicSpeakersSwitch.IsToggled = _recording.MultipleMicSpeakers = _settings.Current.Recording.MultipleMicSpeakers;
      _ = RefreshSupportAsync(recheckPeriod: true);
    }
    // The saved call is shown only when the last outcome carries a session id and
    // RecordingStatusText confirms a session; IsLossy is passed along.
    if (phase == RecordingPhase.Saved && _recording.LastOutcome is { SessionId: { } savedId } outcome
      && RecordingStatusText.HasSession(outcome))
      _ = ShowSavedCallAsync(savedId, outcome.IsLossy);
  }

  /// <summary>
  /// Resolved on every read, so it always gives the current shutdown flag.
  /// </summary>
  private bool ExitStarted => _services.GetRequiredService<AppShutdown>().Started;

  private CallCardItem CreateItem(SessionCard card)
  {
    var state = _diarization.GetState(card.Summary.Id);
    var view = CallCardText.Build(card, state, CultureInfo.CurrentUICulture);
    return new CallCardItem(view, card, CultureInfo.CurrentUICulture);
  }

  /// <summary>
  /// Первая страница списка. Повторный вызов, пока прежняя загрузка не закончилась,
  /// отменяет её, а не создаёт второй список.
  /// </summary>
  private async Task ReloadListAsync()
  {
    var store = _store.Store;
    if (store == null) return;
    // Cancelling the previous source makes an earlier load stop at its IsCancellationRequested
    // check instead of filling the list a second time.
    _listCancel?.Cancel();
    var cancel = _listCancel = new CancellationTokenSource();
    try
    {
      var groups = await _list.LoadFirstAsync(
        store, _period, CultureInfo.CurrentUICulture, cancel.Token, ParticipantVariants);
      if (cancel.IsCancellationRequested) return;
      _logger.LogInformation("Список созвонов: страница 1, карточек {Count}, ещё есть: {HasMore}",
        _list.Loaded, _list.HasMore);
      // Clearing first makes SyncGroups add every group and card afresh, because it only appends
      // beyond the existing counts.
      _groups.Clear();
      SyncGroups(groups);
      ShowCurrentMode();
      _ = RefreshSupportAsync(recheckPeriod: false); // лёгкое чтение: раз в период
    }
    catch (OperationCanceledException) { }
    catch (Exception exception) when (exception is SessionStoreException or ObjectDisposedException)
    {
      _logger.LogWarning("Список созвонов не загружен ({ErrorType})", exception.GetType().Name);
    }
  }

  /// <summary>
  /// Страница добирается не рывком, а заранее: карточка среди шести последних в списке запрашивает
  /// следующую, пока пользователь ещё листает.
  /// </summary>
  private async void OnCardBindingContextChanged(object? sender, EventArgs e)
  {
    var store = _store.Store;
    // Loads the next page only when no load is running, more pages exist, no search text is
    // active, and the card is among the last six loaded. Example: with 50 loaded, positions 44 to
    // 49 pass (44 + 6 = 50 is not below 50), while position 43 returns early.
    if (sender is not BindableObject { BindingContext: CallCardItem card } || store == null
      || _loadingMore || !_list.HasMore || !string.IsNullOrWhiteSpace(_query)
      || PositionOf(card.SessionId) + 6 < _list.Loaded) return;
    // Set before the await, so cards bound while the page loads do not start a second load.
    _loadingMore = true;
    try
    {
      var groups = await _list.LoadNextAsync(store, CultureInfo.CurrentUICulture, CancellationToken.None);
      _logger.LogInformation("Список созвонов: загружено карточек {Count}, ещё есть: {HasMore}",
        _list.Loaded, _list.HasMore);
      SyncGroups(groups);
    }
    catch (Exception exception) when (exception is SessionStoreException or ObjectDisposedException)
    {
      // Обрыв страницы не ломает список: он остался на том, что уже показано.
      _logger.LogWarning("Следующая страница созвонов не загружена ({ErrorType})", exception.GetType().Name);
    }
    finally { _loadingMore = false; }
  }

  private int PositionOf(long sessionId)
  {
    int position = 0;
    foreach (var group in _groups)
      foreach (var item in group)
      {
        if (item.SessionId == sessionId) return position;
        position++;
      }
    // An id that is not found counts as position 0, which triggers paging only when six or fewer
    // cards are loaded.
    return 0;
  }

  /// <summary>
  /// Группы сопоставляются по порядку: существующая дополняется недостающими карточками,
  /// новая добавляется в конец.
  /// </summary>
  private void SyncGroups(IReadOnlyList<CallGroup> groups)
  {
    // Groups are matched by index, so earlier groups must keep their order and their cards may
    // only grow at the end. Example: a shown group with 3 cards and a source group with 5 gets
    // cards 3 and 4 appended.
    for (int i = 0; i < groups.Count; i++)
    {
      var source = groups[i];
      if (i >= _groups.Count)
        _groups.Add(new CardGroup(source.Title, source.Kind, source.Year, source.Month)); // новый ключ — новая группа
      var target = _groups[i];
      for (int c = target.Count; c < source.Cards.Count; c++)
        target.Add(CreateItem(source.Cards[c]));
    }
  }

  /// <summary>Вернуться в текущий режим: после снятия фильтра или сброса поиска.</summary>
  private void ShowCurrentMode()
  {
    if (_store.State.Status != AppStoreStatus.Ready) return;
    // A visible search panel or message takes precedence, and the list is not shown over it.
    if (SearchPanel.IsVisible || NothingFoundLabel.IsVisible) return;
    bool empty = _groups.Count == 0;
    CallList.IsVisible = !empty;
    EmptyHintLabel.IsVisible = empty;
    // Пустой список не всегда «первый созвон ждёт записи»: выбран говоривший или за период
    // нет созвонов.
    EmptyHintLabel.Text = _participant != null ? AppResources.Calls_FilterEmpty
      : _period == PeriodChoice.AllTime ? AppResources.Calls_EmptyHint : AppResources.Calls_PeriodEmpty;
  }

  private void OnPeriodChanged(object? sender, EventArgs e)
  {
    int index = PeriodPicker.SelectedIndex;
    // An index outside Periods falls back to the value 0.
    _period = (PeriodChoice)(index >= 0 && index < Periods.Length ? Periods[index] : 0);
    if (!_started) return; // до первой загрузки окна запрос уходит из ReloadListAsync
    ApplyQueryAsync(true);
  }

  /// <summary>Переключение из этого окна: то же состояние, что «Ещё».</summary>
  private async void OnMultipleMicSpeakersToggled(object? sender, ToggledEventArgs e)
  {
    // Returns when the value already matches. This happens when the page itself sets IsToggled
    // from settings, because the controller value is assigned first in that chain.
    if (_recording.MultipleMicSpeakers == e.Value) return;
    try
    {
      await _recording.SetMultipleMicSpeakersAsync(e.Value, default);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Не удалось переключить режим нескольких человек у микрофона");
    }
  }
}
