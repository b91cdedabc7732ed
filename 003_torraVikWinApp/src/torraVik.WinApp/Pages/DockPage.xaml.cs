/*
 * Keeps a MAUI recording page in step with the session of a RecordingWindow. The constructor
 * connects two helpers: a LogListFollower over the feed groups, and a RecordingPageDriver that
 * calls back into this page through IRecordingPageView to push status, timer, levels, feed changes
 * and panel text. OnAppearing attaches both helpers and jumps the log to its end, and Detach
 * releases them in reverse order, driver first. Tab buttons switch between the conversation pane
 * and the two-person participants pane. Stop, open-call and view-switch clicks are forwarded, and
 * the always-on-top checkbox is held to what the window actually accepted.
 */
using torraVik.Core.Settings;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Pages
{
    /// <summary>
    /// Окно записи в виде «Панель». Вкладка «Разговор» (по умолчанию) показывает ленту маркеров,
    /// вкладка «Участники» — плашку на каждого школьника.
    /// </summary>
    public partial class DockPage : ContentPage, IRecordingPageView
    {
        // Речь только двух школьников — вкладка «Участники» всегда на двоих.
        private const int ParticipantsCount = 2;

        private readonly RecordingWindow _window;
        private readonly RecordingFeedSession _session;
        private readonly ILogger<DockPage> _logger;
        private readonly LogListFollower _log;
        private readonly RecordingPageDriver _driver;

        /// <summary>
        /// Set only while OnAlwaysOnTopChanged resets the checkbox itself, so the CheckedChanged
        /// event raised by that reset returns early instead of calling TrySetAlwaysOnTop again.
        /// </summary>
        private bool _syncingAlwaysOnTop;

        public DockPage(IServiceProvider services, RecordingWindow window)
        {
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(window);
            InitializeComponent();
            _window = window;
            _logger = services.GetRequiredService<ILogger<DockPage>>();
            _session = window.Session;
            // The follower scrolls LogList over the session's feed groups, uses
            // ScrollToLatestButton to jump to the end, and takes its clock from the TimeProvider
            // registered in services.
            _log = new LogListFollower(
                LogList,
                ScrollToLatestButton,
                _session.State.Feed.Groups,
                services.GetRequiredService<TimeProvider>(),
                _logger);
            // The driver gets this page as its view and a factory for timers made by this page's
            // Dispatcher.
            _driver = new RecordingPageDriver(
                services, window, this, () => Dispatcher.CreateTimer(), _logger);
            // The drawable holds the session's Levels object, so ShowLevels only has to invalidate
            // the view to redraw from current values.
            LevelsView.Drawable = new LevelsDrawable(_session.State.Levels);
            // Starts on the conversation tab and fills the panel labels once, so names and shares
            // are set even before any later ShowPanels call.
            SelectTab(participants: false);
            ShowPanels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _log.Attach();
            _driver.Attach();
            // При возврате от другого вида — к последнему маркеру.
            _log.JumpToEnd();
        }

        internal void Detach()
        {
            _driver.Detach();
            _log.Detach();
        }

        // MARK: - IRecordingPageView

        public void ShowStatus(RecordingStatusView view, bool stopping)
        {
            StateLabel.Text = view.State;
            // An empty state string hides the label instead of leaving a blank gap.
            StateLabel.IsVisible = view.State.Length > 0;
            RecDot.IsVisible = view.Indicator == RecordingIndicator.Recording;
            BusyIndicator.IsVisible = BusyIndicator.IsRunning =
                view.Indicator == RecordingIndicator.Busy;
            // Stop is disabled while a stop is already underway, even when the view says stopping
            // is allowed.
            StopButton.IsEnabled = view.CanStop && !stopping;

            // Visibility depends on null, not on emptiness: an empty message still shows the
            // border, and only a null one hides it and clears the text.
            MessageBorder.IsVisible = view.Message is not null;
            MessageLabel.Text = view.Message ?? string.Empty;
            OpenCallButton.IsVisible = view.CanOpenCall;
        }

        public void ShowTimer(string timer)
        {
            TimerLabel.Text = timer;
        }

        public void ShowLevels()
        {
            LevelsView.Invalidate();
        }

        public void ShowFeed(IReadOnlyList<FeedChange> changes)
        {
            _log.OnFeedChanged(changes);
        }

        public void ShowPanels()
        {
            var screen = _session.State;
            // When no percentages are available, both labels show 0 through the same Feed_Share
            // format.
            var (mePercent, othersPercent) = screen.Shares.Percent ?? (0, 0);
            MeShareLabel.Text = string.Format(
                System.Globalization.CultureInfo.CurrentUICulture,
                AppResources.Feed_Share,
                mePercent);
            OthersShareLabel.Text = string.Format(
                System.Globalization.CultureInfo.CurrentUICulture,
                AppResources.Feed_Share,
                othersPercent);
            MeNameLabel.Text = screen.MeName;
            MeInitials.Text = SpeakerNames.Initials(screen.MeName);
            OthersNameLabel.Text = screen.OthersName;
            OthersInitials.Text = SpeakerNames.Initials(screen.OthersName);
            // Речь только двух школьников — вкладка «Участники» на двоих.
            ParticipantsTab.Text = string.Format(
                System.Globalization.CultureInfo.CurrentUICulture,
                AppResources.Dock_TabParticipants,
                ParticipantsCount);
            // Предупреждения о ненадёжной записи дикторов скрыты по умолчанию — показываются,
            // только когда они есть.
            var warnings = screen.Warnings;
            WarningsLabel.IsVisible = warnings.Count > 0;
            // Warnings are shown one per line; with none, the text is empty and the label stays
            // hidden.
            WarningsLabel.Text = string.Join('\n', warnings);
        }

        // MARK: - Вкладка

        private void OnConversationTabClicked(object? sender, EventArgs e)
        {
            SelectTab(participants: false);
        }

        private void OnParticipantsTabClicked(object? sender, EventArgs e)
        {
            SelectTab(participants: true);
        }

        /// <summary>
        /// Выбирает вкладку и показывает её область: «Разговор» (по умолчанию) — ленту
        /// маркеров, «Участники» — плашку на каждого школьника. Выбранная вкладка заметна
        /// по стилю и по подчёркивающей её полоске.
        /// </summary>
        private void SelectTab(bool participants)
        {
            ConversationPane.IsVisible = !participants;
            ParticipantsPane.IsVisible = participants;
            ConversationTab.Style = TabStyle(!participants);
            ParticipantsTab.Style = TabStyle(participants);
            ConversationTabIndicator.IsVisible = !participants;
            ParticipantsTabIndicator.IsVisible = participants;
        }

        /// <summary>Стиль вкладки: выбранная и невыбранная вкладки выглядят по-разному.</summary>
        private static Style? TabStyle(bool selected)
        {
            // Returns null when there is no current application, the key is missing, or the
            // resource is not a Style, which leaves the button without an explicit style.
            return Application.Current?.Resources.TryGetValue(
                selected ? "TabSelectedButton" : "TabButton", out var style) == true
                ? style as Style
                : null;
        }

        private void OnScrollToLatestClicked(object? sender, EventArgs e)
        {
            _log.OnJumpClicked();
        }

        private async void OnStopClicked(object? sender, EventArgs e)
        {
            // In an async void handler, an exception from StopAsync has no caller to catch it, so
            // it is logged here instead.
            try
            {
                await _driver.StopAsync();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Окно записи: остановка не выполнена");
            }
        }

        private void OnOpenCallClicked(object? sender, EventArgs e)
        {
            _driver.OpenCall();
        }

        private async void OnSwitchToFeedClicked(object? sender, EventArgs e)
        {
            try
            {
                // Same pattern as OnStopClicked: a failed switch to the Feed view is only logged,
                // and the page stays as it is.
                await _window.ShowViewAsync(RecordingView.Feed);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Окно записи: переход к виду «Лента» не выполнен");
            }
        }

        // MARK: - Настройка окна

        private void OnAlwaysOnTopLabelTapped(object? sender, TappedEventArgs e)
        {
            // Toggling the checkbox raises CheckedChanged, so a tap on the label and a click on
            // the box both run through OnAlwaysOnTopChanged.
            AlwaysOnTopBox.IsChecked = !AlwaysOnTopBox.IsChecked;
        }

        private void OnAlwaysOnTopChanged(object? sender, CheckedChangedEventArgs e)
        {
            if (_syncingAlwaysOnTop)
            {
                return;
            }
            // Example: the user checks the box and TrySetAlwaysOnTop(true) returns false, so the
            // box is unchecked under the guard. If turning the setting off fails (e.Value false),
            // the box already shows unchecked and nothing is reverted.
            if (!_window.TrySetAlwaysOnTop(e.Value) && e.Value)
            {
                _syncingAlwaysOnTop = true;
                AlwaysOnTopBox.IsChecked = false;
                _syncingAlwaysOnTop = false;
            }
        }
    }
}
