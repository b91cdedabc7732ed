/*
 * Shows and edits the app's settings: consent reminder, name, audio devices, theme, language,
 * usage type, overlap auto-processing, saving audio, support page and version updates. The
 * constructor resolves services and builds the option lists once with the current UI culture.
 * OnAppearing subscribes to the store, recording, device, overlap-model and update events, renders
 * from cached data, and starts async refreshes that render again when they finish. OnNavigatedFrom
 * removes those subscriptions only once the page has left the navigation stack. While code itself
 * sets control values, the _loading flag makes the change handlers return early, so they write
 * settings only for user edits.
 */
using System.Globalization;
using torraVik.Core.Storage;
using torraVik.Core.Settings;
using torraVik.Core.Update;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Страница «Настройки»: согласие, устройства, тема, интерфейс, сохранение аудио.
/// </summary>
public partial class SettingsPage : ContentPage
{
    /// <summary>Служба сообщений приложения (поверх ленты).</summary>
    AppNotices _notices = null!;

    /// <summary>Запрошен переход к событию по уведомлению.</summary>
    public event System.Action<long>? OpenRequested;
    /// <summary>
    /// Assigned by InitializeSupport at the end of the constructor, so every support handler can
    /// use it.
    /// </summary>
    SupportService _support = null!;
    /// <summary>
    /// Set when the user sends the download to the background; while that background download
    /// lasts, RenderUpdate appends the cancelled hint to the status line. AttachUpdate and a manual
    /// check clear it.
    /// </summary>
    bool _cancelHint;
    readonly IServiceProvider _services;
    readonly SettingsService _settings;
    readonly AudioDevicesService _devices;
    readonly AppStoreHost _store;
    readonly RecordingController _recording;
    readonly UpdateService _update;
    readonly OverlapModelState _overlapModel;
    readonly ILogger<SettingsPage> _logger;
    readonly IReadOnlyList<ChoiceOption<ThemeChoice>> _themes;
    readonly IReadOnlyList<ChoiceOption<LanguageChoice>> _languages;
    readonly IReadOnlyList<ChoiceOption<UsageType>> _usageTypes;
    /// <summary>
    /// True while code sets pickers and switches; the change handlers then return without calling
    /// UpdateAsync.
    /// </summary>
    bool _loading;
    /// <summary>
    /// True from OnAppearing until the page leaves the stack; RefreshDevicesAsync drops any device
    /// list that arrives after that.
    /// </summary>
    bool _active;
    /// <summary>
    /// Null when the store is not available or not ready. Otherwise it holds the store's SaveAudio
    /// value, or true after a failed read.
    /// </summary>
    bool? _saveAudio;
    /// <summary>
    /// While true, RenderSaveAudio keeps the save-audio switch disabled whatever the view allows.
    /// </summary>
    bool _saveAudioBusy;

    void InitializeSupport(IServiceProvider services)
    {
        _support = services.GetRequiredService<SupportService>();
        // The address line is shown up front, so the user can see the address even before any
        // attempt to open the page.
        SupportAddressLabel.Text = SupportText.AddressLine(_support.Address);
    }

    // Новая попытка прячет прежний результат: утверждение о том, что страница
    // недоступна, пережило бы следующее открытие.
    void HideSupportFailure()
    {
        SupportFailedLabel.IsVisible = false;
        SupportCopyButton.IsVisible = false;
    }

    async void OnSupportClicked(object sender, EventArgs e)
    {
        // The button stays disabled during the attempt so repeat clicks cannot start parallel
        // opens; the finally block enables it again whatever the outcome.
        SupportButton.IsEnabled = false;
        try
        {
            var result = await _support.OpenPageAsync(SupportPlace.Settings);
            if (result.Opened)
                HideSupportFailure();
            else
                ShowSupportFailure();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Настройки: поддержка проекта — открытие страницы не удалось");
            ShowSupportFailure();
        }
        finally
        {
            SupportButton.IsEnabled = true;
        }
    }

    void ShowSupportFailure()
    {
        // The failure text repeats the address, and the copy button becomes visible so the user
        // can reach the page by hand.
        SupportFailedLabel.Text = SupportText.OpenFailed(_support.Address);
        SupportFailedLabel.IsVisible = true;
        SupportCopyButton.IsVisible = true;
    }

    async void OnSupportCopyClicked(object sender, EventArgs e)
    {
        try
        {
            await SupportUi.CopyAddressAsync(SupportCopyButton, _support.Address);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Настройки: копирование адреса страницы поддержки не удалось");
        }
    }

