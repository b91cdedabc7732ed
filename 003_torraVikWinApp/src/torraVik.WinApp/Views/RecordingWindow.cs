using System.Globalization;
using Microsoft.Extensions.Logging;
using torraVik.Core.Settings;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Pages;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;

namespace torraVik.WinApp.Views;

/// <summary>The separate window that shows an open call: the chat feed or the dock.</summary>
public sealed class RecordingWindow : Window
{
    private readonly RecordingController _recording;
    private readonly SettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly ILogger<RecordingWindow> _logger;
    private readonly CancellationTokenSource _lifetime = new();
    private Action _detachPage = () => { };
    private bool _closed;
    private bool _closeAsked;
    private bool _alwaysOnTop;

    /// <summary>Set once a close was asked for that could not be carried out at once.</summary>
    internal bool CloseRequested { get; private set; }

    /// <summary>The one live feed of the recording this window shows.</summary>
    public RecordingFeedSession Session { get; }

    /// <summary>The call's lifetime: cancelled once the window is destroyed.</summary>
    public CancellationToken Token => _lifetime.Token;

    /// <summary>What the window is showing now.</summary>
    public RecordingView View { get; private set; }

    /// <summary>The recording this window follows.</summary>
    public int Generation { get; }

    /// <summary>The last decided state of «always on top».</summary>
    public bool AlwaysOnTop => _alwaysOnTop;

    /// <summary>The user asked to open the call this window shows: its id and the lossy flag.</summary>
    public event Action<long, bool>? OpenCallRequested;

    /// <summary>Builds the window for the current recording in the remembered view.</summary>
    public RecordingWindow(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _recording = services.GetRequiredService<RecordingController>();
        _settings = services.GetRequiredService<SettingsService>();
        _logger = services.GetRequiredService<ILogger<RecordingWindow>>();
        var store = services.GetRequiredService<AppStoreHost>();
        // Captured once: CloseWindow compares it with the controller's current generation to tell
        // whether this window still follows the live recording.
        Generation = _recording.Generation;
        Session = new RecordingFeedSession(
            new RecordingScreenState(
                _recording.ResolveMeName(),
                services.GetRequiredService<TimeProvider>(),
                CultureInfo.CurrentUICulture,
                _recording.MultipleMicSpeakers),
            async cancellationToken =>
            {
                var db = store.Store;
                // Yields null when there is no store or the recording has no session id.
                return db is not null && _recording.Recording?.SessionId is { } id ? await db.GetSessionAsync(id, false, cancellationToken) : null;
            },
            services.GetRequiredService<ILogger<RecordingFeedSession>>());

        Title = AppVersionInfo.Current.WindowTitle;
        TitleBar = AppTitleBar.Create(AppVersionInfo.Current.WindowTitle);
        View = _settings.Current.Windows.RecordingView;
        MinimumWidth = RecordingWindowGeometry.MinimumWidth(View);
        MinimumHeight = RecordingWindowGeometry.MinimumHeight(View);
        Width = RecordingWindowGeometry.Width(View);
        Height = RecordingWindowGeometry.FeedHeight;
        Page = CreatePage(View);

        _recording.MultipleMicSpeakersChanged += OnMultipleMicSpeakersChanged;
        Destroying += OnDestroying;
        HandlerChanged += OnHandlerChanged;
    }

    /// <summary>Passes the request to open a call on and closes this window.</summary>
    /// <param name="sessionId">The id of the call whose row was opened.</param>
    /// <param name="lossy">The lossy flag handed on with the request.</param>
    public void RequestOpenCall(long sessionId, bool lossy)
    {
        OpenCallRequested?.Invoke(sessionId, lossy);
        CloseWindow();
    }

    /// <summary>Closes the window when a programmatic close is allowed; otherwise remembers the request.</summary>
    public void CloseWindow()
    {
        if (_closed)
            return;
        // When the policy refuses, the window stays open and only CloseRequested records the wish.
        if (!WindowClosePolicy.CanCloseProgrammatically(_recording.Generation == Generation, _recording.Phase))
        {
            CloseRequested = true;
            return;
        }
        // Set before closing so a re-entrant call returns at the check above.
        _closed = true;
        Application.Current?.CloseWindow(this);
    }

