using System.Globalization;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.WinUI;
using Microsoft.Extensions.Logging;
using Serilog;

namespace torraVik.WinApp.Services;

/// <summary>Raises the app's window without deadlocking when the activation already runs on the dispatcher.</summary>
internal static class ActivationRaiser
{
    /// <summary>Posts the raise to the UI thread; the task completes once the raise ended, with its value.</summary>
    /// <param name="dispatch">Runs an action on the window's thread.</param>
    /// <param name="raise">The raise, true when the window came to the foreground; it may run long.</param>
    public static Task<bool> RaiseAsync(Func<Action, bool> dispatch, Func<bool> raise)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        ArgumentNullException.ThrowIfNull(raise);
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool posted;
        try
        {
            posted = dispatch(() =>
            {
                var raised = false;
                try
                {
                    raised = raise();
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "Подъём окна завершился с ошибкой");
                }
                finally
                {
                    done.TrySetResult(raised);
                }
            });
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Диспетчер окна не принял подъём");
            posted = false;
        }
        if (!posted)
            done.TrySetResult(false);
        return done.Task;
    }
}

/// <summary>Tells the user that a call's summary or conversation has formed while the window could go unnoticed.</summary>
public sealed class AfterCallNotices : IDisposable
{
    private readonly DiarizationController _diarization;
    private readonly AppNotices _notices;
    private readonly IMainWindowState _window;
    private readonly AppStoreHost _store;
    private readonly UiPoster _post;
    private readonly ILogger<AfterCallNotices> _logger;
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;
    private bool _disposed;

    /// <summary>Subscribes to the conversation model's transitions.</summary>
    /// <param name="diarization">The conversation model.</param>
    /// <param name="notices">The banner host.</param>
    /// <param name="window">The window foreground and shown identity.</param>
    /// <param name="store">The card reads.</param>
    /// <param name="post">Runs on the UI's dispatcher.</param>
    /// <param name="logger">The log.</param>
    public AfterCallNotices(
        DiarizationController diarization,
        AppNotices notices,
        IMainWindowState window,
        AppStoreHost store,
        UiPoster post,
        ILogger<AfterCallNotices> logger)
    {
        ArgumentNullException.ThrowIfNull(diarization);
        ArgumentNullException.ThrowIfNull(notices);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        _diarization = diarization;
        _notices = notices;
        _window = window;
        _store = store;
        _post = post;
        _logger = logger;
        _diarization.StateChanged += OnStateChanged;
    }

    /// <summary>Leaves the model and stops queuing new banners.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
        }
        _diarization.StateChanged -= OnStateChanged;
    }

    /// <summary>The tail of the queued banner reads, which run one after another; for testing.</summary>
    internal Task SettledAsync()
    {
        lock (_gate)
            return _tail;
    }

    private void OnStateChanged(long sessionId, DiarizationRunState state)
    {
        var decision = AfterCallNoticePolicy.Decide(sessionId, state, _window.IsForeground, _window.ShownSessionId);
        if (decision.Kind is not { } kind)
            return;
        _logger.LogInformation("Уведомление после созвона #{SessionId}: баннер {Banner}, мигание {Flash}", sessionId, decision.ShowBanner, decision.Flash);
        if (decision.Flash)
        {
            try
            {
                _window.RequestAttention();
            }
            catch (Exception exception)
            {
                _logger.LogWarning("Мигание кнопки окна не выполнено ({ErrorType})", exception.GetType().Name);
            }
        }
        if (!decision.ShowBanner)
            return;
        lock (_gate)
        {
            if (_disposed)
                return;
            _tail = _tail.ContinueWith(
                _ => ShowAsync(sessionId, kind),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    private async Task ShowAsync(long sessionId, AppNoticeKind kind)
    {
        try
        {
            var card = _store.Store is { } store ? await store.GetSessionCardAsync(sessionId, CancellationToken.None).ConfigureAwait(false) : null;
            if (card is null)
            {
                _logger.LogInformation("Уведомление после созвона #{SessionId}: созвон не прочитан, баннера нет", sessionId);
                return;
            }
            _post(() =>
            {
                // A window already showing this call makes the banner needless.
                if (_window.ShownSessionId == sessionId)
                    return;
                var culture = CultureInfo.CurrentUICulture;
                _notices.Show(new AppNotice(sessionId, kind, AfterCallNoticePolicy.Text(kind, culture), CallCardText.TitleOf(card.Summary, culture)));
            });
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Уведомление после созвона #{SessionId} не показано ({ErrorType})", sessionId, exception.GetType().Name);
        }
    }
}
