/*
 * Runs the "start recording" scenario as one awaited sequence: the first-run gate, preparation
 * through the recording controller, an optional consent dialog, then opening the recording window
 * and starting. Each exit produces a RecordingStartResult, so the caller only has to map outcomes
 * to UI. Preparation keeps running while the dialog is open, so the controller's Phase, Prepared
 * task and Preparation result are read again at several points. Refusals and faults hand the
 * session back through CancelAsync before the window opens, or StopAsync after it opens.
 */
using Microsoft.Extensions.Logging;
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Services;

/// <summary>Что получилось после «Начать запись».</summary>
public sealed record RecordingStartResult(
    RecordingStartOutcome Outcome,
    string? Problem = null,
    FirstRunMode? RequiredMode = null);

/// <summary>
/// Сценарий «Начать запись»: мастер первого запуска, подготовка, диалог
/// согласия, окно записи и старт. Он в коде, а не в обработчике кнопки, чтобы
/// его можно было проверить без окна.
/// </summary>
public sealed class RecordingStartFlow
{
    /// <summary>
    /// The controller is the single source of session state here; the flow only reads its Phase,
    /// Prepared, Preparation and IsExiting and calls PrepareAsync, CancelAsync, StartAsync or
    /// StopAsync.
    /// </summary>
    private readonly RecordingController _recording;
    private readonly SettingsService _settings;
    /// <summary>
    /// Only its SkipFirstRun flag is used, passed to the first-run gate.
    /// </summary>
    private readonly FirstRunDevOptions _firstRun;
    private readonly global::Microsoft.Extensions.Logging.ILogger<RecordingStartFlow> _logger;

    public RecordingStartFlow(RecordingController recording, SettingsService settings,
        FirstRunDevOptions firstRun, global::Microsoft.Extensions.Logging.ILogger<RecordingStartFlow> logger)
    {
        _recording = recording;
        _settings = settings;
        _firstRun = firstRun;
        _logger = logger;
    }

    /// <summary>
    /// Проверяет, нужен ли мастер первого запуска, готовит запись и при
    /// необходимости спрашивает согласие. Только после ответа на диалог
    /// открывается окно и стартует запись. Любая отмена или сбой закрывают
    /// подготовленный сеанс.
    /// </summary>
    public async Task<RecordingStartResult> RunAsync(IRecordingStartUi ui, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ui);

        // Сначала мастер первого запуска, если он ещё нужен.
        var required = FirstRunGate.RequiredBeforeRecording(
            _settings.Current, "2026.10-beta1", _firstRun.SkipFirstRun);
        // A required wizard returns before PrepareAsync is called, so there is no prepared session
        // to close on this path.
        if (required is { } mode)
        {
            _logger.LogInformation("«Начать запись»: сначала мастер первого запуска ({Mode})", mode);
            return new RecordingStartResult(RecordingStartOutcome.FirstRunRequired, RequiredMode: mode);
        }

        PreparationResult preparation;
        // An InvalidOperationException from PrepareAsync is read as "a recording is already
        // running" and reported as Failed with no Problem text; other exceptions propagate to the
        // caller.
        try
        {
            preparation = await _recording.PrepareAsync();
        }
        catch (InvalidOperationException)
        {
            _logger.LogInformation("«Начать запись»: запись уже идёт");
            return new RecordingStartResult(RecordingStartOutcome.Failed);
        }

        // A non-Ready preparation is mapped directly by FromPreparation, for example ModelsMissing
        // becomes ModelsMissing with FirstRunMode.ModelsOnly.
        if (preparation.Status != PreparationStatus.Ready)
        {
            return FromPreparation(preparation);
        }

