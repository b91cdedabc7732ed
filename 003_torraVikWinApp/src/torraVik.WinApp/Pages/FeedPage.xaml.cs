/*
 * Shows the live state of one recording session: status, elapsed timer, audio levels, the
 * utterance log and the two speaker panels. The constructor resolves shared services and builds a
 * LogListFollower over the session's feed groups and a RecordingPageDriver, which pushes updates
 * back through ShowStatus, ShowTimer, ShowLevels, ShowFeed and ShowPanels. OnAppearing attaches
 * both helpers, and Detach releases them in reverse order. Renaming the other side writes to the
 * app store first, then updates the session state, the log and the panels.
 */
using System.Globalization;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

/// <summary>Лента записи: статус, уровни, лог реплик и панель собеседников.</summary>
public partial class FeedPage : ContentPage, IRecordingPageView
{
    private readonly RecordingWindow _window;
    private readonly RecordingController _recording;
    private readonly AppStoreHost _store;
    private readonly RecordingFeedSession _session;
    private readonly ILogger<FeedPage> _logger;
    private readonly LogListFollower _log;
    private readonly RecordingPageDriver _driver;

    public FeedPage(IServiceProvider services, RecordingWindow window)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(window);

        InitializeComponent();
        _window = window;
        _recording = services.GetRequiredService<RecordingController>();
        _store = services.GetRequiredService<AppStoreHost>();
        _logger = services.GetRequiredService<ILogger<FeedPage>>();
        _session = window.Session;
        // The follower is bound to the session's feed group collection and the jump button. Feed
        // changes reach it only through ShowFeed and ApplyChanges.
        _log = new LogListFollower(LogList, ScrollToLatestButton,
            _session.State.Feed.Groups, services.GetRequiredService<TimeProvider>(), _logger);

        // Timers come from the page's Dispatcher, so the driver's ticks run on the UI thread.
        _driver = new RecordingPageDriver(services, window, this,
            () => Dispatcher.CreateTimer(), _logger);

