/*
 * Handles the second-voice features of the call protocol view: tapping a row opens a popup menu
 * for its overlap moment and runs the chosen action, and separated voice files play in their own
 * player next to the main one. Each entry point looks up the moment by id in the current session's
 * overlaps. PlayVoiceAsync pauses the main player and opens a new CallAudioPlayer off the UI
 * thread. After each await it keeps going only while that player is still the one in _voicePlayer.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;

namespace torraVik.WinApp.Pages;

public partial class CallViewPage : ContentPage
{
    private async void OnToggleVoice(object sender, EventArgs e)
    {
        // The tap is ignored unless the sender's binding context is a ProtocolRow whose line
        // carries an overlap moment id and a session is loaded.
        if (sender is not BindableObject { BindingContext: ProtocolRow { Line: { OverlapMomentId: { } momentId } } } ||
            _session is not { } session)
        {
            return;
        }

        try
        {
            // If the id is no longer among the session's moments, no menu is shown.
            StoredOverlapMoment? moment = session.Overlaps?.Moments.FirstOrDefault(m => m.Id == momentId);
            if (moment is null)
            {
                return;
            }

            CultureInfo culture = CultureInfo.CurrentUICulture;
            SecondVoiceMenuView view = SecondVoiceActions.For(moment, BuildOverlapInput(session), culture);
            IPopupResult<int> result = await this.ShowPopupAsync<int>(new SecondVoiceMenuPopup(view));

            // Tapping outside the popup applies no action; otherwise its int result is cast to
            // SecondVoiceAction.
            if (result is { WasDismissedByTappingOutsideOfPopup: false })
            {
                await ApplyVoiceActionAsync((SecondVoiceAction)result.Result, moment);
            }
        }
        catch (Exception error)
        {
            // The method is async void, so nothing awaits it; errors are logged here instead of
            // escaping.
            _logger.LogError(error, "Протокол сессии #{SessionId}: меню реплики второго голоса завершилось ошибкой", _sessionId);
        }

        async Task ApplyVoiceActionAsync(SecondVoiceAction action, StoredOverlapMoment moment)
        {
            // Any action value not listed here does nothing.
            switch (action)
            {
                case SecondVoiceAction.Edit:
                    await BeginVoiceEditAsync(momentId);
                    break;
                case SecondVoiceAction.Revert:
                    await RevertVoiceAsync(momentId);
                    break;
                case SecondVoiceAction.ChooseSpeaker:
                    await ChooseVoiceSpeakerAsync(moment);
                    break;
                case SecondVoiceAction.ListenVoice:
                    await PlayVoiceAsync(momentId, firstVoice: false);
                    break;
                case SecondVoiceAction.Reject:
                    await RejectVoiceAsync(momentId);
                    break;
            }
        }
    }

    // Есть отделённый первый голос — играет он, иначе объединённая запись в границах перекрытия.
    private async Task ListenOverlapAsync(OverlapRowItem item)
    {
        // If any link in this chain is missing, the result is null and the combined recording is
        // used instead.
        StoredOverlapVoiceFile? firstVoiceFile = _session?.Overlaps?.Moments
            .FirstOrDefault(m => m.Id == item.MomentId)?.SecondVoice?.File?.FirstVoice;

        if (firstVoiceFile is { Exists: true })
        {
            await PlayVoiceAsync(item.MomentId, firstVoice: true);
            return;
        }

        // The fallback plays the combined recording from the row's seek position to its listen
        // end.
        await ListenAsync((item.View.SeekTo, item.View.ListenEnd));
    }

    private async Task PlayVoiceAsync(long momentId, bool firstVoice)
    {
        StoredOverlapMoment? moment = _session?.Overlaps?.Moments.FirstOrDefault(m => m.Id == momentId);
        StoredOverlapVoiceFile? file = firstVoice
            ? moment?.SecondVoice?.File?.FirstVoice
            : moment?.SecondVoice?.File;

        if (file is null || !PlayerControls.CanPlay(PlaybackState.Ready, _recording.Phase))
        {
            // нет отделённого файла или запись сейчас пишется — плеер разделённого голоса недоступен
            return;
        }

        await CloseVoiceAsync();
        _playingFirstVoice = firstVoice;

        // The audio info is read on a thread-pool thread to keep the UI thread free.
        CallAudioInfo info = await Task.Run(() => CallAudioInfo.ForSecondVoice(_sessionId, file));

        if (info.Availability != CallAudioAvailability.Available)
        {
            ShowNotice(UiText.Get("CallView_AudioUnreadable"), info: false);
            return; // недоступные/несколько файлов — корректное отсутствие
        }

        // The main player is paused so the two outputs do not sound at once.
        if (_player is { State: PlaybackState.Playing })
        {
            await RunPlayerAsync(async player => await player.PauseAsync(), false);
        }

        ScrollToVoiceLine(momentId, firstVoice);

        var voicePlayer = new CallAudioPlayer(_createOutput, _time, _loggers);
        // StateChanged is marshalled to the main thread before the status is updated; the handler
        // is kept in a field alongside the player.
        _voiceHandler = state => MainThread.BeginInvokeOnMainThread(UpdateVoiceStatus);
        voicePlayer.StateChanged += _voiceHandler;
        // _voicePlayer is set before the awaits so later checks can see whether another call or a
        // close replaced it in the meantime.
        _voicePlayer = voicePlayer;

        try
        {
            await Task.Run(() => voicePlayer.OpenAsync(info, CancellationToken.None));
            // загрузка не удалась, переключение или закрытие отменили её — запускать нечего
            if (voicePlayer.State != PlaybackState.Failed && _voicePlayer == voicePlayer)
            {
                await Task.Run(() => voicePlayer.PlayAsync());
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation is not logged, and other errors only produce a warning; the player
            // state checked below decides what the user sees.
            _logger.LogWarning("Протокол сессии #{SessionId}: отделённый голос не воспроизведён ({ErrorType})", _sessionId, error.GetType().Name);
        }

        // A newer call or a close took over during loading, so this call leaves the UI to it.
        if (_voicePlayer != voicePlayer)
        {
            return;
        }

        PlaybackState stateNow = voicePlayer.State;
        PlaybackProblem problem = voicePlayer.Problem;
        string? readyStatus = PlayerControls.StatusText(stateNow, problem, null, _recording.Phase,
            null, CultureInfo.CurrentUICulture);
        bool failed = voicePlayer.State is PlaybackState.NoSession or PlaybackState.Failed;
        // Any status text for a ready player counts as a problem, so the panel opens only when
        // StatusText returns null and the state is neither NoSession nor Failed.
        if (failed || readyStatus is not null)
        {
            // неудачная загрузка не должна нести прошлый уровень, таймер и пустую командную панель
            await CloseVoiceAsync();
            ShowNotice(readyStatus ?? UiText.Get("CallView_AudioUnreadable"), info: false);
            return;
        }

        ShowNotice(null, info: false);
        VoicePlayerPanel.IsVisible = true;
        UpdateVoiceStatus();
        // The timer is created on first use and then reused by later calls.
        _voiceTimer ??= CreateTimer(VoiceTickInterval, (_, _) => UpdateVoiceTick());
        _voiceTimer.Start();
    }

    // Повторная обработка момента перекрытия; где нужно, сначала спрашивается подтверждение.
    private async Task ReprocessMomentAsync(long momentId)
    {
        StoredOverlapMoment? moment = _session?.Overlaps?.Moments.FirstOrDefault(m => m.Id == momentId);
        if (moment is null)
        {
            return;
        }

        // Only moments that OverlapActions flags need a confirmation.
        if (OverlapActions.NeedsReprocessConfirmation(moment))
        {
            IPopupResult<bool> confirm = await this.ShowPopupAsync<bool>(new OverlapConfirmPopup());
            // Processing goes ahead only when the popup closes with true; a tap outside or false
            // cancels it.
            if (confirm is not { WasDismissedByTappingOutsideOfPopup: false, Result: true })
            {
                return;
            }
        }

        // The single moment is passed as a one-element collection.
        await ProcessMomentsAsync([momentId]);
    }
}
