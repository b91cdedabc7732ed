using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Extensions;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Resources.Strings;
using torraVik.WinApp.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using torraVik.Core.Playback;

namespace torraVik.WinApp.Pages
{
    /// <summary>Страница просмотра одной записи в новом дизайне: протокол и смысл.</summary>
    public partial class CallViewPage : ContentPage
    {
        /// <summary>Показывает или скрывает строку сведений о звуке.</summary>
        /// <param name="summary">Текст панели или <see langword="null"/>, когда панели нет.</param>
        private void ShowAudioInfo(string? summary)
        {
            AudioInfoLabel.Text = summary ?? string.Empty;
            // Only null hides the label and the separator. An empty string keeps both visible.
            AudioInfoLabel.IsVisible = summary is not null;
            AudioInfoSeparator.IsVisible = summary is not null;
        }

        /// <summary>Скрывает плеер, когда файл есть, но не читается.</summary>
        private void ShowAudioUnreadable()
        {
            PlayerPanel.IsVisible = false;
            ShowAudioInfo(null);
            AudioNotesLabel.IsVisible = false;
            AudioUnavailableLabel.Text = UiText.Get("CallView_AudioUnreadable");
            AudioUnavailableLabel.IsVisible = true;
        }

        /// <summary>Заново собирает панели звука и при необходимости открывает плеер.</summary>
        /// <param name="session">Персистентный слепок открытой записи.</param>
        /// <param name="openAudio">Открыть ли плеер заново, а не только обновить панели.</param>
        private async Task ApplyAudioAsync(StoredSession session, bool openAudio)
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            var info = await CallAudioInspector.InspectAsync(session, CancellationToken.None);
            // If the page was left during inspection, the result is discarded.
            if (!_active)
                return;
            _audio = info;
            var view = AudioStatusText.Build(info, session, culture, _time);
            ShowAudioInfo(view.Summary);
            AudioNotesLabel.Text = string.Join(Environment.NewLine, view.Notes);
            AudioNotesLabel.IsVisible = view.Notes.Count > 0;
            AudioUnavailableLabel.Text = view.Unavailable ?? string.Empty;
            AudioUnavailableLabel.IsVisible = view.Unavailable is not null;
            // The panel stays hidden while audio is suspended, even when playback is possible.
            PlayerPanel.IsVisible = view.PlayerVisible && !_audioSuspended;
            if (!view.PlayerVisible)
            {
                await CloseAudioAsync();
                return;
            }

            if (_audioSuspended)
                return;
            // The player is reopened only on request or when none exists. Otherwise only the
            // panels change.
            if (openAudio || _player is null)
                await OpenPlayerAsync(info);
        }

