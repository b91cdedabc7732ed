/*
 * Drives the part of the finished-call protocol page that deals with second voices, moving lines
 * between speakers, the voice preview player and the speaker panels. Retranscription progress and
 * the time left are turned into localized text. Second-voice actions start from the overlap menu
 * or the speaker popup and go through DecideOverlapAsync. Speaker moves go through WriteMoveAsync,
 * which checks whether merging or moving is allowed and sorts store errors into a reload, a notice
 * or a quiet refresh. The voice player lives in _voicePlayer and its handler until CloseVoiceAsync
 * releases both. The participant and new-voice lists are rebuilt only when their contents change,
 * and stable automation ids are put on their buttons.
 */
using System.Globalization;
using CommunityToolkit.Maui.Extensions;
using torraVik.WinApp;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using torraVik.Core.Audio;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Dispatching;
using AppResources = torraVik.WinApp.Resources.Strings.AppResources;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Просмотр завершённого звонка: протокол.
/// </summary>
public partial class CallViewPage : ContentPage
{
    /// <summary>
    /// Turns a progress report into one status line. A stage with no mapping falls back to its enum
    /// name. When a channel is set, the text is prefixed with the microphone label, or with the
    /// loopback label for any other channel: "&lt;mic label&gt;: &lt;stage text&gt;".
    /// </summary>
    private static string FormatRetranscriptionStage(RetranscriptionProgress progress)
    {
        var stage = progress.Stage switch
        {
            RetranscriptionStage.Validating => AppResources.Retranscribe_StageValidating,
            RetranscriptionStage.DecodingAudio => AppResources.Retranscribe_StageDecoding,
            RetranscriptionStage.RecognizingSpeech => AppResources.Retranscribe_StageRecognizing,
            RetranscriptionStage.ClusteringSpeakers => AppResources.Retranscribe_StageClustering,
            RetranscriptionStage.MatchingSpeakers => AppResources.Retranscribe_StageMatching,
            RetranscriptionStage.ReplacingDatabaseRecords => AppResources.Retranscribe_StageSaving,
            RetranscriptionStage.InvalidatingOverlaps => AppResources.Retranscribe_StageOverlaps,
            RetranscriptionStage.Completed => AppResources.Retranscribe_SuccessNotice,
            _ => progress.Stage.ToString(),
        };
        return progress.CurrentChannel is { } channel
            ? $"{(channel == AudioChannelKind.Microphone ? AppResources.Retranscribe_ChannelMic : AppResources.Retranscribe_ChannelLoopback)}: {stage}"
            : stage;
    }

