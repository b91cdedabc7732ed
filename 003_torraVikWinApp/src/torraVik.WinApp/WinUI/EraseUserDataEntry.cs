using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Maintenance;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Вход режима <c>--erase-user-data [--dry-run]</c>: пути, как у приложения, шлюз хранилища
/// <see cref="SingleInstanceGate"/> (занят идущим приложением — код 4), стирание <see cref="UserDataEraser"/>;
/// итог — строки <c>torraVik erase: …</c> в stdout и код выхода <see cref="EraseExitCodes"/>.
/// </summary>
internal static class EraseUserDataEntry
{
    /// <summary>Код выхода процесса.</summary>
    public static int Run(string[] args) =>
        Run(args, AppContext.BaseDirectory, Environment.GetEnvironmentVariable, Console.Out);

    /// <summary>Вход с явной папкой exe, окружением и выводом.</summary>
    internal static int Run(string[] args, string baseDirectory, Func<string, string?> getEnvironmentVariable, TextWriter output)
    {
        // Журнал не ведётся: его папка — тоже стираемые данные
        var eraser = new UserDataEraser(NullLogger<UserDataEraser>.Instance);
        // Missing environment variables reach the mode as empty strings, never null. The async
        // eraser is waited on here because the port takes a plain synchronous delegate.
        var ports = new EraseModePorts(
            baseDirectory,
            name => getEnvironmentVariable(name) ?? string.Empty,
            output,
            SingleInstanceGate.TryAcquire,
            Environment.ProcessId,
            (locations, cancellationToken) => eraser.EraseAsync(locations, cancellationToken).GetAwaiter().GetResult());
        // The exit code comes only from EraseUserDataMode; this wrapper adds none of its own.
        return EraseUserDataMode.Run(args, ports);
    }
}