    /// <summary>Switches between the chat feed and the dock, remembering the choice.</summary>
    /// <param name="view">The view to show.</param>
    public async Task ShowViewAsync(RecordingView view)
    {
        if (view == View || _closed)
            return;
        // The topmost state set for the dock is dropped before leaving it, so another view does
        // not keep it.
        if (View == RecordingView.Dock && _alwaysOnTop)
            TrySetAlwaysOnTop(false);
        // The old page is detached before the new one replaces it; CreatePage then installs the
        // new page's detach.
        _detachPage();
        View = view;
        MinimumWidth = RecordingWindowGeometry.MinimumWidth(view);
        MinimumHeight = RecordingWindowGeometry.MinimumHeight(view);
        // Does nothing until the handler exists; OnHandlerChanged places the dock later in that
        // case.
        ApplyPlacement();
        Page = CreatePage(view);
        // Saved only after the switch, so a failure here leaves the new view shown but not
        // remembered.
        await _settings.UpdateAsync(current => current with { Windows = current.Windows with { RecordingView = view } });
        _logger.LogInformation("Окно записи: вид {View}", view);
    }

    /// <summary>Fixes the window above or below the others; never fatal: the window stays as it is.</summary>
    public bool TrySetAlwaysOnTop(bool onTop)
    {
        try
        {
            WindowChrome.SetAlwaysOnTop(this, onTop);
            _alwaysOnTop = onTop;
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("«Поверх всех окон» не применено ({ErrorType})", exception.GetType().Name);
            return false;
        }
    }

    private Page CreatePage(RecordingView view)
    {
        if (view == RecordingView.Dock)
        {
            var dock = new DockPage(_services, this);
            _detachPage = dock.Detach;
            return dock;
        }
        var feed = new FeedPage(_services, this);
        _detachPage = feed.Detach;
        return feed;
    }

    private void ApplyPlacement()
    {
        if (Handler is null)
            return;
        try
        {
            if (View == RecordingView.Dock)
            {
                // Only the work-area height is used: the dock's height is derived from it, its
                // width is fixed.
                var (_, workHeight) = WindowChrome.WorkAreaDip(this);
                WindowChrome.Place(this, RecordingWindowGeometry.DockWidth, RecordingWindowGeometry.DockHeight(workHeight), persisted: true);
            }
            else
            {
                WindowChrome.Place(
                    this,
                    RecordingWindowGeometry.FeedWidth,
                    RecordingWindowGeometry.FeedHeight,
                    persisted: false);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Размер окна записи не применён ({ErrorType})", exception.GetType().Name);
        }
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (Handler is null)
            return;
        // Unsubscribed so title bar, close interception and placement are set up on the first
        // handler only.
        HandlerChanged -= OnHandlerChanged;
        (Application.Current as App)?.ApplyTitleBar(this);
        try
        {
            WindowChrome.InterceptClose(this, CanCloseAsync);
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Перехват закрытия окна записи не подключён ({ErrorType})", exception.GetType().Name);
        }
        // Only the dock needs placing here; the feed keeps the size set in the constructor.
        if (View == RecordingView.Dock)
            ApplyPlacement();
    }

    private async Task<bool> CanCloseAsync()
    {
        switch (WindowClosePolicy.ForRecordingWindow(_recording.Phase))
        {
            case RecordingWindowClose.Close:
                return true;
            case RecordingWindowClose.CancelAndClose:
                // The stop finishes before the close is allowed.
                await StopQuietlyAsync();
                return true;
            case RecordingWindowClose.AskToStop:
                // A second close while the stop dialog is open is refused without showing another
                // dialog.
                if (_closeAsked)
                    return false;
                _closeAsked = true;
                try
                {
                    if (Page is { } page && await CloseDialogs.AskStopRecordingAsync(page))
                    {
                        CloseRequested = true;
                        // The stop is not awaited, so this close is still refused; CloseRequested
                        // keeps the request. StopQuietlyAsync logs its own failures, so the
                        // discarded task raises nothing.
                        _ = StopQuietlyAsync();
                    }
                }
                finally
                {
                    // Reset even when the dialog throws, so a later close can ask again.
                    _closeAsked = false;
                }
                return false;
            // Any other outcome refuses the close but remembers it.
            default:
                CloseRequested = true;
                return false;
        }
    }

    private async Task StopQuietlyAsync()
    {
        try
        {
            await _recording.StopAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Окно записи: остановка при закрытии не выполнена");
        }
    }

    private void OnMultipleMicSpeakersChanged(bool enabled) => Session.State.SetMultipleMicSpeakers(enabled);

    private void OnDestroying(object? sender, EventArgs e)
    {
        // Unsubscribed so the controller stops calling into a destroyed window.
        _recording.MultipleMicSpeakersChanged -= OnMultipleMicSpeakersChanged;
        // Later CloseWindow and ShowViewAsync calls return at once.
        _closed = true;
        _alwaysOnTop = false;
        // Cancels everything bound to Token.
        _lifetime.Cancel();
        _detachPage();
    }
}