        // Tells AbortAsync which call closes the session: false until OpenRecordingWindow has
        // returned.
        var windowOpened = false;
        try
        {
            var prompt = ConsentPolicy.Decide(_settings.Current.Recording);
            if (prompt != ConsentPrompt.None)
            {
                var content = ConsentPolicy.Content(
                    prompt, preparation.Audio, preparation.Diarization,
                    preparation.Microphone, preparation.Loopback,
                    multipleMicSpeakers: _recording.MultipleMicSpeakers);
                // AskAsync returns null only when consent was confirmed and saved; any other
                // result ends the flow here.
                var answered = await AskAsync(ui, content, prompt, cancellationToken);
                if (answered is not null) return answered;
            }

            // Checked even when no dialog was shown, because the phase may have left Preparing or
            // the app may be exiting.
            if (SessionClosed)
            {
                await _recording.CancelAsync();
                return new RecordingStartResult(RecordingStartOutcome.Cancelled);
            }

            // Подготовка могла завершиться провалом, пока показывался диалог:
            // тогда окно записи не открываем.
            var prepared = _recording.Prepared;
            // Only a completed preparation task is inspected; one still running does not delay
            // opening the window.
            if (prepared is { IsCompleted: true })
            {
                var closed = await prepared;
                if (closed.Status != PreparationStatus.Ready)
                {
                    return await CloseFailedAsync(closed, cancellationToken);
                }
            }

            ui.OpenRecordingWindow();
            windowOpened = true;
            await _recording.StartAsync(cancellationToken);

            // The outcome is read from the phase after StartAsync rather than assumed, since the
            // start can end in Failed or another non-recording phase.
            return Evaluate();
        }
        catch (Exception error)
        {
            // Cancellation also lands here and yields Failed, but with a null Problem, so no
            // exception message is shown for it.
            _logger.LogError("«Начать запись»: сбой до старта записи ({ErrorType})", error.GetType().Name);
            await AbortAsync(windowOpened);
            return new RecordingStartResult(
                RecordingStartOutcome.Failed,
                error is OperationCanceledException ? null : error.Message);
        }
    }

    // До открытия окна сеанс отменяется, после — останавливается.
    private async Task AbortAsync(bool windowOpened)
    {
        try
        {
            // Errors while closing are logged and swallowed so the original failure result still
            // reaches the caller.
            if (windowOpened) await _recording.StopAsync();
            else await _recording.CancelAsync();
        }
        catch (Exception error)
        {
            _logger.LogError("«Начать запись»: сеанс не закрыт после сбоя ({ErrorType})", error.GetType().Name);
        }
    }

    private async Task<RecordingStartResult?> AskAsync(
        IRecordingStartUi ui, ConsentContent content, ConsentPrompt prompt,
        CancellationToken cancellationToken)
    {
        // Закрывает диалог, если подготовка провалится раньше ответа.
        using var close = new CancellationTokenSource();

        // Провал подготовки во время показа диалога закрывает диалог.
        var heavy = _recording.Prepared ?? Task.FromResult(_recording.Preparation);
        // Completed only by WatchAsync when preparation ends with a non-Ready status; asynchronous
        // continuations keep RunAsync from resuming inline inside WatchAsync.
        var failure = new TaskCompletionSource<PreparationResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Not awaited: if preparation is cancelled or throws InvalidOperationException, failure
        // never completes and WhenAny simply waits on the dialog.
        _ = WatchAsync(heavy, failure);

        // Подготовка могла уже завершиться провалом — тогда диалог не нужен.
        if (heavy.IsCompleted)
        {
            var concluded = await heavy;
            if (concluded.Status != PreparationStatus.Ready)
            {
                return await CloseFailedAsync(concluded, cancellationToken);
            }
        }

        var dialog = ui.ShowConsentAsync(content, close.Token);
        // If failure wins, the close token asks the UI to shut the dialog, the dialog task is
        // awaited for its cancellation, and the failed preparation closes the session.
        if (ReferenceEquals(await Task.WhenAny(dialog, failure.Task), failure.Task))
        {
            await close.CancelAsync();
            await ObserveAsync(dialog);
            var failed = await failure.Task;
            return await CloseFailedAsync(failed, cancellationToken);
        }

        var answer = await dialog;
        // Пока был открыт диалог, сеанс мог закрыться: согласие тогда не запоминаем.
        if (answer.Confirmed && SessionClosed)
        {
            await _recording.CancelAsync();
            return new RecordingStartResult(RecordingStartOutcome.Cancelled);
        }

        if (!answer.Confirmed)
        {
            await _recording.CancelAsync();
            _logger.LogInformation("Диалог согласия: отказ, запись не начата");
            return new RecordingStartResult(RecordingStartOutcome.Cancelled);
        }

        // Ответ на диалог, включая «Больше не показывать», — в настройки записи.
        await _settings.UpdateAsync(current => current with
        {
            Recording = ConsentPolicy.Apply(current.Recording, prompt, answer.DontShowAgain),
        }, cancellationToken);
        // Null tells RunAsync to continue to the window and the start.
        return null;
    }

    // Сеанс закрыт, если подготовка уже не идёт или приложение завершается.
    private bool SessionClosed => _recording.Phase != RecordingPhase.Preparing || _recording.IsExiting;

    // Закрывает сеанс с проваленной подготовкой и возвращает её исход.
    private async Task<RecordingStartResult> CloseFailedAsync(
        PreparationResult failed, CancellationToken cancellationToken)
    {
        // A Cancelled preparation is cancelled; every other failed status goes through StartAsync
        // instead, and the result is mapped from the failed preparation either way.
        if (failed.Status == PreparationStatus.Cancelled)
        {
            await _recording.CancelAsync();
        }
        else
        {
            await _recording.StartAsync(cancellationToken);
        }
        return FromPreparation(failed);
    }

    /// <summary>
    /// Watches the preparation task separately from the dialog so a failure can interrupt a dialog
    /// still waiting for the user.
    /// </summary>
    private static async Task WatchAsync(
        Task<PreparationResult> heavy, TaskCompletionSource<PreparationResult> failure)
    {
        try
        {
            var outcome = await heavy;
            if (outcome.Status != PreparationStatus.Ready) failure.TrySetResult(outcome);
        }
        catch (Exception error) when (error is OperationCanceledException or InvalidOperationException)
        {
            // подготовка прервана — исхода нет.
        }
    }

    // Диалог, закрытый токеном, завершается отменой.
    private static async Task ObserveAsync(Task task)
    {
        // Awaits the dialog after its close token fired; cancellation or InvalidOperationException
        // is expected there and swallowed, anything else propagates.
        try { await task; }
        catch (Exception error) when (error is OperationCanceledException or InvalidOperationException) { }
    }

    // Исход по фазе записи после старта.
    private RecordingStartResult Evaluate() => _recording.Phase switch
    {
        RecordingPhase.Recording or RecordingPhase.Paused or RecordingPhase.Pausing or RecordingPhase.Resuming
            => new RecordingStartResult(RecordingStartOutcome.Started),
        RecordingPhase.Failed
            => new RecordingStartResult(RecordingStartOutcome.Failed, _recording.Preparation?.Problem),
        _ => _recording.Preparation is { Status: PreparationStatus.ModelsMissing } missing
            ? FromPreparation(missing)
            : new RecordingStartResult(RecordingStartOutcome.Cancelled),
    };

    /// <summary>
    /// Shared by the preparation and post-start paths; only ModelsMissing carries a RequiredMode,
    /// and statuses not listed become Failed with the preparation's Problem text.
    /// </summary>
    private static RecordingStartResult FromPreparation(PreparationResult result) => result.Status switch
    {
        PreparationStatus.ModelsMissing =>
            new RecordingStartResult(RecordingStartOutcome.ModelsMissing, result.Problem, FirstRunMode.ModelsOnly),
        PreparationStatus.StoreUnavailable =>
            new RecordingStartResult(RecordingStartOutcome.StoreUnavailable, result.Problem),
        PreparationStatus.Cancelled =>
            new RecordingStartResult(RecordingStartOutcome.Cancelled),
        _ =>
            new RecordingStartResult(RecordingStartOutcome.Failed, result.Problem),
    };
}
