/*
 * Drives the recording window. Attach subscribes to feed, session and controller events and starts
 * a dispatcher timer that polls levels, and Detach undoes all of it. Each handler checks that the
 * controller's generation still matches the window's and detaches on a mismatch. RefreshStatus
 * pushes the status to the view. Once the phase reaches Idle, Completed or StoppedInWork, it
 * latches and starts FinishAsync once. FinishAsync waits for the feed to drain, logs latency,
 * refreshes the view, may close the window, and then detaches.
 */
using torraVik.Core.Recording;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Pages;

/// <summary>Драйвер окна записи: рендер ленты без двойной отрисовки и окончание сессии.</summary>
internal sealed class RecordingPageDriver
{
    private readonly RecordingWindow _window;
    private readonly RecordingController _recording;
    private readonly RecordingFeedSession _session;
    private readonly IRecordingPageView _view;
    private readonly Func<Microsoft.Maui.Dispatching.IDispatcherTimer> _createTimer;
    private readonly ILogger _logger;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _timer;
    /// <summary>
    /// Guards Attach and Detach so that repeated calls neither double-subscribe nor unsubscribe
    /// twice.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// True only while StopAsync awaits the controller; it is passed to ShowStatus.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Set by SavingIsSlow and cleared by any phase change other than Stopping.
    /// </summary>
    private bool _slow;
    /// <summary>
    /// Latches at the first terminal phase so FinishAsync starts once and later refreshes are
    /// ignored.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// The controller's last outcome, captured at finish and read by OpenCall.
    /// </summary>
    private RecordingOutcome? _finalOutcome;

    public RecordingPageDriver(
        IServiceProvider services,
        RecordingWindow window,
        IRecordingPageView view,
        Func<Microsoft.Maui.Dispatching.IDispatcherTimer> createTimer,
        ILogger logger)
    {
        _window = window;
        _view = view;
        _createTimer = createTimer;
        _logger = logger;
        _recording = services.GetRequiredService<RecordingController>();
        _session = window.Session;
    }

    /// <summary>Окно показывает запись этой Service-сессии.</summary>
    private bool IsOwnSession => _recording.Generation == _window.Generation;

    /// <summary>Подписаться и стартовать чтение при открытии/возврате окна.</summary>
    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _session.FeedChanged += OnFeedChanged;
        _session.Updated += OnSessionUpdated;
        _recording.PhaseChanged += OnPhaseChanged;
        _recording.SavingIsSlow += OnSavingIsSlow;
        // A new timer is created on each Attach because Detach drops the previous one.
        _timer = _createTimer();
        _timer.Interval = LevelHistory.SampleInterval;
        _timer.Tick += OnTimerTick;
        _timer.Start();
        // Also retried on every tick and phase change, since the event channel may not exist yet
        // when the window opens.
        EnsureReader();
        _view.ShowPanels();
        _view.ShowTimer(_session.State.Timer);
        RefreshStatus();
    }

    /// <summary>Отписаться при скрытии или удалении страницы.</summary>
    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _session.FeedChanged -= OnFeedChanged;
        _session.Updated -= OnSessionUpdated;
        _recording.PhaseChanged -= OnPhaseChanged;
        _recording.SavingIsSlow -= OnSavingIsSlow;
        if (_timer is not null)
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _timer = null;
        }
    }

    /// <summary>Кнопка «Остановить» окна: вызывает тот же путь, что и хост.</summary>
    public async Task StopAsync()
    {
        _stopping = true;
        RefreshStatus();
        // Failures are logged, not rethrown, and the finally block always clears the stopping flag
        // and refreshes the status.
        try { await _recording.StopAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Окно записи: остановка не выполнена"); }
        finally { _stopping = false; RefreshStatus(); }
    }

    /// <summary>Кнопка «Открыть разговор» после финала.</summary>
    public void OpenCall()
    {
        // Does nothing until a finish has captured an outcome that has a session id.
        if (_finalOutcome?.SessionId is { } id)
        {
            _window.RequestOpenCall(id, _finalOutcome.IsLossy);
        }
    }

    /// <summary>Стартует чтение сессии, как только Service даёт безопасный канал.</summary>
    private void EnsureReader()
    {
        // Starts at most once and only while the generations match; if Events is null, a later
        // tick or phase change retries.
        if (_session.IsStarted || !IsOwnSession) return;
        if (_recording.Events is { } channel)
        {
            _session.Start(channel, _window.Token);
        }
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        try
        {
            // Once another generation owns the controller, the timer stops itself by detaching.
            if (!IsOwnSession)
            {
                Detach();
                return;
            }
            EnsureReader();
            _session.PollLevels(_recording.Recording);
            _view.ShowTimer(_session.State.Timer);
            _view.ShowLevels();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Окно записи: тик таймера не выполнен");
        }
    }

    private void OnFeedChanged(IReadOnlyList<FeedChange> changes)
    {
        _view.ShowFeed(changes);
    }

    private void OnSessionUpdated()
    {
        _view.ShowPanels();
    }

    private void OnPhaseChanged(RecordingPhase phase)
    {
        if (!IsOwnSession)
        {
            Detach();
            return;
        }
        EnsureReader();
        // Keeps the slow-saving indication from carrying into phases after Stopping.
        if (phase != RecordingPhase.Stopping) _slow = false;
        RefreshStatus();
    }

    private void OnSavingIsSlow()
    {
        _slow = true;
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        if (_finished || !IsOwnSession) return;
        RecordingStatusView status = RecordingStatusText.For(
            _recording.Phase, _recording.Preparation, _recording.LastOutcome, _slow);
        _view.ShowStatus(status, _stopping);
        if (_recording.Phase is RecordingPhase.Idle
            or RecordingPhase.Completed or RecordingPhase.StoppedInWork)
        {
            _finished = true;
            _finalOutcome = _recording.LastOutcome;
            // Not awaited; FinishAsync catches its own exceptions, and _finished blocks a second
            // call.
            _ = FinishAsync(status.CloseWindow, _finalOutcome);
        }
    }

    private async Task FinishAsync(bool closeWindow, RecordingOutcome? outcome)
    {
        try
        {
            // Дочитать хвост ленты, чтобы итог был полным; ждём не дольше двух секунд.
            if (_session.IsStarted)
            {
                await Task.WhenAny(_session.Drained, Task.Delay(TimeSpan.FromSeconds(2)));
            }
            // Latency is logged only when the outcome has a session id and the session grants the
            // claim.
            if (outcome?.SessionId is { } id && _session.TryClaimLatencyLog())
            {
                _recording.LogFeedLatency(id, _session.State.DisplayDelayP95,
                    _session.State.DisplayDelayMax);
            }
            _view.ShowPanels();
            _view.ShowTimer(_session.State.Timer);
            // Closing depends on both the status's CloseWindow flag and whether the window already
            // requested closing.
            if (WindowClosePolicy.ShouldCloseAfterFinish(closeWindow, _window.CloseRequested))
            {
                _window.CloseWindow();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Окно записи: завершение не выполнено");
        }
        finally
        {
            // Runs even after a failure, so a finished driver always drops its timer and event
            // subscriptions.
            Detach();
        }
    }
}
