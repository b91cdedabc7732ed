/*
 * Runs a first-run wizard page in which a flow object holds the current step and its marks. The
 * page shows only that step's section, restyles the side list of step rows, and enables Next and
 * Back from conditions built from model-setup state, licence acceptance and the name check.
 * Startup runs once on first appearance, settings are read only after it, and Next stays disabled
 * until then. Leaving a step commits its state to the session before the flow advances. The Sound
 * step runs a live microphone and speaker check, and a generation counter drops late async results
 * from an abandoned entry.
 */
using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Settings;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using torraVik.Windows.Audio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Мастер первого запуска: пошаговый сценарий с боковым списком шагов.
/// Пройденный шаг отмечается галочкой (✓).
/// </summary>
public partial class FirstRunPage : ContentPage
{
    // Модель (шаг «Модель»).
    private bool _includeDiarization = true;
    /// <summary>
    /// When true, Conditions also requires the separation model to be ready before Next is allowed.
    /// </summary>
    private bool _includeSeparation = true;
    /// <summary>
    /// Starts true so the name check does not block Next before the name field has been validated.
    /// </summary>
    private bool _meNameValid = true;
    private string _phrase = string.Empty;

    // Звук (шаг «Звук»).
    private AudioDeviceLists _lists = new(
        Array.Empty<AudioDeviceInfo>(),
        Array.Empty<AudioDeviceInfo>(),
        false
    );
    /// <summary>
    /// Picker indices map straight into these lists, so FillSoundPickers replaces each list
    /// together with its picker's ItemsSource.
    /// </summary>
    private IReadOnlyList<DeviceOption> _microphones = Array.Empty<DeviceOption>();
    private IReadOnlyList<DeviceOption> _speakers = Array.Empty<DeviceOption>();
    /// <summary>
    /// Placeholder selectors; entering the Sound step overwrites both from the saved recording
    /// settings.
    /// </summary>
    private string _microphoneSelector = "communications";
    private string _speakerSelector = "console";

    /// <summary>
    /// Builds the step rows in wizard order, prepares every step, and shows the first step without
    /// logging it, because startup has not run yet.
    /// </summary>
    public FirstRunPage(IServiceProvider services, FirstRunMode mode)
    {
        // Checked before InitializeComponent so a null provider fails before any UI is built.
        ArgumentNullException.ThrowIfNull(services);
        InitializeComponent();

        _services = services;
        _mode = mode;
        _flow = new FirstRunFlow(mode);
        _session = services.GetRequiredService<FirstRunSession>();
        _settings = services.GetRequiredService<SettingsService>();
        _startup = services.GetRequiredService<AppStartup>();
        _logger = services.GetRequiredService<ILogger<FirstRunPage>>();
        // The returned mark stays alive for the whole wizard; Cleanup disposes it and sets it to
        // null.
        _activityMark = services.GetRequiredService<AppActivity>().Begin(
            ActivityKind.FirstRun
        );

        // Each row ties a step to its side-list controls and to the localisation key used as the
        // button's accessibility description.
        _rows =
        [
            new StepRow(
                FirstRunStep.Privacy,
                StepRowPrivacy,
                StepButtonPrivacy,
                StepBackPrivacy,
                StepDotPrivacy,
                StepMarkPrivacy,
                StepTextPrivacy,
                "FirstRun_Nav_Privacy"
            ),
            new StepRow(
                FirstRunStep.Model,
                StepRowModel,
                StepButtonModel,
                StepBackModel,
                StepDotModel,
                StepMarkModel,
                StepTextModel,
                "FirstRun_Nav_Model"
            ),
            new StepRow(
                FirstRunStep.Sound,
                StepRowSound,
                StepButtonSound,
                StepBackSound,
                StepDotSound,
                StepMarkSound,
                StepTextSound,
                "FirstRun_Nav_Sound"
            ),
            new StepRow(
                FirstRunStep.Usage,
                StepRowUsage,
                StepButtonUsage,
                StepBackUsage,
                StepDotUsage,
                StepMarkUsage,
                StepTextUsage,
                "FirstRun_Nav_Usage"
            ),
            new StepRow(
                FirstRunStep.Ready,
                StepRowReady,
                StepButtonReady,
                StepBackReady,
                StepDotReady,
                StepMarkReady,
                StepTextReady,
                "FirstRun_Nav_Ready"
            ),
        ];

        // All steps are prepared up front, before ShowStep; only entering a step starts its live
        // work.
        InitializeModelStep(services);
        InitializeSoundStep(services);
        InitializeUsageStep();
        InitializeReadyStep(services);
        // Unloading runs Cleanup even when the page is left without LeaveAsync, so the sound check
        // and activity mark do not outlive the page.
        Unloaded += OnPageUnloaded;
        // Next is still disabled here because _ready is false; OnAppearing shows the step again
        // with logging.
        ShowStep(false);
    }