        /// <summary>Открывает плеер файла: идёт асинхронно, чтобы декодирование не шло внутри обработчика.</summary>
        /// <param name="info">Найденный канал записи с длительностью и рабочей копией.</param>
        private async Task OpenPlayerAsync(CallAudioInfo info)
        {
            // Closing first keeps at most one player, one voice player and one set of wave tracks
            // alive at a time.
            await CloseAudioAsync();
            var player = new CallAudioPlayer(_createOutput, _time, _loggers);
            // The lambda captures this exact player so `OnPlayerStateChanged` can drop events from
            // a player that is no longer current. The delegate is kept in `_stateHandler` so
            // `CloseAudioAsync` can unsubscribe the same instance.
            _stateHandler = _ => PostToUi(() => OnPlayerStateChanged(player));
            player.StateChanged += _stateHandler;
            _player = player;
            _waveformDrawable.Duration = info.Duration;
            _waveformDrawable.Position = TimeSpan.Zero;

            try
            {
                // Opening runs on the thread pool, so decoding does not block the UI thread.
                await Task.Run(() => player.OpenAsync(info, CancellationToken.None));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not reported as an unreadable file.
                throw;
            }
            catch (Exception exc)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: плеер не открыт ({ErrorType})",
                    _sessionId, exc.GetType().Name);
                await CloseAudioAsync();
                ShowAudioUnreadable();
                return;
            }

            // After the await the page may have been left, or another open or close may have
            // replaced `_player`. A stale player must not touch the controls or start waveforms.
            if (!_active || !ReferenceEquals(_player, player))
                return;
            // Opening can finish without throwing and still leave the player in `Failed`. This
            // case gets the same unreadable-file handling as an exception.
            if (player.State == PlaybackState.Failed)
            {
                await CloseAudioAsync();
                ShowAudioUnreadable();
                return;
            }
            StartWaveforms(info);
            UpdatePlayerUi();
            RefreshPosition();
        }

        /// <summary>Передаёт действие в поток интерфейса; если передать не удалось, действие пропускается.</summary>
        /// <param name="action">Действие, которое должно выполниться в потоке интерфейса.</param>
        private void PostToUi(Action action)
        {
            try
            {
                // Player events arrive off the UI thread. If dispatching throws
                // `InvalidOperationException`, the update is dropped rather than crashing the
                // background thread.
                Dispatcher.Dispatch(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Строит волну по тем же файлам, что передал плеер, без второго декодирования.</summary>
        /// <param name="info">Найденные каналы с той же рабочей копией, что открыл плеер.</param>
        private void StartWaveforms(CallAudioInfo info)
        {
            var cancel = new CancellationTokenSource();
            _waveCancel = cancel;
            // The timestamp is used only to log how long the waveform took to build.
            _waveStarted = _time.GetTimestamp();
            try
            {
                foreach (var channel in info.Tracks)
                {
                    var wave = WaveformTrack.Start(channel, cancel.Token);
                    // Every channel other than `Microphone` goes to `_waveThem`. With several such
                    // tracks, the last one wins.
                    if (channel.Channel == AudioChannelKind.Microphone)
                        _waveMe = wave;
                    else
                        _waveThem = wave;
                }
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: волна не построена ({ErrorType})",
                    _sessionId, exc.GetType().Name);
            }
            _waveformDrawable.Me = _waveMe;
            _waveformDrawable.Them = _waveThem;
            WaveformView.Invalidate();
            // `??=` keeps a single timer with a single `Tick` subscription across reopenings.
            _waveTimer ??= CreateTimer(WaveformInterval, OnWaveTick);
            _waveTimer.Start();
        }

        /// <summary>Создаёт таймер интерфейсного потока через диспетчер страницы.</summary>
        private IDispatcherTimer CreateTimer(TimeSpan interval, EventHandler tick)
        {
            var timer = Dispatcher.CreateTimer();
            timer.Interval = interval;
            timer.Tick += tick;
            return timer;
        }

        /// <summary>Обновляет готовую часть волны и останавливает таймер, когда обе дорожки дочитаны.</summary>
        /// <param name="sender">Таймер, подавший событие.</param>
        /// <param name="e">Параметры события MAUI без полезной нагрузки.</param>
        private void OnWaveTick(object? sender, EventArgs e)
        {
            try
            {
                WaveformView.Invalidate();
                UpdatePlayerStatus();
                var waves = Waves();
                // With no tracks at all, the timer stops on the first tick.
                if (waves.Length == 0 || waves.All(wave => wave.IsComplete || wave.IsFailed))
                {
                    _waveTimer?.Stop();
                    var milliseconds = (long)_time.GetElapsedTime(_waveStarted).TotalMilliseconds;
                    if (waves.Any(wave => wave.IsFailed))
                        _logger.LogInformation("Протокол сессии #{SessionId}: волна не построена ({ErrorType})",
                            _sessionId, "WaveformFailed");
                    else
                        _logger.LogInformation("Протокол сессии #{SessionId}: волна готова за {WaveformMs} мс",
                            _sessionId, milliseconds);
                }
            }
            catch (Exception exc)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: волна не обновлена ({ErrorType})",
                    _sessionId, exc.GetType().Name);
            }
        }

        /// <summary>Дорожки волны, которые уже созданы.</summary>
        private WaveformTrack[] Waves() => [.. new[] { _waveMe, _waveThem }.OfType<WaveformTrack>()];

        /// <summary>Процент готовой волны: <see langword="null"/>, когда готово ничего.</summary>
        private int? WaveformPercent()
        {
            var waves = Waves();
            // Tracks that do not yet know their packet count give no percentage instead of 0 %.
            if (waves.Length == 0 || waves.All(wave => wave.TotalPackets <= 0))
                return null;
            var total = waves.Sum(wave => wave.TotalPackets);
            if (total <= 0)
                return null;
            var done = waves.Sum(wave => wave.PacketsRead);
            // For example, microphone 400 of 1000 and other side 1000 of 1000 packets gives 1400 ×
            // 100 / 2000 = 70. The integer division truncates.
            return (int)(done * 100 / total);
        }

        /// <summary>Точка входа из обработчика плеера: не даёт событиям уже закрытого плеера дойти до интерфейса.</summary>
        /// <param name="player">Плеер, подавший событие: чужой файл не должен погасить элементы управления.</param>
        private void OnPlayerStateChanged(CallAudioPlayer player)
        {
            // Events from a player that was already closed or replaced are ignored.
            if (!ReferenceEquals(player, _player))
                return;
            try
            {
                UpdatePlayerUi();
                if (player.State == PlaybackState.Playing)
                {
                    // Starting file playback closes the voice player in the background, so the two
                    // never sound together.
                    if (_voicePlayer is not null)
                        _ = CloseVoiceQuietlyAsync();
                    // The position timer is created once, reused, and runs only while the state is
                    // `Playing`.
                    _positionTimer ??= CreateTimer(PositionInterval, OnPositionTick);
                    _positionTimer.Start();
                }
                else
                    _positionTimer?.Stop();
                RefreshPosition();
            }
            catch (Exception exc)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: состояние плеера не показано ({ErrorType})",
                    _sessionId, exc.GetType().Name);
            }
        }

        /// <summary>Перерисовывает кнопки по состоянию плеера и по фазе записи.</summary>
        private void UpdatePlayerUi()
        {
            var player = _player;
            if (player is null)
                return;
            var phase = _recording.Phase;
            var playable = PlayerControls.CanPlay(player.State, phase);
            PlayPauseButton.Text = player.State == PlaybackState.Playing
                ? AppResources.Player_Pause
                : AppResources.Player_Play;
            PlayPauseButton.IsEnabled = playable;
            Back10Button.IsEnabled = playable;
            Forward10Button.IsEnabled = playable;
            UpdatePlayerStatus();
            var session = _session;
            if (session is not null)
                ShowSpeakerPanels(session);
        }

        /// <summary>Показывает состояние плеера внизу панели.</summary>
        private void UpdatePlayerStatus()
        {
            var player = _player;
            if (player is null)
                return;
            var text = PlayerControls.StatusText(
                player.State, player.Problem, player.DamagedAt, _recording.Phase, WaveformPercent(),
                System.Globalization.CultureInfo.CurrentUICulture);
            // Text is assigned only when it changes, because this runs on every wave tick.
            if (!string.Equals(PlayerStatusLabel.Text, text ?? string.Empty, StringComparison.Ordinal))
                PlayerStatusLabel.Text = text ?? string.Empty;
            PlayerStatusLabel.IsVisible = text is not null;
        }

        /// <summary>Реагирует на смену фазы записи: ставит плеер на паузу, закрывает озвучку и обновляет страницу.</summary>
        /// <param name="phase">Новая фаза записи.</param>
        private async void OnRecordingPhaseChanged(RecordingPhase phase)
        {
            try
            {
                // This is true only when the phase is `Saved` and the last outcome has a session.
                _savedOpening = phase == RecordingPhase.Saved
                                && RecordingStatusText.HasSession(_recording.LastOutcome);
                var player = _player;
                if (player is not null && player.State == PlaybackState.Playing
                    && !PlayerControls.CanPlay(PlaybackState.Playing, phase))
                    await RunPlayerAsync(p => p.PauseAsync(), whileRecording: true);
                UpdatePlayerUi();

                // `CanPlay` with `Ready` asks whether the phase allows any playback at all,
                // regardless of the current player state.
                if (_voicePlayer is not null && !PlayerControls.CanPlay(PlaybackState.Ready, phase))
                    await CloseVoiceAsync();

                await RefreshOverlapsAsync();
                // The reload runs only after recording has ended and only if the audio was already
                // available. Unavailable audio is not reinspected here.
                if (phase is RecordingPhase.Idle or RecordingPhase.Saved or RecordingPhase.Completed)
                {
                    var wave = _audio;
                    if (wave is not null && wave.Availability == CallAudioAvailability.Available)
                        await ReloadAsync(true);
                }
                if (phase is RecordingPhase.Idle or RecordingPhase.Saved or RecordingPhase.Completed)
                    TryShowOfferAsync(OfferPause);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Протокол сессии #{SessionId}: смена фазы записи не обработана",
                    _sessionId);
            }
        }

        /// <summary>Начинает или останавливает воспроизведение.</summary>
        private async void OnPlayPauseClicked(object? sender, EventArgs e)
        {
            var player = _player;
            // Нажатие «воспроизвести» отпускает прокрутку за реплику: следующее совпадение её вернёт.
            if (player is not null && player.State != PlaybackState.Playing)
                _follower.OnJumpRequested();
            await RunPlayerAsync(p => p.State == PlaybackState.Playing ? p.PauseAsync() : p.PlayAsync());
        }

        /// <summary>Переходит на десять секунд назад.</summary>
        private async void OnBack10Clicked(object? sender, EventArgs e)
        {
            await RunPlayerAsync(p => p.SkipAsync(-CallAudioPlayer.SkipStep), followLine: true);
        }

        /// <summary>Переходит на десять секунд вперёд.</summary>
        private async void OnForward10Clicked(object? sender, EventArgs e)
        {
            await RunPlayerAsync(p => p.SkipAsync(CallAudioPlayer.SkipStep), followLine: true);
        }

        /// <summary>Переходит к началу реплики; реплика без отметки в записи ведёт к концу записи.</summary>
        /// <param name="sender">Элемент временного кода, контекст привязки которого — строка протокола.</param>
        /// <param name="e">Параметры события MAUI без полезной нагрузки.</param>
        private async void OnTimecodeClicked(object? sender, EventArgs e)
        {
            if (sender is not BindableObject { BindingContext: ProtocolRow row } || _player is not { } player)
                return;
            // `PositionOf` gives null for a line without a mark in the recording, which sends
            // playback to the end.
            var target = StoredAudioTimeline.PositionOf(row.Line.Start, player.Duration) ?? player.Duration;
            await RunPlayerAsync(p => p.SeekAsync(target), followLine: true);
        }

        /// <summary>Переходит к моменту, на который нажали в графике волны.</summary>
        /// <param name="sender">График, на который нажали.</param>
        /// <param name="e">Параметры жеста MAUI, включая расположение нажатия относительно графика.</param>
        private async void OnWaveformTapped(object? sender, TappedEventArgs e)
        {
            if (_player is not { } player || e.GetPosition(WaveformView) is not { } point)
                return;
            // The tap's X coordinate is mapped proportionally across the graph width onto the
            // duration.
            var target = PlayerControls.PositionAtX(point.X, WaveformView.Width, player.Duration);
            await RunPlayerAsync(p => p.SeekAsync(target), followLine: true);
        }

        /// <summary>Выполняет команду плеера асинхронно и перерисовывает кнопки; запоздалый ответ после закрытия игнорируется.</summary>
        /// <param name="command">Команда плеера: получает тот же объект, который держит вызывающий код.</param>
        /// <param name="whileRecording">Команда идёт и при записи, когда плеер недоступен (пауза при её начале).</param>
        private async Task RunPlayerAsync(Func<CallAudioPlayer, Task> command, bool followLine = false, bool whileRecording = false)
        {
            var player = _player;
            // `&&` binds tighter than `||`. The command is skipped when there is no player, or
            // when the phase forbids playback and the call does not pass `whileRecording`.
            if (player is null || !whileRecording && !PlayerControls.CanPlay(player.State, _recording.Phase))
                return;
            try
            {
                // Прокрутка отпускается сразу, до ответа плеера.
                if (followLine)
                    _follower.OnJumpRequested();
                // The command receives the player captured above, not `_player`. It acts on the
                // same object even if the page switches players meanwhile.
                await Task.Run(() => command(player));
            }
            catch (Exception exc) when (exc is InvalidOperationException or PlaybackOutputException)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: команда плеера не выполнена ({ErrorType})",
                    _sessionId, exc.GetType().Name);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Протокол сессии #{SessionId}: команда плеера завершилась ошибкой",
                    _sessionId);
            }
            // Controls are refreshed only if this player is still the current one.
            if (ReferenceEquals(player, _player))
            {
                UpdatePlayerUi();
                RefreshPosition();
            }
        }

        /// <summary>Вызывает <see cref="CloseAudioAsync"/> и поглощает сбой вывода.</summary>
        private async Task CloseAudioQuietlyAsync()
        {
            try
            {
                await CloseAudioAsync();
            }
            catch (Exception exc)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: плеер не закрыт ({ErrorType})",
                    _sessionId, exc.GetType().Name);
            }
        }

        private void ResumeAudio() => _audioSuspended = false;

        /// <summary>Закрывает вывод, таймеры и график; зависшую загрузку не ждёт дольше ограничения.</summary>
        /// <param name="beforeDelete">Записать в журнал, что плеер закрыт перед удалением сессии.</param>
        private async Task CloseAudioAsync(bool beforeDelete = false)
        {
            var started = _time.GetTimestamp();
            // The voice player is closed before the file player, so two outputs never stay open
            // together.
            await CloseVoiceAsync();
            if (beforeDelete)
                _audioSuspended = true;
            _positionTimer?.Stop();
            _waveTimer?.Stop();
            var waves = Waves();
            _waveMe = null;
            _waveThem = null;
            _waveformDrawable.Me = null;
            _waveformDrawable.Them = null;
            // The exchange takes the token source exactly once. Another close that runs at the
            // same time gets null, so it neither cancels nor disposes the source a second time.
            var cancel = Interlocked.Exchange(ref _waveCancel, null);
            // Fields are cleared before the first await below. Calls that arrive while closing is
            // in progress then see no player and skip it.
            var player = _player;
            _player = null;
            if (player is not null && _stateHandler is not null)
                player.StateChanged -= _stateHandler;
            _stateHandler = null;

            // Волна останавливается раньше, чем закрывается плеер.
            cancel?.Cancel();
            foreach (var wave in waves)
                wave.Dispose();
            try
            {
                // If the wave tracks do not stop within `WaveformCloseTimeout`, closing logs a
                // warning and continues with the player anyway.
                await Task.WhenAll(waves.Select(static wave => wave.Completion))
                    .WaitAsync(WaveformCloseTimeout);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Протокол сессии #{SessionId}: волна не остановилась за {Seconds} с",
                    _sessionId, WaveformCloseTimeout.TotalSeconds);
            }

            if (player is not null)
                await Task.Run(async () =>
                {
                    await player.CloseAsync();
                    await player.DisposeAsync();
                });
            // The source is disposed only after the waits, so tracks still observing its token are
            // not left with a disposed source.
            cancel?.Dispose();
            // Controls are reset only when something was actually open, so closing an empty page
            // does no redraw.
            if (player is not null || waves.Length > 0)
            {
                UpdateHighlight(null);
                WaveformView.Invalidate();
                PlayerStatusLabel.IsVisible = false;
            }
            if (beforeDelete)
                _logger.LogInformation(
                    "Протокол сессии #{SessionId}: плеер закрыт перед удалением за {CloseMs} мс",
                    _sessionId, (long)_time.GetElapsedTime(started).TotalMilliseconds);
        }

        /// <summary>Открывает диалог повторной транскрибации и запускает её с выбранными параметрами.</summary>
        /// <param name="sender">Кнопка повторной транскрибации.</param>
        /// <param name="e">Параметры события MAUI без полезной нагрузки.</param>
        private async void OnRetranscribeClicked(object? sender, EventArgs e)
        {
            if (_session is null || _retranscription is null) return;
            // The button stays disabled after a successful start. `SetRetranscribing(false)` from
            // the completed, cancelled or failed handlers re-enables it.
            RetranscribeButton.IsEnabled = false;
            try
            {
                // Returning here still runs the `finally` block, which re-enables the button.
                if (_store.Store is not { } store)
                    return;

                var availability = await store.GetSessionAudioAvailabilityAsync(
                    _sessionId, CancellationToken.None).ConfigureAwait(true);
                var popup = new RetranscribeDialogPopup(
                    availability,
                    _services.GetService<IFilePickers>());
                var result = await this.ShowPopupAsync<bool>(popup, PopupOptions.Empty, CancellationToken.None);

                // Tapping outside the popup or a false result both mean nothing is started.
                if (result is null || result.WasDismissedByTappingOutsideOfPopup || !result.Result)
                    return;

                var options = popup.Options;

                SetRetranscribing(true);
                RetranscribeProgressBar.Progress = 0;
                RetranscribeStageLabel.Text = AppResources.Retranscribe_StageValidating;
                RetranscribeEtaLabel.Text = string.Empty;
                RetranscribeProgressCard.IsVisible = true;
                // The start is not awaited. Progress and the outcome arrive through the
                // retranscription events.
                _ = _retranscription.StartAsync(_sessionId, options);
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Ошибка при открытии диалога повторной транскрибации #{SessionId}", _sessionId);
                SetRetranscribing(false);
            }
            finally
            {
                // The button is re-enabled only if retranscription did not start.
                if (!_isRetranscribing)
                {
                    RetranscribeButton.IsEnabled = true;
                }
            }
        }

        /// <summary>Запрашивает отмену повторной транскрибации.</summary>
        /// <param name="sender">Кнопка «Отменить» на панели прогресса.</param>
        /// <param name="e">Параметры события MAUI без полезной нагрузки.</param>
        private void OnRetranscribeCancelClicked(object? sender, EventArgs e)
        {
            _retranscription?.Cancel(_sessionId);
        }

        /// <summary>Обновляет панель прогресса повторной транскрибации.</summary>
        /// <param name="sessionId">Код созвона сообщения о прогрессе.</param>
        /// <param name="progress">Доля, метка и прогноз остатка.</param>
        private void OnRetranscriptionProgressChanged(long sessionId, RetranscriptionProgress progress)
        {
            if (sessionId != _sessionId) return;
            // Progress for this session locks the action buttons even if this page did not start
            // the run.
            if (!_isRetranscribing) SetRetranscribing(true);
            RetranscribeProgressCard.IsVisible = true;
            // For example, a percent of 45 becomes 0.45. Values outside 0–100 are clamped to the
            // bar's range.
            RetranscribeProgressBar.Progress = Math.Clamp(progress.PercentCompleted / 100d, 0d, 1d);
            RetranscribeStageLabel.Text = FormatRetranscriptionStage(progress);
            RetranscribeEtaLabel.Text = FormatRetranscriptionEta(progress.EstimatedTimeRemaining);
        }

        /// <summary>Перезагружает страницу после успешной повторной транскрибации.</summary>
        /// <param name="sessionId">Код завершившегося созвона.</param>
        /// <param name="result">Итог повторной транскрибации.</param>
        private async void OnRetranscriptionCompleted(long sessionId, RetranscriptionResult result)
        {
            if (sessionId != _sessionId) return;
            RetranscribeProgressCard.IsVisible = false;
            SetRetranscribing(false);
            try
            {
                await ReloadAsync(false);
                ShowNotice(AppResources.Retranscribe_SuccessNotice, false);
                Changed?.Invoke(_sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при перезагрузке созвона #{SessionId} после повторной транскрибации", _sessionId);
            }
        }

        /// <summary>Сообщает об отмене: пользователем или из-за идущей записи.</summary>
        /// <param name="sessionId">Код созвона сообщения об отмене.</param>
        private void OnRetranscriptionCancelled(long sessionId)
        {
            if (sessionId != _sessionId) return;
            RetranscribeProgressCard.IsVisible = false;
            SetRetranscribing(false);
            // The reason for cancellation is inferred from the recording phase at the moment the
            // event is handled.
            var duringRecording = _recording.Phase
                                  is RecordingPhase.Starting
                                  or RecordingPhase.Recording
                                  or RecordingPhase.Stopping;
            ShowNotice(
                duringRecording
                    ? AppResources.Retranscribe_CancelledByRecording
                    : AppResources.Retranscribe_CancelledByUser,
                false);
        }

        /// <summary>Показывает ошибку повторной транскрибации и снимает флаг выполнения.</summary>
        /// <param name="sessionId">Код созвона сообщения об ошибке.</param>
        /// <param name="ex">Сбой повторной транскрибации.</param>
        private void OnRetranscriptionFailed(long sessionId, Exception ex)
        {
            if (sessionId != _sessionId) return;
            RetranscribeProgressCard.IsVisible = false;
            SetRetranscribing(false);
            // The exception message is shown to the user as is.
            ShowNotice(ex.Message, false);
        }

        // Пока идёт повторная транскрибация, кнопки действий с созвоном заблокированы.
        private void SetRetranscribing(bool isRunning)
        {
            _isRetranscribing = isRunning;
            RetranscribeButton.IsEnabled = !isRunning;
            ExportMarkdownButton.IsEnabled = !isRunning;
            ExportDocxButton.IsEnabled = !isRunning;
            DeleteButton.IsEnabled = !isRunning;
            RenameButton.IsEnabled = !isRunning;
        }
    }
}