    /// <summary>
    /// Returns an empty string when there is no estimate or it is zero or negative, so that no
    /// "0:00 left" is shown. Above an hour, 3725 s is formatted as 1:02:05. Below an hour, 125 s is
    /// formatted as 2:05, with unpadded minutes.
    /// </summary>
    private static string FormatRetranscriptionEta(TimeSpan? eta)
    {
        if (eta is not { } remaining || remaining <= TimeSpan.Zero)
        {
            return string.Empty;
        }

        // TotalHours is truncated rather than the Hours component being used, so a 26-hour
        // estimate reads 26:mm:ss instead of wrapping to 2.
        var timecode = remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}:{remaining.Minutes:D2}:{remaining.Seconds:D2}"
            : $"{remaining.Minutes}:{remaining.Seconds:D2}";
        return string.Format(CultureInfo.CurrentUICulture, AppResources.Retranscribe_EtaFormat, timecode);
    }

    /// <summary>
    /// Nothing opens unless any edit already in progress has been resolved.
    /// </summary>
    private async void OnSecondVoiceMenuClicked(object? sender, EventArgs e)
    {
        if (_transcript is null || await ResolveOpenEditAsync() == false)
        {
            return;
        }
        var choices = new[] { AppResources.Common_Cancel, AppResources.Overlaps_EditText, AppResources.Overlaps_RemoveSecond };
        var answer = await DisplayActionSheetAsync(AppResources.Overlaps_SecondVoiceMenu, null, null, choices);
        // The moment id is read after the action sheet closes, so it reflects the transcript as it
        // is then. If the second voice disappeared while the sheet was open, the choice is
        // dropped, and so is Cancel, since it matches neither branch.
        var momentId = _transcript.SecondVoice is { } v ? v.Moment.Id : (long?)null;
        if (momentId is not { } id)
        {
            return;
        }
        if (answer == AppResources.Overlaps_EditText)
        {
            await BeginVoiceEditAsync(id);
        }
        else if (answer == AppResources.Overlaps_RemoveSecond && await ConfirmAsync(
                     AppResources.App_Confirm_Title,
                     AppResources.Overlaps_RevertChoice_Body,
                     AppResources.Overlaps_RemoveSecond, AppResources.Common_Cancel))
        {
            await RevertVoiceAsync(id);
        }
    }

    /// <summary>
    /// Opens an inline editor on a second-voice line, with the same text as its original and its
    /// current value. Setting _editSequence to null and _editVoiceMoment to the moment marks this
    /// as a voice edit rather than an edit of an ordinary utterance.
    /// </summary>
    private async Task BeginVoiceEditAsync(long momentId)
    {
        if (_transcript is null || _lineBusy)
        {
            return;
        }
        // An editor on another moment must be resolved first. If one is still open afterwards, or
        // it is already open on this moment, a second one is never stacked on top.
        if (_edit is not null && _editVoiceMoment != momentId && !await ResolveOpenEditAsync())
        {
            return;
        }
        if (_edit is not null)
        {
            return;
        }
        var index = _transcript.IndexOfSecondVoice(momentId);
        if (index < 0)
        {
            return;
        }
        var line = _transcript.Lines[index];
        _edit = new RowEdit(line.Text, line.Text);
        _editSequence = null;
        _editVoiceMoment = momentId;
        // Only the affected row is replaced, so the list redraws just that row with the editor
        // attached.
        _rows[index] = ProtocolRow.From(line, CultureInfo.CurrentUICulture, _edit);
    }

    // SaveVoiceEditAsync(long) — повтор: собирается полная версия в CallViewPage.SaveEdit.cs.

    private async Task RevertVoiceAsync(long momentId)
    {
        // An editor left open on a voice that is being reverted would point at a line that no
        // longer exists, so it is closed first.
        if (_editVoiceMoment == momentId)
        {
            CloseEditor();
        }
        await DecideOverlapAsync(store => store.RevertSecondVoiceAsync(_sessionId, momentId, CancellationToken.None));
    }

    private async Task RejectVoiceAsync(long momentId)
    {
        if (_editVoiceMoment == momentId)
        {
            CloseEditor();
        }
        await DecideOverlapAsync(store => store.RejectSecondVoiceAsync(_sessionId, momentId, CancellationToken.None));
    }

    /// <summary>
    /// Shows the speaker choices for one overlap moment. Dismissing the popup, tapping outside it
    /// or getting an index outside the choice list leaves the moment untouched.
    /// </summary>
    private async Task ChooseVoiceSpeakerAsync(StoredOverlapMoment moment)
    {
        var session = _session;
        if (session is null)
        {
            return;
        }
        var choices = SecondVoiceActions.SpeakerChoices(session, moment, CultureInfo.CurrentUICulture);
        var popup = new SecondVoiceSpeakerPopup(choices, DialogBody.MaxHeightFor(Height));
        var result = await this.ShowPopupAsync<int>(popup);
        if (result is null || result.WasDismissedByTappingOutsideOfPopup
            || result.Result < 0 || result.Result >= choices.Count)
        {
            return;
        }
        var chosen = choices[result.Result];
        // A "new speaker" choice passes a null speaker id to ApplySecondVoiceAsync. Any other
        // choice assigns the existing speaker it names.
        if (chosen.IsNewSpeaker)
        {
            await DecideOverlapAsync(store =>
                store.ApplySecondVoiceAsync(_sessionId, moment.Id, null, CancellationToken.None));
        }
        else
        {
            // The id is copied into a local before the lambda captures it.
            var speakerId = chosen.SpeakerId;
            await DecideOverlapAsync(store =>
                store.SetSecondVoiceSpeakerAsync(_sessionId, moment.Id, speakerId, CancellationToken.None));
        }
    }

    private async Task RevertAutoMoveAsync(long momentId)
    {
        await WriteMoveAsync(store => store.RevertAutoMoveAsync(_sessionId, momentId, CancellationToken.None),
            "возврат автопереноса");
    }

    /// <summary>
    /// The hint button's binding context must be a protocol row whose line carries a suggested
    /// target speaker. That line's sequence alone is moved to the target. Exceptions other than
    /// store errors come out of WriteMoveAsync and are logged here.
    /// </summary>
    private async void OnLineMoveHintClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: ProtocolRow { Line: { } line } }
            || line.MoveHintSpeakerId is not { } target)
        {
            return;
        }
        try
        {
            await WriteMoveAsync(store =>
                    store.MoveUtterancesAsync(_sessionId, [line.Sequence], target),
                "перенос по подсказке");
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Протокол сессии #{SessionId}: перенос по подсказке завершился ошибкой",
                _sessionId);
        }
    }

    /// <summary>
    /// Runs one speaker write against the store and the session snapshot. If either is missing, it
    /// does nothing. If diarization currently forbids merging or moving, it shows the reason
    /// instead. Only SessionStoreException is handled here, and other exceptions reach the caller.
    /// </summary>
    private async Task WriteMoveAsync(Func<SessionStore, Task> write, string what)
    {
        var store = _store.Store;
        var session = _session;
        if (store is null || session is null)
        {
            return;
        }
        var culture = CultureInfo.CurrentUICulture;
        var availability = SpeakerActions.Availability(session, _diarization.GetState(_sessionId), culture);
        if (!availability.CanMergeOrMove)
        {
            ShowNotice(availability.Reason!, info: false);
            return;
        }
        try
        {
            await write(store);
            await AfterSpeakerChangeAsync();
        }
        catch (SessionStoreException error)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: {What} не выполнен ({Code})", _sessionId, what,
                error.Code);
            // A missing session is not treated as a failure. The page is marked as detached from
            // its stored session and refreshed without reloading.
            if (error.Code == StoreErrorCode.SessionNotFound)
            {
                // Сессия удалена с компьютера — протокол остаётся, без внутренней ошибки.
                _sessionGone = true;
                await AfterSpeakerChangeAsync();
                return;
            }
            // Other store errors reload the page before the message, so the protocol matches what
            // the store actually holds.
            await ReloadAsync();
            switch (error.Code)
            {
                case StoreErrorCode.EmptyUtteranceList:
                case StoreErrorCode.InvalidMerge:
                    // Панель сама перечитает состояние — отдельного сообщения не нужно.
                    break;
                default:
                    ShowSpeakerError(EditMessages.StoreError(error.Code, culture));
                    break;
            }
        }
    }

    // PlayVoiceAsync(long, bool) — повтор: собирается полная версия в CallViewPage.Voice.cs.

    private void UpdateVoiceStatus()
    {
        if (_voicePlayer is null)
        {
            return;
        }
        // Picks one of two status texts depending on which voice is playing, then fills in the
        // position and the duration as timecodes.
        var key = _playingFirstVoice ? "Overlaps_FirstVoicePlaying" : "Overlaps_VoicePlaying";
        VoicePlayerStatusLabel.Text = UiText.Format(key, CultureInfo.CurrentUICulture,
            TimeText.Timecode(_voicePlayer.Position), TimeText.Timecode(_voicePlayer.Duration));
    }

    /// <summary>
    /// Finds the line for the requested voice. If there is none, it falls back to the line at the
    /// overlap moment's sequence. When both lookups give a negative index, the view is left as it
    /// was.
    /// </summary>
    private void ScrollToVoiceLine(long momentId, bool firstVoice)
    {
        if (_transcript is null)
        {
            return;
        }
        var index = _transcript.IndexOfVoice(momentId, firstVoice);
        if (index < 0)
        {
            var moment = _session?.Overlaps?.Moments.FirstOrDefault(m => m.Id == momentId);
            if (moment is not null)
            {
                index = _transcript.IndexOf(moment.Sequence);
            }
        }
        if (index >= 0)
        {
            // The follower is told about the jump before scrolling, which happens before the jump
            // button is updated.
            _follower.OnJumpRequested();
            HighlightLine(index);
            ScrollToLine(index);
            UpdateJumpButton();
        }
    }

    /// <summary>
    /// Events from a player that has already been replaced are ignored. Only the Ended and Failed
    /// states close the player, and it is closed without being awaited.
    /// </summary>
    private void OnVoiceStateChanged(CallAudioPlayer player)
    {
        if (!ReferenceEquals(player, _voicePlayer)
            || player.State is not (PlaybackState.Ended or PlaybackState.Failed))
        {
            return;
        }
        _ = CloseVoiceQuietlyAsync();
    }

    private async void OnVoiceStopClicked(object? sender, EventArgs e)
    {
        await CloseVoiceQuietlyAsync();
    }

    /// <summary>
    /// Closing failures are logged with the exception type name only and never reach the event
    /// handlers that call this.
    /// </summary>
    private async Task CloseVoiceQuietlyAsync()
    {
        try
        {
            await CloseVoiceAsync();
        }
        catch (Exception error)
        {
            _logger.LogWarning("Протокол сессии #{SessionId}: плеер второго голоса не закрыт ({ErrorType})",
                _sessionId, error.GetType().Name);
        }
    }

    /// <summary>
    /// The page's state is reset before anything is awaited. Because _voicePlayer is cleared first,
    /// a second close that arrives meanwhile finds no player and does not close the same one twice.
    /// </summary>
    private async Task CloseVoiceAsync()
    {
        HighlightLine(null);
        _voiceTimer?.Stop();
        var player = _voicePlayer;
        _voicePlayer = null;
        if (player is not null && _voiceHandler is not null)
        {
            player.StateChanged -= _voiceHandler;
        }
        _voiceHandler = null;
        _playingFirstVoice = false;
        VoicePlayerPanel.IsVisible = false;
        if (player is not null)
        {
            // Closing and disposing run on a thread-pool thread through Task.Run, not on the
            // calling thread.
            await Task.Run(async () =>
            {
                await player.CloseAsync();
                await player.DisposeAsync();
            });
        }
    }

    /// <summary>Показывает внятное сообщение действия со спикером и не допускает внутреннего текста ошибки.</summary>
    private void ShowSpeakerError(string text)
    {
        ShowNotice(text, info: false);
        // Records that a speaker error has already been shown to the user.
        _speakerErrorShown = true;
    }

    /// <summary>
    /// Rebuilds the participants and new-voice panels from the session and the current diarization
    /// state. Every item carries whether listening is possible right now.
    /// </summary>
    private void ShowSpeakerPanels(StoredSession session)
    {
        var culture = CultureInfo.CurrentUICulture;
        var diarization = _diarization.GetState(_sessionId);
        var canListen = CanListenNow();
        var participants = SpeakerActions.ListedParticipants(session, culture, diarization)
            .Select(speaker => ParticipantItem.From(speaker, culture, canListen))
            .ToList();
        // Недописанное имя нового голоса переживает перерисовку списка.
        var drafts = _shownVoices
            .Where(item => item.Name.Length > 0)
            .ToDictionary(item => item.Card.SpeakerId, item => item.Name);
        var cards = SpeakerActions.NewVoices(session, culture, diarization)
            .Select(card => new NewVoiceItem(card, canListen) { Name = drafts.GetValueOrDefault(card.SpeakerId) ?? string.Empty })
            .ToList();

        // Список участников перестраивается только при реальном изменении — иначе открытое выпадающее меню закрывалось бы
        // само при каждом обновлении состояния прослушивания.
        if (!participants.SequenceEqual(_shownParticipants))
        {
            _shownParticipants = participants;
            BindableLayout.SetItemsSource(ParticipantsLayout, participants);
            SyncParticipantsAutomationIds();
        }
        if (!cards.SequenceEqual(_shownVoices))
        {
            _shownVoices = cards;
            BindableLayout.SetItemsSource(NewVoicesLayout, cards);
            // The new-voice list and its header are hidden together when there are no new voices.
            NewVoicesLayout.IsVisible = cards.Count > 0;
            NewVoicesHeader.IsVisible = cards.Count > 0;
            NewVoicesHeader.Text = SpeakersPanelLayout.NewVoicesHeading(cards.Count, culture);
        }
        var collapse = SpeakerActions.CanCollapseMicrophoneToMe(session);
        OnlyMeAtMicButton.IsVisible = collapse;
        // The platform element's automation id is cleared while the button is hidden and restored
        // when it is shown. This happens only once a native view exists.
        if (!collapse
            && OnlyMeAtMicButton.Handler?.PlatformView is Microsoft.UI.Xaml.DependencyObject stale)
        {
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(stale, string.Empty);
        }
        else if (collapse
                 && OnlyMeAtMicButton.Handler?.PlatformView is Microsoft.UI.Xaml.DependencyObject visible)
        {
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(
                visible, "Protocol_OnlyMeAtMicButton");
        }
        // The total passed includes the participants and the new voices, and the second count is
        // the new voices alone.
        SetSpeakersCounts(participants.Count + cards.Count, cards.Count);
    }

    /// <summary>Проставляет стабильные идентификаторы кнопкам «Это я» в карточках участников.</summary>
    private void SyncParticipantsAutomationIds()
    {
        // Walks two levels down: each card layout, then its direct children. Assign-me buttons are
        // recognized by their text matching the localized action label.
        foreach (var child in ParticipantsLayout.Children)
        {
            if (child is not Layout card)
            {
                continue;
            }
            foreach (var action in card.Children)
            {
                if (action is Button { Text: var text } and Button button
                    && text == AppResources.Protocol_AssignMeAction)
                {
                    UpdateAssignMeButtonAutomationId(button);
                }
            }
        }
    }

    private void OnSpeakerAssignMeBindingContextChanged(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            UpdateAssignMeButtonAutomationId(button);
        }
    }

    /// <summary>
    /// The id is built from the speaker id only when the participant can be assigned, and otherwise
    /// it is empty. The MAUI AutomationId property is written only while it is still empty, since
    /// MAUI allows it to be set once. The native element's id is updated on every call, which
    /// includes clearing it.
    /// </summary>
    private static void UpdateAssignMeButtonAutomationId(Button button)
    {
        var automationId = (button.BindingContext as ParticipantItem) is { CanAssignMe: true } item
            ? $"Protocol_SpeakerAssignMeButton_{item.View.SpeakerId}"
            : string.Empty;
        if (string.IsNullOrEmpty(button.AutomationId) && automationId.Length > 0)
        {
            button.AutomationId = automationId;
        }
        if (button.Handler?.PlatformView is Microsoft.UI.Xaml.DependencyObject platformElement)
        {
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(platformElement, automationId);
        }
    }

    /// <summary>
    /// Does nothing without a participant binding context or an open store. Failures are logged,
    /// not shown.
    /// </summary>
    private async void OnSpeakerAssignMeClicked(object? sender, EventArgs e)
    {
        if (sender is not BindableObject { BindingContext: ParticipantItem item }
            || _store.Store is not { } store)
        {
            return;
        }
        try
        {
            await SpeakerActions.AssignMeAsync(store, _sessionId, item.View.SpeakerId, CancellationToken.None);
            await AfterSpeakerChangeAsync();
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Протокол сессии #{SessionId}: действие «Это я» завершилось ошибкой", _sessionId);
        }
    }

    private async void OnOnlyMeAtMicClicked(object? sender, EventArgs e)
    {
        if (_session is not { } session || _store.Store is not { } store)
        {
            return;
        }

        try
        {
            // A confirmation is needed only when collapsing would discard something: a microphone
            // speaker with a non-blank display name, or a microphone utterance whose speaker was
            // assigned manually. Otherwise the collapse runs directly.
            var hasNamed = session.Speakers.Any(speaker => speaker.Channel == AudioChannelKind.Microphone &&
                            !string.IsNullOrWhiteSpace(speaker.DisplayName));
            var displaced = session.Utterances.Any(utterance =>
                utterance.Channel == AudioChannelKind.Microphone &&
                utterance.SpeakerSource == UtteranceSpeakerSource.Manual);
            if (hasNamed || displaced)
            {
                var title = AppResources.Protocol_OnlyMeAtMicConfirmTitle;
                var body = SpeakerActions.ConfirmCollapseMicBody(session, CultureInfo.CurrentUICulture);
                var confirmed = await ConfirmCollapseMicAsync(
                    title,
                    body,
                    AppResources.Protocol_OnlyMeAtMicAction,
                    AppResources.Common_Cancel);
                if (!confirmed)
                {
                    return;
                }
            }
            await SpeakerActions.CollapseMicToMeAsync(store, _sessionId, CancellationToken.None);
            await AfterSpeakerChangeAsync();
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Протокол сессии #{SessionId}: операция «У микрофона только я» завершилась ошибкой", _sessionId);
        }
    }
}