    /// <summary>Режим запуска мастера.</summary>
    public FirstRunMode Mode
    {
        get => _mode;
    }

    /// <summary>
    /// async void entry point; _started makes startup and the first logged ShowStep run only on the
    /// first appearance.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_started)
        {
            return;
        }

        _started = true;

        // Тот же старт, что и у оболочки: настройки читаются после него.
        try
        {
            // LoadSettingsValues runs only after a successful startup; on failure the controls
            // keep their constructor defaults.
            await _startup.RunAsync();
            LoadSettingsValues();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: старт приложения не завершился");
        }

        // Set even after a startup failure, so the wizard can still be navigated instead of
        // staying locked.
        _ready = true;
        // The model step is subscribed only once the page is ready, after startup has run.
        SubscribeModelStep();
        // Logs the step this time, unlike the constructor call.
        ShowStep(true);
    }

    // Навигация мастера: матрица кнопок, боковой список шагов и передача
    // состояния из шагов в сеанс.

    private void ShowStep(bool logStep = true)
    {
        var step = _flow.Current;
        // The default branch covers Ready and any other value.
        TitleLabel.Text = UiText.Get(
            step switch
            {
                FirstRunStep.Privacy => "FirstRun_Privacy_Title",
                FirstRunStep.Model => "FirstRun_Model_Title",
                FirstRunStep.Sound => "FirstRun_Sound_Title",
                FirstRunStep.Usage => "FirstRun_Usage_Title",
                _ => "FirstRun_Ready_Title",
            }
        );

        // Exactly one section is visible, the one matching the current step.
        PrivacySection.IsVisible = step == FirstRunStep.Privacy;
        ModelSection.IsVisible = step == FirstRunStep.Model;
        SoundSection.IsVisible = step == FirstRunStep.Sound;
        UsageSection.IsVisible = step == FirstRunStep.Usage;
        ReadySection.IsVisible = step == FirstRunStep.Ready;

        // The side list and buttons are redrawn before the step-specific entry runs.
        RenderSteps();
        RenderButtons();
        if (logStep)
        {
            _session.LogStep(step, _mode);
        }

        // Sound and Ready are started without awaiting, so ShowStep returns before their async
        // work completes.
        switch (step)
        {
            case FirstRunStep.Model:
                EnterModelStep();
                break;
            case FirstRunStep.Sound:
                _ = EnterSoundStepAsync();
                break;
            case FirstRunStep.Usage:
                RenderUsage();
                break;
            case FirstRunStep.Ready:
                _ = EnterReadyStepAsync();
                break;
        }
    }

    /// <summary>
    /// Rows whose step is missing from the flow are hidden. The number comes from the step's
    /// position in AllSteps, so it stays fixed when other rows are hidden: Sound at index 2 shows
    /// "3".
    /// </summary>
    private void RenderSteps()
    {
        foreach (var row in _rows)
        {
            var state = _flow.Steps.FirstOrDefault(value => value.Step == row.Step);
            row.Row.IsVisible = state is not null;
            if (state is null)
            {
                continue;
            }

            var current = state.Mark == FirstRunStepMark.Current;
            var done = state.Mark == FirstRunStepMark.Done;

            // Пройденный шаг отмечается галочкой, остальные — номером.
            row.Mark.Text = done ? "✓" : (Array.IndexOf(AllSteps, row.Step) + 1).ToString(CultureInfo.InvariantCulture);

            // Style precedence: done wins over current, which wins over the plain style.
            UseStyle(row.Back, current ? "WizardStepRowCurrentBorder" : "WizardStepRowBorder");
            UseStyle(
                row.Dot,
                done ? "WizardStepDotDoneBorder"
                    : current ? "WizardStepDotCurrentBorder" : "WizardStepDotBorder"
            );
            UseStyle(
                row.Mark,
                done ? "WizardStepMarkDoneLabel"
                    : current ? "WizardStepMarkCurrentLabel" : "WizardStepMarkLabel"
            );
            UseStyle(row.Text, current || done ? "WizardStepTextActiveLabel" : "WizardStepTextLabel");

            // The current row stays enabled but OnStepClicked ignores it; every row is disabled
            // while an async transition is running.
            row.Button.IsEnabled = (state.Clickable || current) && !_busy;
            SemanticProperties.SetDescription(row.Button, UiText.Get(row.LabelKey));
            // Only the current row carries the "current step" hint; other rows get an empty hint.
            SemanticProperties.SetHint(row.Button, current ? UiText.Get("FirstRun_StepCurrent") : string.Empty);
        }
    }

    /// <summary>
    /// Leaves the element's style unchanged if there is no application, the key is missing, or the
    /// resource is not a Style.
    /// </summary>
    private static void UseStyle(VisualElement element, string key)
    {
        if (
            Application.Current is not null
            && Application.Current.Resources.TryGetValue(key, out var resource)
            && resource is Style style
        )
        {
            element.Style = style;
        }
    }

    private void RenderButtons()
    {
        NextButton.Text = UiText.Get(_flow.NextLabelKey);
        BackButton.Text = UiText.Get(_flow.BackLabelKey);
        BackButton.IsVisible = _flow.CanGoBack;
        BackButton.IsEnabled = !_busy;
        // Next needs four things: finished startup, no running transition, an unfinished wizard,
        // and the flow's approval of the current conditions.
        NextButton.IsEnabled = _ready && !_busy && !_finished && _flow.CanGoNext(Conditions());
    }

    /// <summary>
    /// An optional component that is excluded counts as ready. For example, with
    /// _includeDiarization false and DiarizationReady false, the diarization flag is still true.
    /// Installing is true while the model is downloading or installing.
    /// </summary>
    private FirstRunConditions Conditions()
    {
        var model = _modelSetup.Current;
        var installing = model.State is ModelSetupState.Downloading or ModelSetupState.Installing;
        return new FirstRunConditions(
            model.SpeechReady,
            !_includeDiarization || model.DiarizationReady,
            _eulaAccepted,
            _meNameValid,
            installing,
            !_includeSeparation || model.SeparationReady
        );
    }

    /// <summary>
    /// The row is found by comparing the sender with each row's button reference. Exceptions are
    /// logged because an async void handler has no caller to catch them.
    /// </summary>
    private async void OnStepClicked(object? sender, EventArgs e)
    {
        try
        {
            var row = _rows.FirstOrDefault(value => value.Button == sender);
            if (row is null || _busy || _finished || row.Step == _flow.Current)
            {
                return;
            }

            // The sound check is stopped before the flow moves to another step.
            await LeaveStepAsync();
            _flow.GoTo(row.Step);
            ShowStep();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: переход по списку шагов не выполнен");
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try
        {
            if (_busy || _finished)
            {
                return;
            }

            // In these modes Back acts as cancel and closes the wizard instead of stepping back.
            if (_mode is FirstRunMode.Repeat or FirstRunMode.Update)
            {
                // В повторе и обновлении «Отмена» закрывает мастер: настройки уже
                // приняты, возвращаться некуда.
                await LeaveAsync();
                return;
            }

            // Leaving the step comes before moving back so the Sound step's check is stopped
            // first.
            await LeaveStepAsync();
            _flow.Back();
            ShowStep();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: «Назад» не выполнено");
        }
    }

    private async void OnNextClicked(object? sender, EventArgs e)
    {
        try
        {
            await GoNextAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: «Далее» не выполнено");
            // Clears the busy flag and redraws the buttons again after a failed transition, so the
            // wizard is not left locked.
            _busy = false;
            RenderButtons();
        }
    }

    private async Task GoNextAsync()
    {
        // Conditions are captured once, before any await, and the same snapshot is later passed to
        // _flow.Next.
        var conditions = Conditions();
        if (_busy || _finished || !_ready || !_flow.CanGoNext(conditions))
        {
            return;
        }

        // Setting busy and redrawing disables the step list and buttons for the whole async
        // commit.
        _busy = true;
        RenderSteps();
        RenderButtons();
        try
        {
            // Состояние покидаемого шага фиксируется до ухода.
            var leaving = _flow.Current;
            await LeaveStepAsync();
            // Each step commits to the session on the way out: devices on Sound, licence usage on
            // Usage, completion on Ready.
            switch (leaving)
            {
                case FirstRunStep.Sound:
                    await _session.SaveDevicesAsync(_microphoneSelector, _speakerSelector);
                    break;
                case FirstRunStep.Usage:
                    await _session.AcceptLicenseAsync(SelectedUsage);
                    break;
                case FirstRunStep.Ready:
                    // If completion reports false, the wizard stays on Ready; the finally block
                    // still clears busy.
                    if (!await CompleteReadyAsync())
                    {
                        return;
                    }

                    break;
            }

            _flow.Next(conditions);
            // After the last step, the update service is told the first run completed, then the
            // page is left.
            if (_flow.IsFinished)
            {
                _services.GetRequiredService<UpdateService>().OnFirstRunCompleted();
                await LeaveAsync();
            }
            else
            {
                ShowStep();
            }
        }
        finally
        {
            // Once finished the page has been left, so the controls are not redrawn.
            _busy = false;
            if (!_finished)
            {
                RenderSteps();
                RenderButtons();
            }
        }
    }

    private Task LeaveStepAsync()
    {
        // Only the Sound step holds a running check that must be stopped when leaving it.
        return _flow.Current == FirstRunStep.Sound ? StopSoundStepAsync() : Task.CompletedTask;
    }

    private async Task LeaveAsync()
    {
        // _finished makes this method act only once; later calls return immediately.
        if (_finished)
        {
            return;
        }

        _finished = true;
        Cleanup();
        // When pushed onto a stack, the page pops back. When it is the root, the window's root is
        // replaced by a NavigationPage holding CallsPage.
        if (Navigation.NavigationStack.Count > 1)
        {
            await Navigation.PopAsync();
            return;
        }

        if (Window is not null)
        {
            Window.Page = new NavigationPage(new CallsPage(_services));
        }
    }

    private void OnPageUnloaded(object? sender, EventArgs e)
    {
        Cleanup();
    }

    /// <summary>
    /// This can run twice, from LeaveAsync and then Unloaded. The timer and sound-stop guards
    /// tolerate that, and clearing the mark means it is disposed only once.
    /// </summary>
    private void Cleanup()
    {
        UnsubscribeModelStep();
        StopSoundTimer();
        // Not awaited, so cleanup returns before the background stop finishes.
        _ = StopSoundStepAsync();

        _activityMark?.Dispose();
        _activityMark = null;
    }

    // Шаг «Звук»: проверка микрофона и колонок без звонка. Таймер обновления
    // работает только пока шаг открыт.

    private async Task EnterSoundStepAsync()
    {
        // Each entry takes a new generation. An exit or re-entry changes the counter, so results
        // that arrive late from this entry are discarded.
        var generation = ++_soundGeneration;
        _soundActive = true;
        _tonePlaying = false;
        _lastTone = null;

        // Запомненные устройства берутся сразу: список устройств может идти долго.
        var recording = _settings.Current.Recording;
        // The saved selectors are read before the device enumeration is awaited, because that
        // enumeration may be slow.
        _microphoneSelector = recording.Microphone;
        _speakerSelector = recording.Speaker;

        try
        {
            _lists = await _devices.GetAsync();
            // The step was left or re-entered while devices were listed, so this entry stops here.
            if (generation != _soundGeneration)
            {
                return;
            }

            FillSoundPickers();
            // The device-change handler is attached at most once and detached in
            // StopSoundStepAsync.
            if (!_devicesSubscribed)
            {
                _devicesSubscribed = true;
                _devices.Changed += OnSoundDevicesChanged;
            }

            // Старт драйвера на фоне: при проблеме со звуком эта установка не
            // должна тормозить переход по шагам.
            var microphone = _microphoneSelector;
            var speaker = _speakerSelector;
            // The selectors are copied into locals so the background start uses the values from
            // this moment even if the pickers change meanwhile.
            await Task.Run(
                () => _sound.StartAsync(microphone, speaker),
                CancellationToken.None
            );
            // The step was left while the start was running. The stop that ran then may have come
            // too early, so the freshly started check is stopped here.
            if (generation != _soundGeneration)
            {
                await Task.Run(_sound.StopAsync, CancellationToken.None);
                return;
            }

            UpdateSound();
            StartSoundTimer();
        }
        catch (InvalidOperationException)
        {
            // Идёт запись звонка: проверка звука ей не мешает.
            _logger.LogWarning("Мастер: проверка звука не началась — идёт запись");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: проверка звука не началась");
        }
    }

    private async Task StopSoundStepAsync()
    {
        // Returns at once if the check is not active, which makes repeated calls from Cleanup and
        // step changes harmless.
        if (!_soundActive)
        {
            return;
        }

        _soundActive = false;
        // Increments the generation so any entry or device refresh still awaiting sees a mismatch
        // and drops its result.
        _soundGeneration++;
        StopSoundTimer();
        if (_devicesSubscribed)
        {
            _devicesSubscribed = false;
            _devices.Changed -= OnSoundDevicesChanged;
        }

        // Cancels a tone that is still playing; the tone handler treats the cancellation as
        // silent.
        _toneCancel?.Cancel();

        try
        {
            await Task.Run(_sound.StopAsync, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Only the exception type is logged when the stop fails.
            _logger.LogWarning(
                "Мастер: проверка звука не остановлена ({ErrorType})",
                exception.GetType().Name
            );
        }
    }

    private void StartSoundTimer()
    {
        // At most one timer, created only while the check is active.
        if (_soundTimer is not null || !_soundActive)
        {
            return;
        }

        // A dispatcher timer, so each tick runs on the UI thread and may touch controls.
        var timer = Dispatcher.CreateTimer();
        timer.Interval = SoundTick;
        timer.Tick += OnSoundTick;
        timer.Start();
        _soundTimer = timer;
    }

    private void StopSoundTimer()
    {
        if (_soundTimer is null)
        {
            return;
        }

        _soundTimer.Stop();
        _soundTimer.Tick -= OnSoundTick;
        _soundTimer = null;
    }

    private void OnSoundTick(object? sender, EventArgs e)
    {
        // Ticks are skipped while the check is inactive or not yet running.
        if (!_soundActive || !_sound.IsRunning)
        {
            return;
        }

        UpdateSound();
    }

    private void UpdateSound()
    {
        // Output counts as present if enumeration failed (the answer is unknown), any render
        // device exists, or _outputFake is set.
        var hasOutput = _lists.Failed || _lists.Render.Count > 0 || _outputFake;

        var view = SoundCheckText.Build(_sound.Levels, _lastTone, _tonePlaying, hasOutput);

        // The 0.001 tolerance avoids setting the bar's progress on every tick when the level has
        // barely changed.
        if (Math.Abs(SoundMicrophoneBar.Progress - view.MicrophoneFill) > 0.001)
        {
            SoundMicrophoneBar.Progress = view.MicrophoneFill;
        }

        if (Math.Abs(SoundSpeakerBar.Progress - view.SpeakerFill) > 0.001)
        {
            SoundSpeakerBar.Progress = view.SpeakerFill;
        }

        ShowText(SoundMicrophoneStatusLabel, view.MicrophoneStatusText);
        ShowText(SoundSpeakerStatusLabel, view.SpeakerStatusText);
        ShowText(SoundHintLabel, view.HintText);

        // Visibility and enabled state are written only when they differ, again to avoid needless
        // updates each tick.
        if (SoundOpenSettingsButton.IsVisible != view.ShowOpenPrivacySettings)
        {
            SoundOpenSettingsButton.IsVisible = view.ShowOpenPrivacySettings;
        }

        if (SoundToneButton.IsEnabled != view.ToneEnabled)
        {
            SoundToneButton.IsEnabled = view.ToneEnabled;
        }
    }

    private static void ShowText(Label label, string? text)
    {
        // A null or empty text hides the label; any non-empty text shows it.
        var value = text ?? string.Empty;
        if (!string.Equals(label.Text, value, StringComparison.Ordinal))
        {
            label.Text = value;
        }

        var visible = value.Length > 0;
        if (label.IsVisible != visible)
        {
            label.IsVisible = visible;
        }
    }

    private void FillSoundPickers()
    {
        var culture = CultureInfo.CurrentUICulture;
        // Option lists are rebuilt from the current device lists and current selectors; the UI
        // culture is passed to build them.
        _microphones = SettingsOptions.Microphones(_lists.Capture, _microphoneSelector, culture);
        _speakers = SettingsOptions.Speakers(_lists.Render, _speakerSelector, culture);

        // While this flag is set, the picker change handlers ignore the SelectedIndex changes
        // caused by refilling.
        _loadingPickers = true;
        try
        {
            SoundMicrophonePicker.ItemsSource = _microphones.Select(option =>
                    option.Title
                ).ToList();
            SoundMicrophonePicker.SelectedIndex = SettingsOptions.SelectedIndex(
                _microphones,
                _microphoneSelector
            );

            SoundSpeakerPicker.ItemsSource = _speakers.Select(option =>
                    option.Title
                ).ToList();
            SoundSpeakerPicker.SelectedIndex = SettingsOptions.SelectedIndex(
                _speakers,
                _speakerSelector
            );
        }
        finally
        {
            _loadingPickers = false;
        }
    }

    private async void OnSoundDevicesChanged()
    {
        try
        {
            // The generation is captured before the await, so a refresh that finishes after the
            // step closed or reopened is dropped.
            var generation = _soundGeneration;
            var lists = await _devices.GetAsync();
            if (generation != _soundGeneration || !_soundActive)
            {
                return;
            }

            _lists = lists;
            FillSoundPickers();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "Мастер: список устройств не обновлён ({ErrorType})",
                exception.GetType().Name
            );
        }
    }

    private async void OnSoundMicrophoneChanged(object? sender, EventArgs e)
    {
        var index = SoundMicrophonePicker.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected; out-of-range indices are ignored as well.
        if (_loadingPickers || index < 0 || index >= _microphones.Count)
        {
            return;
        }

        var selection = _microphones[index];
        // Reselecting the current device does nothing, so the running check is not switched
        // needlessly.
        if (selection.Selector == _microphoneSelector)
        {
            return;
        }

        _microphoneSelector = selection.Selector;
        await ChangeSoundDeviceAsync(AudioChannelKind.Microphone, _microphoneSelector);
    }

    private async void OnSoundSpeakerChanged(object? sender, EventArgs e)
    {
        var index = SoundSpeakerPicker.SelectedIndex;
        if (_loadingPickers || index < 0 || index >= _speakers.Count)
        {
            return;
        }

        var selection = _speakers[index];
        if (selection.Selector == _speakerSelector)
        {
            return;
        }

        _speakerSelector = selection.Selector;
        // Прежняя колонка проигрывала тон: её итог теперь о другом устройстве.
        _lastTone = null;
        // The speaker is switched through the Loopback channel.
        await ChangeSoundDeviceAsync(AudioChannelKind.Loopback, _speakerSelector);
    }

    /// <summary>
    /// The switch runs on a background task. InvalidOperationException means the check is no longer
    /// running and is ignored; other errors are logged.
    /// </summary>
    private async Task ChangeSoundDeviceAsync(AudioChannelKind channel, string selector)
    {
        try
        {
            await Task.Run(() => _sound.ChangeDeviceAsync(channel, selector), CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
            // Проверка уже не идёт — менять устройство в ней нечего.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: устройство проверки звука не сменилось");
        }
    }

    private async void OnSoundToneClicked(object? sender, EventArgs e)
    {
        // Only one tone plays at a time, and only while the check is active.
        if (_tonePlaying || !_soundActive)
        {
            return;
        }

        _tonePlaying = true;
        // The source is also stored in _toneCancel so that leaving the step can cancel the tone.
        var cancel = _toneCancel = new CancellationTokenSource();
        // Redrawing with _tonePlaying set updates the view while the tone plays.
        UpdateSound();

        try
        {
            var outcome = await Task.Run(
                () => _sound.PlayToneAsync(cancel.Token),
                CancellationToken.None
            );
            _lastTone = outcome;
        }
        catch (OperationCanceledException)
        {
            // Шаг закрыт: итог теста больше никому не нужен.
        }
        catch (InvalidOperationException)
        {
            // Проверка звука занята записью — тест сейчас неуместен.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: тон не проигран");
            // Any unexpected error is recorded as a failed tone, so the view shows a result
            // instead of keeping the previous one.
            _lastTone = ToneOutcome.Failed;
        }
        finally
        {
            _tonePlaying = false;
            // The field is cleared only if it still holds this tone's source. The local source is
            // disposed in every case.
            if (ReferenceEquals(_toneCancel, cancel))
            {
                _toneCancel = null;
            }

            cancel.Dispose();
            // If the step was closed meanwhile, the view is not updated.
            if (_soundActive)
            {
                UpdateSound();
            }
        }
    }

    private void OnSoundOpenSettingsClicked(object? sender, EventArgs e)
    {
        SystemSettingsLauncher.OpenMicrophonePrivacy(_logger);
    }

    // Шаг «Использование»: для чего ставится приложение и принятие соглашения.

    private UsageType SelectedUsage
    {
        // Commercial only when its radio is checked; otherwise the usage is Personal.
        get => UsageCommercialRadio.IsChecked ? UsageType.Commercial : UsageType.Personal;
    }

    private void InitializeUsageStep()
    {
        // Поле имени «вас» заполняется вместе с остальными при входе в мастер.
    }

    private void LoadSettingsValues()
    {
        var settings = _settings.Current;

        // While loading, the usage handlers ignore the CheckedChanged events raised by setting the
        // radios and the checkbox.
        _loadingUsage = true;
        try
        {
            var commercial = settings.License.Usage == UsageType.Commercial;
            UsageCommercialRadio.IsChecked = commercial;
            UsagePersonalRadio.IsChecked = !commercial;

            // Acceptance counts only for an exact ordinal match with this fixed string; any other
            // stored value requires accepting again.
            _eulaAccepted = string.Equals(
                settings.License.AcceptedEula,
                "2026.10-beta1",
                StringComparison.Ordinal
            );
            UsageAcceptCheck.IsChecked = _eulaAccepted;
        }
        finally
        {
            _loadingUsage = false;
        }

        ReadyReminderCheck.IsChecked = settings.Recording.ConsentReminder;
        // A null saved name is shown as an empty field.
        ReadyMeNameBox.Text = settings.Recording.MeName ?? string.Empty;
    }

    private void RenderUsage()
    {
        UseStyle(
            UsagePersonalBorder,
            UsagePersonalRadio.IsChecked ? "SoftAccentBorder" : "CardBorder"
        );
        UseStyle(
            UsageCommercialBorder,
            UsageCommercialRadio.IsChecked ? "SoftAccentBorder" : "CardBorder"
        );
        // The hint stays visible until the licence is accepted.
        UsageHintLabel.IsVisible = !_eulaAccepted;
    }

    private void OnUsageChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Switching radios raises an event for each radio; only the one that became checked
        // triggers a redraw.
        if (_loadingUsage || !e.Value)
        {
            return;
        }

        RenderUsage();
    }

    private void OnUsageAcceptChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (_loadingUsage)
        {
            return;
        }

        // Acceptance feeds Conditions, so the buttons are redrawn to enable or disable Next.
        _eulaAccepted = e.Value;
        RenderUsage();
        RenderButtons();
    }

    private async void OnOpenEulaClicked(object? sender, EventArgs e)
    {
        await OpenLegalAsync(LegalPopups.ShowEulaAsync);
    }

    private async void OnOpenPrivacyClicked(object? sender, EventArgs e)
    {
        await OpenLegalAsync(LegalPopups.ShowPrivacyAsync);
    }

    /// <summary>
    /// Shows a legal text popup for this page and logs a failure instead of letting it escape the
    /// async void caller.
    /// </summary>
    private async Task OpenLegalAsync(Func<Page, ILogger, Task> show)
    {
        try
        {
            await show(this, _logger);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: текст соглашения не открыт");
        }
    }
}