        LevelsView.Drawable = new LevelsDrawable(_session.State.Levels);
        // The default call title is the untitled-call resource formatted with the current local
        // time in the UI culture.
        CallTitleLabel.Text = string.Format(CultureInfo.CurrentUICulture,
            AppResources.Calls_UntitledTitle, DateTimeOffset.Now);
        // Fills the speaker panels from the current state before the driver sends any update.
        ShowPanels();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _log.Attach();
        _driver.Attach();
    }

    internal void Detach()
    {
        // Detaches the driver before the follower, the reverse of the order used in OnAppearing.
        _driver.Detach();
        _log.Detach();
    }

    public void ShowStatus(RecordingStatusView view, bool stopping)
    {
        StateLabel.Text = view.State;
        // An empty state string hides the label instead of showing a blank line.
        StateLabel.IsVisible = view.State.Length > 0;
        RecDot.IsVisible = view.Indicator == RecordingIndicator.Recording;
        BusyIndicator.IsRunning = BusyIndicator.IsVisible =
            view.Indicator == RecordingIndicator.Busy;
        // While a stop is in progress, the button stays disabled even if the view allows stopping.
        StopButton.IsEnabled = view.CanStop && !stopping;
        MessageBorder.IsVisible = view.Message is not null;
        MessageLabel.Text = view.Message ?? string.Empty;
        OpenCallButton.IsVisible = view.CanOpenCall;
        // Rename is only enabled while recording or paused, and only when the recording has a
        // speaker id for the Microphone channel, which OnRenameSaveClicked requires.
        RenameButton.IsEnabled = _recording.Phase is RecordingPhase.Recording or RecordingPhase.Paused
            && _recording.Recording?.SpeakerIds.ContainsKey(Core.Audio.AudioChannelKind.Microphone) == true;
    }

    public void ShowTimer(string timer) => TimerLabel.Text = timer;

    public void ShowLevels() => LevelsView.Invalidate();

    public void ShowFeed(IReadOnlyList<FeedChange> changes) => _log.OnFeedChanged(changes);

    private void OnScrollToLatestClicked(object? sender, EventArgs e) => _log.OnJumpClicked();

    /// <summary>
    /// In async void handlers, every exception is caught and logged, because one left uncaught
    /// would be rethrown on the UI context.
    /// </summary>
    private async void OnStopClicked(object? sender, EventArgs e)
    {
        try
        {
            await _driver.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Окно записи: остановка не выполнена");
        }
    }

    private void OnOpenCallClicked(object? sender, EventArgs e) => _driver.OpenCall();

    private async void OnSwitchToDockClicked(object? sender, EventArgs e)
    {
        try
        {
            await _window.ShowViewAsync(Core.Settings.RecordingView.Dock);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Окно записи: переход к виду «Док» не выполнен");
        }
    }

    public void ShowPanels()
    {
        var state = _session.State;
        // When Percent is null, both share labels show 0.
        var (me, others) = state.Shares.Percent ?? (0, 0);
        MeShareLabel.Text = string.Format(CultureInfo.CurrentUICulture,
            AppResources.Feed_Share, me);
        OthersShareLabel.Text = string.Format(CultureInfo.CurrentUICulture,
            AppResources.Feed_Share, others);
        MeNameLabel.Text = state.MeName;
        MeInitials.Text = SpeakerNames.Initials(state.MeName);
        OthersNameLabel.Text = state.OthersName;
        OthersInitials.Text = SpeakerNames.Initials(state.OthersName);
        // Channels are ordered by their channel value and joined with a spaced middle dot. For
        // example, texts "A" and "B" become "A  ·  B".
        DevicesLabel.Text = string.Join("  ·  ", state.Channels.Values
            .OrderBy(channel => channel.Channel).Select(channel => channel.Text));
        var warnings = state.Warnings;
        WarningsLabel.IsVisible = warnings.Count > 0;
        // Warnings are shown one per line, and the label is hidden when the list is empty.
        WarningsLabel.Text = string.Join('\n', warnings);
    }

    /// <summary>Переключатель редактора: подставляет текущее имя и скрывает ошибку прошлой попытки.</summary>
    private void OnRenameClicked(object? sender, EventArgs e)
    {
        // Closing the editor leaves the typed text and any error as they are.
        RenameEditor.IsVisible = !RenameEditor.IsVisible;
        if (RenameEditor.IsVisible)
        {
            RenameBox.Text = _session.State.OthersName;
            RenameErrorLabel.IsVisible = false;
            RenameBox.Focus();
        }
    }

    private async void OnRenameSaveClicked(object? sender, EventArgs e)
    {
        var store = _store.Store;
        var recording = _recording.Recording;
        // Without an open store, a session id or a Microphone speaker id, the failure message is
        // shown and the store is not called.
        if (store is null || recording?.SessionId is not { } sessionId ||
            !recording.SpeakerIds.TryGetValue(Core.Audio.AudioChannelKind.Microphone, out var speakerId))
        {
            ShowRenameError(AppResources.Feed_RenameFailed);
            return;
        }

        // The Save button is disabled during the await so a second click cannot start a duplicate
        // rename. The finally block re-enables it whatever the outcome.
        RenameSaveButton.IsEnabled = false;
        try
        {
            var saved = await store.RenameSpeakerAsync(
                sessionId, speakerId, RenameBox.Text ?? string.Empty, CancellationToken.None);
            // If the store returns no display name, the current name is kept.
            var name = saved.DisplayName ?? _session.State.OthersName;
            // RenameOthers returns feed changes, which are applied to the log before the panels
            // are refreshed.
            _log.ApplyChanges(_session.State.RenameOthers(name));
            ShowPanels();
            RenameErrorLabel.IsVisible = false;
            RenameEditor.IsVisible = false;
        }
        catch (ArgumentException)
        {
            ShowRenameError(string.Format(CultureInfo.CurrentUICulture,
                AppResources.Feed_RenameInvalid, 100));
        }
        catch (Core.Storage.SessionStoreException ex)
        {
            _logger.LogWarning("Переименование собеседников не выполнено: {Code}", ex.Code);
            // Only the error code is logged. Busy shows the name-taken message, and any other code
            // shows the generic failure.
            ShowRenameError(ex.Code == Core.Storage.StoreErrorCode.Busy
                ? AppResources.Feed_RenameTaken : AppResources.Feed_RenameFailed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Переименование собеседников завершилось сбоем");
            ShowRenameError(AppResources.Feed_RenameFailed);
        }
        finally
        {
            RenameSaveButton.IsEnabled = true;
        }
    }

    private void ShowRenameError(string text)
    {
        // The error stays visible until the editor is reopened or a save succeeds.
        RenameErrorLabel.Text = text;
        RenameErrorLabel.IsVisible = true;
    }
}
