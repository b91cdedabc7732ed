using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using torraVik.Network.Models;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Pages;

// Мастер первого запуска: поля страницы, шаг «Модель» (загрузка моделей речи, разметки и разделения голосов),
// подготовка шага «Звук» и шаг «Всё готово» (напоминание, имя «Я», модель разделения голосов).
public partial class FirstRunPage
{
    // === Службы и состояние мастера ===
    private readonly IServiceProvider _services;
    private readonly FirstRunMode _mode;
    private readonly FirstRunFlow _flow;
    private readonly FirstRunSession _session;
    private readonly SettingsService _settings;
    private readonly AppStartup _startup;
    private readonly ILogger<FirstRunPage> _logger;
    private readonly IReadOnlyList<StepRow> _rows;
    private IDisposable? _activityMark;
    private bool _started;
    private bool _ready;
    private bool _busy;
    private bool _finished;

    // === Шаг «Модель» ===
    private ModelSetupService _modelSetup = null!;
    private AppPaths _paths = null!;
    private bool _modelSubscribed;

    // === Шаг «Звук» ===
    private SoundCheckService _sound = null!;
    private AudioDevicesService _devices = null!;
    private bool _devicesSubscribed;
    private bool _soundActive;
    /// <summary>
    /// Incremented on every entry to and exit from the Sound step. Async work captures it and drops
    /// its result once the value no longer matches.
    /// </summary>
    private int _soundGeneration;
    private IDispatcherTimer? _soundTimer;
    private bool _tonePlaying;
    private ToneOutcome? _lastTone;
    private CancellationTokenSource? _toneCancel;
    private bool _outputFake;
    private bool _loadingPickers;

    // === Шаг «Использование» ===
    private bool _eulaAccepted;
    private bool _loadingUsage;

    // === Шаг «Модель» ===

    private void InitializeModelStep(IServiceProvider services)
    {
        // Must run before InitializeSoundStep and InitializeReadyStep, which read _paths and
        // _modelSetup.
        _modelSetup = services.GetRequiredService<ModelSetupService>();
        _paths = services.GetRequiredService<AppPaths>();
        DiarizationCheck.IsChecked = _includeDiarization;
        SeparationCheck.IsChecked = _includeSeparation;
        ModelDirLabel.Text = _paths.ModelsRoot.Path;
        SpeechDirLabel.Text = _paths.ModelsRoot.Path;
        RenderModel(_modelSetup.Current);
    }

    /// <summary>Подписка на состояние моделей: с первого показа страницы и до её ухода.</summary>
    private void SubscribeModelStep()
    {
        // The flag keeps the handler attached only once on repeated calls. Rendering and the
        // refresh still run every time.
        if (!_modelSubscribed)
        {
            _modelSubscribed = true;
            _modelSetup.Changed += OnModelSetupChanged;
        }

        RenderModel(_modelSetup.Current);
        // Not awaited. RefreshModelsAsync logs its own failures, so nothing escapes the discarded
        // task.
        _ = RefreshModelsAsync();
    }

    private void UnsubscribeModelStep()
    {
        if (_modelSubscribed)
        {
            _modelSubscribed = false;
            _modelSetup.Changed -= OnModelSetupChanged;
        }
    }

    /// <summary>Вход на шаг «Модель»: папка моделей перечитывается — файлы могли положить вручную.</summary>
    private void EnterModelStep()
    {
        RenderModel(_modelSetup.Current);
        // Skipped until OnAppearing has run startup. The constructor also shows the first step
        // before that.
        if (_ready)
        {
            _ = RefreshModelsAsync();
        }
    }

    private async Task RefreshModelsAsync()
    {
        try
        {
            await _modelSetup.RefreshAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Мастер: папка моделей не проверена ({ErrorType})", exception.GetType().Name);
        }
    }

    private void OnModelSetupChanged(ModelSetupStatus status)
    {
        // After the wizard is left, late status events from the service must not touch the page.
        if (_finished)
        {
            return;
        }

        RenderModel(status);
        RenderSteps();
        RenderButtons();
    }

