using CommunityToolkit.Maui;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Update;
using torraVik.Network.Models;
using torraVik.Network.Updates;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;
using torraVik.Windows.Audio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Serilog;

namespace torraVik.WinApp;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().UseMauiCommunityToolkit().ConfigureFonts(fonts =>
        {
            foreach (var font in AppFonts.All)
            {
                // The alias is the family name that views refer to.
                fonts.AddFont(font.File, font.Alias);
            }
        });

        // Global text fallback: MAUI's FontManager resolves named families through OUR installed
        // set first.
        builder.Services.RemoveAll<IFontManager>();
        // The stock FontManager is built inside the factory so its registrar comes from the
        // container. The wrapper becomes the only IFontManager registration.
        builder.Services.AddSingleton<IFontManager>(provider => new AppFontManager(new FontManager(
            provider.GetRequiredService<IFontRegistrar>(), provider)));

        // Composition root. One journal logger for the whole process, decided before we got here.
        // We take ownership of the file sink -- MAUI's logging builder would otherwise
        // add a default one from appsettings.json, and we are not writing two files. The attached
        // transcript is a DIFFERENT logger: no console sink and no namespace trim, opened later
        // per session by TranscriptService.
        builder.Logging.ClearProviders();
        // With dispose set to true, the journal logger is disposed together with the logging
        // provider, so nothing else should dispose it.
        _ = builder.Logging.AddSerilog(StartupContext.Journal, dispose: true);
        // Платформенные части композиции: главный поток MAUI и тема.
        builder.Services.AddSingleton(UiPosters.MainThread);
        builder.Services.AddSingleton<ThemeService>();
        // Forwards to the ThemeService singleton so both service types share one instance;
        // registering the interface against ThemeService directly would build a second one.
        builder.Services.AddSingleton<IThemeApplier>(provider => provider.GetRequiredService<ThemeService>());

        // Остальные службы — обычная композиция (WinAppServices), та же вне окна. Диалоги файлов платформы
        // принадлежат главному окну этого процесса.
        WinAppServices.Add(
            builder.Services,
            StartupContext.Paths,
            StartupContext.SettingsFile,
            StartupContext.SettingsLoad,
            StartupContext.Install,
            StartupContext.UpdateDev,
            StartupContext.UpdateOutcome.State,
            StartupContext.Journal,
            Environment.GetEnvironmentVariable,
            provider => new WinAppSdkFilePickers(
                () => Microsoft.Maui.Controls.Application.Current is App application ? application.MainWindow : null,
                provider.GetRequiredService<ILogger<WinAppSdkFilePickers>>()));

        var app = builder.Build();
        // The result is discarded; resolving here constructs the service at startup instead of on
        // first request.
        _ = app.Services.GetRequiredService<AfterCallNotices>();
        // Started once the services are resolvable — the controller subscribes to the settings
        // stream and the recording lifecycle, which exist only now.
        _ = app.Services.GetRequiredService<OverlapController>();
        return app;
    }
}