    #region Обновление версии

    void AttachUpdate()
    {
        // Removing before adding keeps exactly one handler when the page appears again without
        // having detached.
        _update.Changed -= OnUpdateChanged;
        _update.Changed += OnUpdateChanged;
        _cancelHint = false;
        // Renders the current snapshot at once instead of waiting for the next Changed event.
        RenderUpdate(_update.Snapshot);
    }

    void DetachUpdate()
        => _update.Changed -= OnUpdateChanged;

    void OnUpdateChanged(UpdateSnapshot snapshot)
        => RenderUpdate(snapshot);

    /// <summary>Раздел «Обновление» по снимку службы обновлений: строка состояния, ход загрузки,
    /// последняя проверка, предложение (заметки, новое соглашение), кнопки и страница загрузки.</summary>
    void RenderUpdate(UpdateSnapshot snapshot)
    {
        var culture = CultureInfo.CurrentUICulture;
        // Without an update target, the check button, the auto-update label and the sources line
        // are all off.
        var enabled = snapshot.Target is not null;
        CheckUpdatesButton.IsEnabled = enabled && !snapshot.Checking;
        UpdateAutoLabel.IsVisible = enabled;

        var status = UpdateText.Status(snapshot, culture);
        // Example: for a background download with the hint set, a status "Downloading" becomes
        // "Downloading" + " " + hint; when there is no status at all, the hint alone is shown.
        if (_cancelHint && snapshot.Download is { Foreground: false })
            status = status is null ? UpdateText.CancelledHint(culture) : status + " " + UpdateText.CancelledHint(culture);
        SetText(UpdateStatusLabel, status);

        var download = snapshot.Download;
        // The progress bar is shown only for a running foreground download; a download sent to the
        // background hides it.
        var downloading = download is { Phase: UpdateDownloadPhase.Running, Foreground: true };
        UpdateProgressBar.IsVisible = downloading;
        // A TotalBytes of 0 would divide by zero, so the bar keeps its previous value. Otherwise,
        // 50 of 200 bytes gives 0.25, and the clamp caps a count above the total at 1.
        if (downloading && download!.TotalBytes > 0)
            UpdateProgressBar.Progress = Math.Clamp((double)download.ReceivedBytes / download.TotalBytes, 0d, 1d);

        SetText(UpdateLastCheckLabel, snapshot.LastSuccessfulCheck is { } checkedAt
            ? UpdateText.LastCheck(checkedAt, culture)
            : null);

        var offer = snapshot.Offer;
        SetText(UpdateNotesLabel, offer is null ? null : UpdateText.NotesText(offer, culture));
        UpdateEulaLabel.IsVisible = offer is { NewEula: true };

        // Install is offered only when there is an offer, the build supports installing, and the
        // target is not Portable.
        var installable = offer is not null && snapshot.InstallSupported && snapshot.Target != UpdateTarget.Portable;
        // A failed download, or a notice asking to retry at close, swaps Install for Retry. Both
        // buttons are hidden during a foreground download, when Cancel is shown instead.
        var failed = download is { Phase: UpdateDownloadPhase.Failed } || snapshot.Notice is { RetryAtClose: true };
        UpdateInstallButton.IsVisible = installable && !failed && !downloading;
        UpdateInstallButton.IsEnabled = snapshot.CanInstallNow;
        UpdateRetryButton.IsVisible = installable && failed && !downloading;
        UpdateRetryButton.IsEnabled = snapshot.CanInstallNow;
        UpdateCancelButton.IsVisible = downloading;
        SetText(UpdateInstallNoteLabel, UpdateText.InstallNote(snapshot, culture));

        // The download-page line and its buttons appear only when UpdateText decides the snapshot
        // calls for a manual download.
        var page = UpdateText.ShowDownloadPage(snapshot);
        SetText(UpdatePageLabel, page ? UpdateText.PageLine(culture) : null);
        UpdatePageButtons.IsVisible = page;
        SetText(UpdateSourcesLabel, enabled ? UpdateText.Sources(snapshot.SourceHosts, culture) : null);
    }

    static void SetText(Label label, string? text)
    {
        // A null or empty text hides the label, so empty sections take no space.
        label.Text = text ?? string.Empty;
        label.IsVisible = !string.IsNullOrEmpty(text);
    }