    /// <summary>Перерисовывает строки моделей, ход загрузки, ошибку и кнопки по состоянию службы моделей.</summary>
    private void RenderModel(ModelSetupStatus status)
    {
        var culture = CultureInfo.CurrentUICulture;
        // All four busy states count as a download in progress. The progress rows show and the
        // install button becomes Stop.
        var downloading = status.State is ModelSetupState.Downloading or ModelSetupState.Importing
            or ModelSetupState.Installing or ModelSetupState.Verifying;
        var progress = ProgressText(status, culture);
        // Bar fraction clamped to 0..1. For example, 300 of 1200 bytes gives 0.25. Without a known
        // total the bar stays empty.
        var fill = status.Progress is { TotalBytes: > 0 } current
            ? Math.Clamp((double)current.ReceivedBytes / current.TotalBytes, 0d, 1d)
            : 0d;
        var error = ErrorText(status);

        // Речь: обязательная модель.
        SpeechModelLabel.Text = ModelLine("FirstRun_Model_Name", status.SpeechReady, status.SpeechBytes, culture);
        // One download feeds every row. The same fill and text appear on each row whose model is
        // still missing, and for optional models only when ticked.
        ShowProgress(SpeechProgress, SpeechProgressLabel, downloading && !status.SpeechReady, fill, progress);
        ShowText(SpeechErrorLabel, status.SpeechReady ? null : error);
        SpeechSizeLabel.Text = ModelStepText.SizeText(MissingBytes(status), culture);
        SpeechUrlLabel.Text = string.Join(Environment.NewLine, OfflineLinks());

        // Разметка говорящих и разделение голосов: по галочке.
        DiarizationModelLabel.Text = ModelLine("FirstRun_Model_Diarization", status.DiarizationReady, status.DiarizationBytes, culture);
        ShowProgress(DiarizationProgress, DiarizationProgressLabel,
            downloading && _includeDiarization && !status.DiarizationReady, fill, progress);
        ShowText(DiarizationErrorLabel, _includeDiarization && !status.DiarizationReady ? error : null);
        SeparationModelLabel.Text = status.SeparationReady
            ? UiText.Get("FirstRun_Model_SeparationInstalled", culture)
            : ModelLine("FirstRun_Model_Separation", false, status.SeparationBytes, culture);
        ShowProgress(SeparationProgress, SeparationProgressLabel,
            downloading && _includeSeparation && !status.SeparationReady, fill, progress);
        ShowText(SeparationErrorLabel, _includeSeparation && !status.SeparationReady ? error : null);

        // The Model section repeats the speech row's links and size, so both show the same missing
        // total.
        ModelUrlLabel.Text = SpeechUrlLabel.Text;
        ModelSizeLabel.Text = SpeechSizeLabel.Text;
        // Complete when speech is installed and every ticked optional model is installed. Unticked
        // models are not required.
        var complete = status.SpeechReady
                       && (!_includeDiarization || status.DiarizationReady)
                       && (!_includeSeparation || status.SeparationReady);
        var installText = UiText.Get(InstallLabelKey(status), culture);
        foreach (var button in new[] { SpeechInstallButton, ModelInstallButton })
        {
            button.Text = installText;
            // Stays visible during a download so it can act as Stop, even when every ticked model
            // is already installed.
            button.IsVisible = downloading || !complete;
            button.IsEnabled = status.State != ModelSetupState.Checking;
        }

        SpeechCopyButton.IsVisible = !complete;
        ModelCopyButton.IsVisible = !complete;
        RenderReadyModel(status, downloading, progress);
    }

    private static string ModelLine(string nameKey, bool ready, long bytes, CultureInfo culture)
    {
        var name = UiText.Get(nameKey, culture);
        // A size is appended only while the model is missing and its size is known, e.g. "name ·
        // size".
        return ready || bytes <= 0 ? name : $"{name} · {ModelStepText.SizeText(bytes, culture)}";
    }

