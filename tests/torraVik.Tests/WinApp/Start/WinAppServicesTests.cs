/*
 * Builds the application's service container without a window. It registers no-op implementations
 * for the UI poster, theme and file pickers, and prepares the same inputs startup prepares: paths,
 * settings, install info and the update startup decision. It then calls WinAppServices.Add, builds
 * with ValidateOnBuild, and resolves every registered service type that is not an open generic
 * definition.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using torraVik.Core.Settings;
using torraVik.WinApp;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;

namespace torraVik.Tests.WinApp.Start;

// Композиция приложения вне окна: те же службы, что регистрирует MauiProgram, из WinAppServices.Add.
public sealed class WinAppServicesTests
{
    [Fact]
    public async Task EveryRegisteredServiceResolves()
    {
        var root = Directory.CreateTempSubdirectory("torraVik-services-").FullName;
        // Only LOCALAPPDATA is answered, pointing at the temp root so all resolved paths land
        // inside it; every other variable reads as null.
        Func<string, string?> env = name => name == "LOCALAPPDATA" ? root : null;
        var paths = AppPaths.Resolve(root, env);
        var settingsFile = new AppSettingsFile(paths.SettingsDirectory, TimeProvider.System, NullLogger<AppSettingsFile>.Instance);
        var journal = new LoggerConfiguration().CreateLogger();
        var services = new ServiceCollection();
        // Платформенные части, которые в окне дают MAUI и WinUI: главный поток, тема, диалоги файлов
        services.AddSingleton(UiPosters.Immediate);
        services.AddSingleton<IThemeApplier, NoTheme>();

        // Входы — как их готовит Program до окна
        var install = InstallInfoReader.Read(paths, root);
        var startup = UpdateService.DecideAtStartup(paths, install, UpdateDevOptions.None, false, new UpdaterLauncher(journal),
            TimeProvider.System, NullLogger.Instance);
        WinAppServices.Add(services, paths, settingsFile, settingsFile.Load(), install, UpdateDevOptions.None, startup.State, journal, env, _ => new NoPickers());
        // ValidateOnBuild makes a missing dependency fail when the provider is built rather than
        // on first resolution.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        // Open generic definitions cannot be resolved directly, so they are skipped.
        var registered = services.Select(service => service.ServiceType).Where(type => !type.IsGenericTypeDefinition).ToArray();
        // The count check fails when 45 types or fewer are registered, so a cut-down composition
        // cannot pass by having little to resolve.
        Assert.True(registered.Length > 45);
        Assert.All(registered, type => Assert.NotNull(provider.GetRequiredService(type)));
    }

    /// <summary>
    /// Theme application does nothing here.
    /// </summary>
    private sealed class NoTheme : IThemeApplier
    {
        public void Apply(ThemeChoice choice) { }
    }

    /// <summary>
    /// Save returns null and open returns an empty list, so no dialog is ever shown.
    /// </summary>
    private sealed class NoPickers : IFilePickers
    {
        public Task<string?> PickSaveFileAsync(string suggestedFileName, torraVik.Core.Export.ExportFormat format) => Task.FromResult<string?>(null);
        public Task<IReadOnlyList<string>> PickOpenFilesAsync(IReadOnlyList<string> extensions) => Task.FromResult<IReadOnlyList<string>>([]);
    }
}
