using torraVik.Core.Settings;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// То, что процесс окна решил до композиции: пути, шлюз единственного экземпляра, журнал, файл и первое чтение
/// настроек, сведения об установке, переменные разработки обновления и решение об обновлении при старте.
/// Заполняется один раз в <see cref="Program"/> до запуска окна; App и MauiProgram читают отсюда.
/// </summary>
public static class StartupContext
{
    private static State? _state;

    /// <summary>Запоминает решения старта; второй вызов — ошибка.</summary>
    public static void Initialize(
        AppPaths paths,
        SingleInstanceGate gate,
        Serilog.ILogger journal,
        AppSettingsFile settingsFile,
        AppSettingsLoadResult settingsLoad,
        InstallInfo install,
        UpdateDevOptions updateDev,
        StartupOutcome updateOutcome)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(settingsFile);
        ArgumentNullException.ThrowIfNull(settingsLoad);
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(updateDev);
        ArgumentNullException.ThrowIfNull(updateOutcome);
        var state = new State(paths, gate, journal, settingsFile, settingsLoad, install, updateDev, updateOutcome);
        if (Interlocked.CompareExchange(ref _state, state, null) is not null)
        {
            throw new InvalidOperationException("Контекст запуска уже заполнен.");
        }
    }

    public static AppPaths Paths => Current.Paths;

    public static SingleInstanceGate Gate => Current.Gate;

    public static Serilog.ILogger Journal => Current.Journal;

    public static AppSettingsFile SettingsFile => Current.SettingsFile;

    /// <summary>Первое чтение настроек (значение и как оно получено).</summary>
    public static AppSettingsLoadResult SettingsLoad => Current.SettingsLoad;

    public static InstallInfo Install => Current.Install;

    public static UpdateDevOptions UpdateDev => Current.UpdateDev;

    /// <summary>Решение об обновлении при старте.</summary>
    public static StartupOutcome UpdateOutcome => Current.UpdateOutcome;

    private static State Current => Volatile.Read(ref _state)
        ?? throw new InvalidOperationException("Контекст запуска ещё не заполнен: Program.Main не дошёл до окна.");

    private sealed record State(
        AppPaths Paths,
        SingleInstanceGate Gate,
        Serilog.ILogger Journal,
        AppSettingsFile SettingsFile,
        AppSettingsLoadResult SettingsLoad,
        InstallInfo Install,
        UpdateDevOptions UpdateDev,
        StartupOutcome UpdateOutcome);
}