    /// <summary>
    /// Bytes still to fetch. Speech always counts; optional models count only when ticked. Example:
    /// speech missing at 500 MB, diarization ticked and installed, separation ticked and missing at
    /// 200 MB gives 700 MB.
    /// </summary>
    private long MissingBytes(ModelSetupStatus status) =>
        (status.SpeechReady ? 0 : status.SpeechBytes)
        + (_includeDiarization && !status.DiarizationReady ? status.DiarizationBytes : 0)
        + (_includeSeparation && !status.SeparationReady ? status.SeparationBytes : 0);

    private IEnumerable<string> OfflineLinks() =>
        _modelSetup.OfflineLinks(_includeDiarization, _includeSeparation).Select(link => link.AbsoluteUri);

    private static void ShowProgress(ProgressBar bar, Label label, bool visible, double fill, string? text)
    {
        bar.IsVisible = visible;
        // Progress is written only when it moved by more than 0.001, so repeated status events do
        // not reassign the same value.
        if (visible && Math.Abs(bar.Progress - fill) > 0.001)
        {
            bar.Progress = fill;
        }

        ShowText(label, visible ? text : null);
    }

    /// <summary>Ход загрузки: «Загрузка: 42%, осталось 3 мин», проверка или распаковка.</summary>
    private static string? ProgressText(ModelSetupStatus status, CultureInfo culture)
    {
        // These phases have no byte count, so they show a phase text instead of a percentage.
        switch (status.State)
        {
            case ModelSetupState.Verifying:
                return UiText.Get("FirstRun_Model_Verifying", culture);
            case ModelSetupState.Installing:
                return UiText.Get("FirstRun_Model_Extracting", culture);
        }

        if (status.Progress is not { } progress)
        {
            return null;
        }

        // Integer percent clamped to 0..100. For example, 450 of 1000 bytes gives 45. An unknown
        // total shows 0.
        var percent = progress.TotalBytes > 0
            ? (int)Math.Clamp(progress.ReceivedBytes * 100 / progress.TotalBytes, 0, 100)
            : 0;
        return progress.Remaining is { } remaining
            ? UiText.Format("FirstRun_Model_Progress", culture, percent, RemainingText(remaining, culture))
            : UiText.Format("FirstRun_Model_ProgressNoEta", culture, percent);
    }

    private static string RemainingText(TimeSpan remaining, CultureInfo culture)
    {
        // Under one minute a fixed text is shown instead of "0 min".
        if (remaining < TimeSpan.FromMinutes(1))
        {
            return UiText.Get("FirstRun_Model_LessThanMinute", culture);
        }

        // Whole hours, then the rest rounded up to minutes. For example, 1 h 20 min 10 s gives 1 h
        // 21 min.
        var hours = (int)remaining.TotalHours;
        var minutes = (int)Math.Ceiling(remaining.TotalMinutes - hours * 60);
        // Rounding up can reach 60 (1 h 59 min 30 s gives 59.5, then 60), which carries into the
        // next hour: 2 h.
        if (minutes == 60)
        {
            hours++;
            minutes = 0;
        }

        return hours == 0
            ? UiText.Format("FirstRun_Model_Remaining_Minutes", culture, minutes)
            : minutes == 0
                ? UiText.Format("FirstRun_Model_Remaining_Hours", culture, hours)
                : UiText.Format("FirstRun_Model_Remaining_HoursMinutes", culture, hours, minutes);
    }

    /// <summary>Текст ошибки последней загрузки; у остановленной и удачной загрузки ошибки нет.</summary>
    private static string? ErrorText(ModelSetupStatus status)
    {
        // Only a failed state with a recorded download yields an error text.
        if (status.State != ModelSetupState.Failed || status.LastDownload is not { } download)
        {
            return null;
        }

        // Offline and connection reset share one message. Any error not listed falls back to the
        // generic HTTP text.
        return UiText.Get(download.Error switch
        {
            ModelDownloadError.Offline or ModelDownloadError.ConnectionReset => "FirstRun_Model_Error_Offline",
            ModelDownloadError.Timeout => "FirstRun_Model_Error_Timeout",
            ModelDownloadError.HashMismatch => "FirstRun_Model_Error_HashMismatch",
            ModelDownloadError.DiskFull => "FirstRun_Model_Error_DiskFull",
            ModelDownloadError.AccessDenied => "FirstRun_Model_Error_AccessDenied",
            ModelDownloadError.ProxyAuth => "FirstRun_Model_Error_ProxyAuth",
            ModelDownloadError.TlsError => "FirstRun_Model_Error_Tls",
            ModelDownloadError.DiskWrite => "FirstRun_Model_Error_Io",
            _ => "FirstRun_Model_Error_Http",
        });
    }