    async void OnCheckUpdatesClicked(object? sender, EventArgs e)
    {
        try
        {
            CheckUpdatesButton.IsEnabled = false;
            // A fresh check drops the cancelled hint left by an earlier background download.
            _cancelHint = false;
            await _update.CheckNowAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "«Настройки»: проверка обновлений не выполнена");
        }
        finally
        {
            // Rendering in finally also runs after a failed check, so the check button is enabled
            // again unless the snapshot still reports a check in progress.
            RenderUpdate(_update.Snapshot);
        }
    }

    async void OnUpdateInstallClicked(object? sender, EventArgs e)
        => await UpdateUi.InstallNowAsync(_update, _logger);

    void OnUpdateCancelClicked(object? sender, EventArgs e)
    {
        // Загрузка уходит в фон, а не прерывается.
        _cancelHint = true;
        _update.SendDownloadToBackground();
        // Renders at once so the hint and the hidden progress bar show without waiting for the
        // service's next Changed event.
        RenderUpdate(_update.Snapshot);
    }

    async void OnUpdateCopyPageClicked(object? sender, EventArgs e)
        => await UpdateUi.CopyPageAsync(UpdateCopyPageButton, _logger);

    void OnUpdateOpenPageClicked(object? sender, EventArgs e)
        => UpdateUi.OpenPage(_logger);

    #endregion

    async void OnUsageTypeChanged(object? sender, EventArgs e)
    {
        var index = UsageTypePicker.SelectedIndex;
        // Returns while loading, for an index outside the options (-1 when nothing is selected),
        // or when the choice equals the stored usage, so re-renders and repeat picks cause no
        // write.
        if (_loading || index < 0 || index >= _usageTypes.Count || _usageTypes[index].Value == _settings.Current.License.Usage)
            return;
        var usage = _usageTypes[index].Value;
        // The with-expressions build a copy of the settings that changes only License.Usage;
        // UpdateAsync receives this transform rather than a finished object.
        await UpdateAsync(settings => settings with { License = settings.License with { Usage = usage } });
    }

    IReadOnlyList<DeviceOption> _microphones = [];
    IReadOnlyList<DeviceOption> _speakers = [];
    /// <summary>
    /// The device lists start empty until the first RefreshDevicesAsync completes; RenderDevices
    /// builds the picker options from whatever lists are current.
    /// </summary>
    AudioDeviceLists _lists = new(global::System.Array.Empty<torraVik.Windows.Audio.AudioDeviceInfo>(),
        global::System.Array.Empty<torraVik.Windows.Audio.AudioDeviceInfo>(), false);

    /// <summary>Создаёт страницу с зависимостями из DI.</summary>
    public SettingsPage(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // InitializeComponent must run first, because the named controls used below exist only
        // after it.
        InitializeComponent();
        _services = services;
        _settings = services.GetRequiredService<SettingsService>();
        _devices = services.GetRequiredService<AudioDevicesService>();
        _store = services.GetRequiredService<AppStoreHost>();
        _recording = services.GetRequiredService<RecordingController>();
        _notices = services.GetRequiredService<AppNotices>();
        _update = services.GetRequiredService<UpdateService>();
        _overlapModel = services.GetRequiredService<OverlapModelState>();
        _logger = services.GetRequiredService<ILogger<SettingsPage>>();

        // The option titles are fixed with the UI culture at construction; the pickers rely on the
        // list order matching the order of the _themes, _languages and _usageTypes lists.
        var culture = CultureInfo.CurrentUICulture;
        _themes = SettingsOptions.Themes(culture);
        _languages = SettingsOptions.Languages(culture);
        ThemePicker.ItemsSource = _themes.Select(option => option.Title).ToList();
        LanguagePicker.ItemsSource = _languages.Select(option => option.Title).ToList();
        _usageTypes = UsageText.Options(culture);
        UsageTypePicker.ItemsSource = _usageTypes.Select(option => option.Title).ToList();
        EditionLabel.Text = SettingsOptions.Edition(culture);
        VersionLabel.Text = AppVersionInfo.Current
            .WithOverride(WinUI.StartupContext.UpdateDev.AppVersion)
            .AboutLine(culture);
        MeNameNoteLabel.Text = SettingsOptions.MeNameNote(culture);
        NoticeBar.OpenRequested += OnNoticeOpenRequested;
        // Runs last because it uses the control labels created by InitializeComponent.
        InitializeSupport(services);
    }

    /// <summary>Страница появляется на экране: данные и устройства свежие.</summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Set before the refreshes start below, so their results are not discarded as coming from
        // an inactive page.
        _active = true;
        // A previous support failure is cleared on each appearance, so a stale "cannot open"
        // message does not linger.
        HideSupportFailure();
        _store.StateChanged -= OnStoreStateChanged;
        _store.StateChanged += OnStoreStateChanged;
        _recording.PhaseChanged -= OnRecordingPhaseChanged;
        _recording.PhaseChanged += OnRecordingPhaseChanged;
        _devices.Changed -= OnDevicesChanged;
        _devices.Changed += OnDevicesChanged;
        _overlapModel.Changed -= OnOverlapModelChanged;
        _overlapModel.Changed += OnOverlapModelChanged;
        NoticeBar.Attach(_notices, "Settings");
        AttachUpdate();
        // Renders synchronously from the cached settings and device lists, then starts refreshes
        // without awaiting them; each one renders again when it completes.
        RenderSettings();
        RenderDevices();
        _ = RefreshDevicesAsync();
        _ = RefreshSaveAudioAsync();
    }

    /// <summary>Страница ушла из стека: подписки на данные и устройства снимаются.</summary>
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // NavigatedFrom also fires when another page is pushed over this one; while the page is
        // still in the stack, its subscriptions stay in place.
        if (Navigation.NavigationStack.Contains(this))
            return;
        _active = false;
        _store.StateChanged -= OnStoreStateChanged;
        _recording.PhaseChanged -= OnRecordingPhaseChanged;
        _devices.Changed -= OnDevicesChanged;
        _overlapModel.Changed -= OnOverlapModelChanged;
        NoticeBar.Detach();
        DetachUpdate();
    }

    void RenderSettings()
    {
        var settings = _settings.Current;
        // Setting IsToggled and SelectedIndex raises the change handlers, and this flag makes them
        // return without writing settings.
        _loading = true;
        try
        {
            MeNameBox.Text = settings.Recording.MeName ?? string.Empty;
            MeNameErrorLabel.IsVisible = false;
            ConsentReminderSwitch.IsToggled = settings.Recording.ConsentReminder;
            MultipleMicSpeakersSwitch.IsToggled = settings.Recording.MultipleMicSpeakers;
            // IndexOf gives -1 for a value not in the options, so the picker then shows no
            // selection.
            ThemePicker.SelectedIndex = IndexOf(_themes, settings.Appearance.Theme);
            LanguagePicker.SelectedIndex = IndexOf(_languages, settings.Appearance.Language);
            UsageTypePicker.SelectedIndex = IndexOf(_usageTypes, settings.License.Usage);
        }
        finally
        {
            _loading = false;
        }
        // A load problem text shows the read-only border with that text; with none, the border is
        // hidden and the label falls back to the default note.
        var problem = MigrationText.SettingsProblem(_settings.LoadStatus, _settings.LoadProblem, CultureInfo.CurrentUICulture);
        ReadOnlyBorder.IsVisible = problem != null;
        ReadOnlyNoteLabel.Text = problem ?? AppResources.Settings_ReadOnlyNote;
        DevicesNoteLabel.IsVisible = IsRecordingBusy(_recording.Phase);
        RenderRunFirstRun(_recording.Phase);
        RenderSaveAudio();
        RenderOverlapsAuto();
    }

    void RenderOverlapsAuto()
    {
        var view = SettingsOptions.OverlapAutoFor(_overlapModel.IsReady, _settings.Current.Overlaps.AutoProcess, CultureInfo.CurrentUICulture);
        // The flag is saved and restored rather than cleared, so a call made while it is already
        // true does not end an outer loading block early.
        var wasLoading = _loading;
        _loading = true;
        try
        {
            OverlapsAutoSwitch.IsToggled = view.IsOn;
        }
        finally
        {
            _loading = wasLoading;
        }
        // The view decides whether the switch is enabled and what the note says from model
        // readiness and the stored AutoProcess value.
        OverlapsAutoSwitch.IsEnabled = view.Enabled;
        OverlapsAutoNoteLabel.Text = view.Note;
    }

    void OnOverlapModelChanged()
        => Dispatcher.Dispatch(RenderOverlapsAuto);

    async void OnOverlapsAutoToggled(object? sender, ToggledEventArgs e)
    {
        // Ignores programmatic toggles and toggles that match the stored value, so only real user
        // changes are saved.
        if (_loading || e.Value == _settings.Current.Overlaps.AutoProcess)
            return;
        var value = e.Value;
        await UpdateAsync(settings => settings with { Overlaps = settings.Overlaps with { AutoProcess = value } });
    }

    static int IndexOf<T>(IReadOnlyList<ChoiceOption<T>> options, T value)
    {
        // A linear search with the type's default equality; it returns the first match.
        for (var i = 0; i < options.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(options[i].Value, value))
                return i;
        }
        return -1;
    }

    static bool IsRecordingBusy(RecordingPhase phase)
        => phase is RecordingPhase.Starting or RecordingPhase.Recording or RecordingPhase.Paused or RecordingPhase.Stopping;

    void RenderDevices()
    {
        var culture = CultureInfo.CurrentUICulture;
        var recording = _settings.Current.Recording;
        // The options depend on the current lists and the stored device selectors;
        // SettingsOptions.SelectedIndex maps each selector to a picker position.
        _microphones = SettingsOptions.Microphones(_lists.Capture, recording.Microphone, culture);
        _speakers = SettingsOptions.Speakers(_lists.Render, recording.Speaker, culture);
        _loading = true;
        try
        {
            Fill(MicrophonePicker, _microphones, recording.Microphone);
            Fill(SpeakerPicker, _speakers, recording.Speaker);
        }
        finally
        {
            _loading = false;
        }
    }

    static void Fill(Picker picker, IReadOnlyList<DeviceOption> options, string? selector)
    {
        picker.ItemsSource = options.Select(option => option.Title).ToList();
        picker.SelectedIndex = SettingsOptions.SelectedIndex(options, selector);
    }

    void RenderSaveAudio()
    {
        // The switch state and note depend on both the store being Ready and the last known
        // SaveAudio value (null when unknown).
        var view = SettingsOptions.SaveAudioFor(_store.State.Status == AppStoreStatus.Ready, _saveAudio, CultureInfo.CurrentUICulture);
        SetSaveAudioSwitch(view.IsOn);
        SaveAudioSwitch.IsEnabled = view.Enabled && !_saveAudioBusy;
        SaveAudioNoteLabel.Text = view.Note;
    }

    void SetSaveAudioSwitch(bool value)
    {
        var wasLoading = _loading;
        _loading = true;
        try
        {
            SaveAudioSwitch.IsToggled = value;
        }
        finally
        {
            _loading = wasLoading;
        }
    }

    async Task RefreshDevicesAsync()
    {
        try
        {
            var lists = await _devices.GetAsync();
            // Results that arrive after the page has gone away are dropped, so a hidden page is
            // not rendered.
            if (!_active)
                return;
            _lists = lists;
            RenderDevices();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; the pickers keep the previous lists.
            _logger.LogWarning("«Настройки»: список устройств не обновлён ({ErrorType})", ex.GetType().Name);
        }
    }

    void OnDevicesChanged()
        => _ = RefreshDevicesAsync();

    async Task RefreshSaveAudioAsync()
    {
        var store = _store.Store;
        // With no store, the value is unknown: it becomes null and the switch is rendered from
        // that.
        if (store is null)
        {
            _saveAudio = null;
            RenderSaveAudio();
            return;
        }
        try
        {
            var storeSettings = await store.GetSettingsAsync(CancellationToken.None);
            _saveAudio = storeSettings.SaveAudio;
            SaveAudioErrorLabel.IsVisible = false;
        }
        catch (Exception ex) when (ex is SessionStoreException or ObjectDisposedException)
        {
            _logger.LogWarning("«Настройки»: настройка хранилища не прочитана ({ErrorType})", ex.GetType().Name);
            // After a failed read, the switch is treated as on and an error is shown with the
            // store's error code, or Unexpected for a disposed store.
            _saveAudio = true;
            ShowSaveAudioError(ex is SessionStoreException storeError ? storeError.Code : StoreErrorCode.Unexpected);
        }
        RenderSaveAudio();
    }

    void OnStoreStateChanged(AppStoreState state)
    {
        // A ready store triggers a fresh read of SaveAudio; any other status resets the value to
        // unknown and renders at once.
        if (state.Status == AppStoreStatus.Ready)
        {
            _ = RefreshSaveAudioAsync();
            return;
        }
        _saveAudio = null;
        RenderSaveAudio();
    }

    void OnRecordingPhaseChanged(RecordingPhase phase)
    {
        // Recording-phase changes update the device note and the first-run section without a full
        // settings render.
        DevicesNoteLabel.IsVisible = IsRecordingBusy(phase);
        RenderRunFirstRun(phase);
    }
}
