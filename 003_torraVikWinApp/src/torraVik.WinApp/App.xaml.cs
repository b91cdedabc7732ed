/*
 * Runs the application: it applies the saved theme on construction, builds the main window with a
 * root page picked by the first-run gate, and finishes window setup once the native handler
 * exists. That one-time setup colors the title bar, routes close requests through
 * CanCloseMainWindowAsync and sends activation requests to whichever window should come forward.
 * Closing asks for confirmation while recording or diarization is busy, then shows an exiting
 * page, awaits AppShutdown and quits on the window's dispatcher. Theme changes recolor the title
 * bar of every open window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using torraVik.WinApp.Controls;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Pages;
using torraVik.WinApp.Services;
using torraVik.WinApp.Views;
using torraVik.WinApp.WinUI;

namespace torraVik.WinApp;

/// <summary>
/// Приложение torraVik.
/// </summary>
public partial class App : Application {
    /// <summary>
    /// Окно создаётся в CreateWindow уже такого размера. Минимум не ниже 720х480.
    /// </summary>
    private const double MainWidth = 1100d;
    private const double MainHeight = 720d;

    private const double MainMinimumWidth = 720d;
    private const double MainMinimumHeight = 480d;

    private readonly ThemeService _theme;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Set in CreateWindow; stays null until then, which is why the close path checks it before
    /// use.
    /// </summary>
    private Window? _mainWindow;

    /// <summary>Главное окно.</summary>
    internal Window? MainWindow => _mainWindow;

    /// <summary>
    /// Attach precedes the first Apply, and ThemeApplied is subscribed only afterwards; title bars
    /// of new windows are colored in OnMainWindowHandlerChanged instead.
    /// </summary>
    public App(ThemeService theme, SettingsService settings, IServiceProvider services) {
        InitializeComponent();
        _theme = theme;
        _services = services;

        _theme.Attach(this, settings.Current.Appearance.Theme);
        _theme.Apply(settings.Current.Appearance.Theme);
        _theme.ThemeApplied += OnThemeApplied;
    }

    protected override Window CreateWindow(IActivationState? activationState) {
        // В корневом NavigationPage: от него отсчитываются все страницы
        // приложения.
        var mainWindow = new Window(new NavigationPage(CreateRootPage())) {
            Title = Logic.AppVersionInfo.Current.WindowTitle,
            TitleBar = AppTitleBar.Create(Logic.AppVersionInfo.Current.WindowTitle),
            Width = MainWidth,
            Height = MainHeight,
            MinimumWidth = MainMinimumWidth,
            MinimumHeight = MainMinimumHeight,
        };

        // Title bar styling and close interception need the platform handler, so they wait for
        // HandlerChanged rather than running here.
        mainWindow.HandlerChanged += OnMainWindowHandlerChanged;
        _mainWindow = mainWindow;

        // A callback rather than a value is passed, so MainWindowState reads the currently shown
        // session id each time it asks.
        _services.GetRequiredService<MainWindowState>().Attach(mainWindow, () => ShownSessionIdOf(mainWindow));

        return mainWindow;
    }

    /// <summary>
    /// Корневая страница окна.
    /// </summary>
    private Page CreateRootPage() {
        var settings = StartupContext.SettingsLoad.Settings;
        // The same version string goes to the gate and to the log. The result selects the full
        // first-run page, the license-only page, or the calls page for any other screen.
        var screen = FirstRunGate.Decide(settings, "2026.10-beta1",
            _services.GetRequiredService<FirstRunDevOptions>().SkipFirstRun);
        _services.GetRequiredService<FirstRunSession>()
            .LogGate(screen, settings, _services.GetRequiredService<ModelsState>().Status,
                "2026.10-beta1");
        return screen switch {
            StartupScreen.FirstRunFull => new FirstRunPage(_services, FirstRunMode.Full),
            StartupScreen.FirstRunLicense => new FirstRunPage(_services, FirstRunMode.LicenseOnly),
            _ => new CallsPage(_services),
        };
    }

    /// <summary>
    /// Id разговора, открытого сейчас поверх навигации главного окна, или null.
    /// </summary>
    private static long? ShownSessionIdOf(Window window) =>
        window.Page is NavigationPage { CurrentPage: CallViewPage cv } ? cv.SessionId : null;

    private void OnMainWindowHandlerChanged(object? sender, EventArgs e) {
        // HandlerChanged also fires when the handler is removed; those calls are ignored.
        if (sender is not Window window || window.Handler is null) {
            return;
        }

        // Unsubscribing first keeps this setup to a single run even if the handler changes again.
        window.HandlerChanged -= OnMainWindowHandlerChanged;
        window.ApplyTitleBar(ThemeColor);
        window.InterceptClose(CanCloseMainWindowAsync);
        var dispatcher = window.Dispatcher;
        // The activation callback raises the window through the captured dispatcher.
        StartupContext.Gate.OnActivationRequested(() => dispatcher.DispatchAsync(() => RaiseWindowForActivation(window)));
        PickerSpike.RunIfRequested(_services, window);
    }

    /// <summary>
    /// Поднимает окно записи или главное окно — решает WindowClosePolicy.
    /// </summary>
    private bool RaiseWindowForActivation(Window main) {
        var recording = Windows
            .OfType<RecordingWindow>()
            .FirstOrDefault();
        // Policy weighs the recording phase and whether a recording window is open.
        var target = WindowClosePolicy.ForActivation(
            _services.GetRequiredService<RecordingController>().Phase,
            recording is not null) == ActivationTarget.Recording
            ? recording
            : main;
        return target.BringToFront();
    }

    /// <summary>
    /// Закрытие главного окна: спросить пользователя, если идёт запись или
    /// диаризация; при отмене сообщить об этом UpdateService. Иначе показать
    /// страницу выхода, дождаться AppShutdown и завершить приложение.
    /// </summary>
    private async Task<bool> CanCloseMainWindowAsync() {
        var recordingController = _services.GetRequiredService<RecordingController>();
        var diarization = _services.GetRequiredService<DiarizationController>();
        var ask = WindowClosePolicy.ForMainWindow(
            recordingController.Phase,
            diarization.IsBusyWithUserRuns);

        // With no confirmation needed, exit proceeds straight away.
        if (ask is not ExitConfirmation.None) {
            var currentPage = _mainWindow?.Page is NavigationPage navigation
                ? navigation.CurrentPage
                : _mainWindow?.Page;
            // Without a current page no dialog can be shown, and exit continues unconfirmed.
            if (currentPage is not null) {
                var confirmed = ask == ExitConfirmation.StopRecording
                    ? await CloseDialogs.AskExitRecordingAsync(currentPage)
                    : await CloseDialogs.AskExitDiarizationAsync(currentPage,
                        WindowClosePolicy.DiarizationExitTitle(diarization.CurrentPercent, null),
                        WindowClosePolicy.DiarizationExitBody(diarization.UserRunsAreRedoOnly, null, diarization.RedoRunsResetNames));
                // A declined dialog keeps the window open by returning false, and UpdateService is
                // told.
                if (!confirmed) {
                    _services.GetRequiredService<UpdateService>().OnExitCancelled();
                    return false;
                }
            }
        }

        // The page swap happens before shutdown so the user sees the exiting page while
        // AppShutdown runs.
        _services.GetRequiredService<AppActivity>().Begin(ActivityKind.Exiting);
        if (_mainWindow is not null) {
            _mainWindow.Page = new ExitingPage();
        }

        await _services.GetRequiredService<AppShutdown>().RunAsync();
        // The gate is closed only after shutdown work completes, then Quit is scheduled.
        StartupContext.Gate.BeginClosing();
        var dispatcher = _mainWindow?.Dispatcher;
        if (dispatcher is null) {
            Quit();
        } else {
            // Quit is dispatched through QuitQuietly so a failure is logged rather than thrown;
            // true is returned without waiting for it.
            dispatcher.Dispatch(QuitQuietly);
        }
        return true;
    }

    /// <summary>
    /// Explicit exit requests take the same confirmation and shutdown path as closing the window.
    /// </summary>
    internal Task<bool> RequestExitAsync() => CanCloseMainWindowAsync();

    /// <summary>
    /// Выход без необработанного исключения: ошибка Quit только пишется в лог.
    /// </summary>
    private void QuitQuietly() {
        try {
            Quit();
        } catch (Exception ex) {
            // Only the exception type name is logged.
            _services.GetRequiredService<ILogger<App>>()
                .LogWarning("Выход: Application.Quit не выполнен ({ErrorType})", ex.GetType().Name);
        }
    }

    private void OnThemeApplied(object? sender, AppTheme theme) {
        // Every open window is recolored, not just the main one.
        foreach (var window in Windows) {
            window.ApplyTitleBar(ThemeColor);
        }
    }

    internal void ApplyTitleBar(Window window) => window.ApplyTitleBar(ThemeColor);

    /// <summary>
    /// Цвет из словаря ресурсов приложения.
    /// </summary>
    private Color ThemeColor(string key) =>
        Resources.TryGetValue(key, out var value) && value is Color color
            ? color
            : throw new InvalidOperationException($"В словаре цветов нет ключа {key}.");
}