    private static string InstallLabelKey(ModelSetupStatus status) => status.State switch
    {
        ModelSetupState.Downloading or ModelSetupState.Importing
            or ModelSetupState.Installing or ModelSetupState.Verifying => "FirstRun_Model_Stop",
        ModelSetupState.Failed => "FirstRun_Model_Retry",
        ModelSetupState.Stopped => "FirstRun_Model_Continue",
        _ => "FirstRun_Model_Download",
    };

    /// <summary>«Скачать»/«Продолжить»/«Повторить» начинает загрузку; во время загрузки та же кнопка её останавливает.</summary>
    private async void OnInstallClicked(object? sender, EventArgs e)
    {
        try
        {
            // Uses the same busy states as RenderModel, so the button's label and its action
            // always agree.
            if (_modelSetup.Current.State is ModelSetupState.Downloading or ModelSetupState.Importing
                or ModelSetupState.Installing or ModelSetupState.Verifying)
            {
                await _modelSetup.StopAsync();
                return;
            }

            // The optional models are requested according to the ticks at the moment of the click.
            var result = await _modelSetup.StartDownloadAsync(_includeDiarization, _includeSeparation);
            _logger.LogInformation("Мастер: загрузка моделей — {State} ({Error})", result.State, result.Error);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: загрузка моделей не выполнена");
        }
    }

    /// <summary>Ссылки на модели — в буфер обмена, для загрузки вручную на другом компьютере.</summary>
    private async void OnCopyUrlClicked(object? sender, EventArgs e)
    {
        try
        {
            await Clipboard.Default.SetTextAsync(string.Join(Environment.NewLine, OfflineLinks()));
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Мастер: ссылки на модели не скопированы ({ErrorType})", exception.GetType().Name);
        }
    }

    private void OnDiarizationChecked(object? sender, CheckedChangedEventArgs e)
    {
        // The tick changes which models count as missing, so sizes, errors and the Next button are
        // rendered again.
        _includeDiarization = e.Value;
        RenderModel(_modelSetup.Current);
        RenderButtons();
    }

    private void OnSeparationChecked(object? sender, CheckedChangedEventArgs e)
    {
        _includeSeparation = e.Value;
        RenderModel(_modelSetup.Current);
        RenderButtons();
    }

    // === Шаг «Звук» ===

    private void InitializeSoundStep(IServiceProvider services)
    {
        _sound = services.GetRequiredService<SoundCheckService>();
        _devices = services.GetRequiredService<AudioDevicesService>();
        // Звук системы из WAV-файла (настройка разработки): вывод есть и без колонок.
        _outputFake = FakeAudioSetup.Resolve(_paths, Environment.GetEnvironmentVariable, NullLogger.Instance)
            ?.LoopbackWav is not null;
    }

    // === Шаг «Всё готово» ===

    private void InitializeReadyStep(IServiceProvider services)
    {
        // Validated on every keystroke so that Next reflects the name at once.
        ReadyMeNameBox.TextChanged += OnReadyMeNameChanged;
        RenderReadyModel(_modelSetup.Current, downloading: false, progress: null);
    }

    /// <summary>Вход на шаг: имя «Я» проверяется сразу, модель разделения голосов — по состоянию службы моделей.</summary>
    private Task EnterReadyStepAsync()
    {
        ValidateMeName();
        RenderModel(_modelSetup.Current);
        RenderButtons();
        return Task.CompletedTask;
    }

    /// <summary>Строка модели разделения голосов на последнем шаге: поставить можно и здесь.</summary>
    private void RenderReadyModel(ModelSetupStatus status, bool downloading, string? progress)
    {
        var culture = CultureInfo.CurrentUICulture;
        ReadyMemoryLabel.Text = status.SeparationReady
            ? UiText.Get("FirstRun_Model_SeparationInstalled", culture)
            : ModelLine("FirstRun_Model_Separation", false, status.SeparationBytes, culture);
        ShowText(ReadyMemoryStatusLabel, status.SeparationReady
            ? null
            : downloading ? progress : UiText.Get("FirstRun_Model_SeparationNote", culture));
        // Install and Cancel are never both visible. Both are hidden once the model is installed
        // and no download runs.
        ReadyMemoryInstallButton.IsVisible = !status.SeparationReady && !downloading;
        ReadyMemoryInstallButton.IsEnabled = status.State != ModelSetupState.Checking;
        ReadyMemoryCancelButton.IsVisible = downloading;
    }

    private async void OnReadyMemoryInstallClicked(object? sender, EventArgs e)
    {
        try
        {
            // Ticks separation on the Model step too, so the wizard's conditions require it from
            // here on.
            _includeSeparation = true;
            SeparationCheck.IsChecked = true;
            // Only separation is fetched from this step, whatever the diarization tick.
            var result = await _modelSetup.StartDownloadAsync(includeDiarization: false, includeSeparation: true);
            _logger.LogInformation("Мастер: загрузка модели разделения голосов — {State} ({Error})",
                result.State, result.Error);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Мастер: модель разделения голосов не загружена");
        }
    }

    private async void OnReadyMemoryCancelClicked(object? sender, EventArgs e)
    {
        try
        {
            await _modelSetup.StopAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Мастер: загрузка не остановлена ({ErrorType})", exception.GetType().Name);
        }
    }

    private void OnReadyMeNameChanged(object? sender, TextChangedEventArgs e) => ValidateMeName();

    private void OnReadyMeNameCompleted(object? sender, EventArgs e)
    {
        ValidateMeName();
        RenderButtons();
    }

    /// <summary>Имя «Я» проверяется так же, как в настройках; недопустимое не даёт завершить мастер.</summary>
    private void ValidateMeName()
    {
        // Null text counts as empty. RenderButtons runs only when validity flips, not on every
        // keystroke.
        var valid = MeNameInput.Validate(ReadyMeNameBox.Text ?? string.Empty, CultureInfo.CurrentUICulture).IsValid;
        if (valid != _meNameValid)
        {
            _meNameValid = valid;
            RenderButtons();
        }
    }

    /// <summary>«Готово»: напоминание, имя «Я» и итог мастера — одной записью настроек.</summary>
    /// <returns><see langword="false"/>, когда мастер остаётся открытым (имя недопустимо или запись не удалась).</returns>
    private async Task<bool> CompleteReadyAsync()
    {
        // Checked again right before saving, so an invalid name never reaches the session.
        ValidateMeName();
        if (!_meNameValid)
        {
            return false;
        }

        try
        {
            // Exceptions other than ArgumentException propagate to the Next handler, and the
            // wizard stays open.
            var completion = await _session.CompleteAsync(
                ReadyReminderCheck.IsChecked,
                ReadyMeNameBox.Text ?? string.Empty,
                CultureInfo.CurrentUICulture);
            // A save warning still counts as completion: the user sees it, then the wizard closes.
            if (completion.SaveWarning is { } warning)
            {
                _logger.LogWarning("Мастер: настройки могут не сохраниться");
                await DisplayAlertAsync(UiText.Get("FirstRun_Ready_Title"), warning, UiText.Get("Common_Close"));
            }

            return true;
        }
        catch (ArgumentException)
        {
            // The session rejected the name. Next stays blocked until the text validates again.
            _meNameValid = false;
            return false;
        }
    }

    private void OnOpenGuideClicked(object? sender, EventArgs e) => OpenLegalFromReady(LegalPopups.ShowEulaAsync);

    private void OnOpenHelpClicked(object? sender, EventArgs e) => OpenLegalFromReady(LegalPopups.ShowPrivacyAsync);

    /// <summary>
    /// async void wrapper for the button handlers. OpenLegalAsync logs its own failures, so nothing
    /// escapes.
    /// </summary>
    private async void OpenLegalFromReady(Func<Page, ILogger, Task> show) => await OpenLegalAsync(show);
}
