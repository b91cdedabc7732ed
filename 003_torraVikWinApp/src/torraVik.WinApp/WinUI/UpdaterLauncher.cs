using System.ComponentModel;
using System.Diagnostics;
using torraVik.Core.Update;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Запуск помощника обновления: копия torraVik.Updater.exe (и его .config) кладётся рядом с планом — установщик
/// заменит папку установки, пока помощник работает, — план пишется <see cref="InstallPlanFile"/>, помощник
/// стартует с <c>--plan &lt;план&gt;</c> в папке обновлений.
/// </summary>
internal sealed class UpdaterLauncher : IUpdaterLauncher
{
    /// <summary>Аргумент помощника с путём плана.</summary>
    public const string PlanArgument = "--plan";

    private readonly Serilog.ILogger _journal;
    private readonly HelperStarter _start;

    public UpdaterLauncher(Serilog.ILogger journal, HelperStarter? start = null)
    {
        ArgumentNullException.ThrowIfNull(journal);
        _journal = journal;
        _start = start ?? StartProcess;
    }

    /// <inheritdoc />
    public bool TryLaunch(InstallPlan plan, string helperSourcePath)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(helperSourcePath);

        // План лежит в папке обновлений рядом с файлом итога
        var updates = Path.GetDirectoryName(Path.GetFullPath(plan.ResultPath))
            ?? throw new ArgumentException("У пути итога нет папки.", nameof(plan));
        Directory.CreateDirectory(updates);

        if (!File.Exists(helperSourcePath))
        {
            _journal.Warning("Обновление: помощник не найден рядом с приложением ({Helper})", Path.GetFileName(helperSourcePath));
            return false;
        }

        var helper = Path.Combine(updates, Path.GetFileName(helperSourcePath));
        File.Copy(helperSourcePath, helper, overwrite: true);
        var config = helperSourcePath + ".config";
        if (File.Exists(config))
        {
            File.Copy(config, helper + ".config", overwrite: true);
        }

        var planPath = Path.Combine(updates, InstallPlanFile.FileName);
        InstallPlanFile.Write(planPath, plan);

        var commandLine = $"\"{helper}\" {PlanArgument} \"{planPath}\"";
        var error = _start(helper, commandLine, updates, out var processId, out var process, out var breakawayRefused);
        using (process)
        {
            if (error != 0)
            {
                _journal.Warning("Обновление: помощник не запущен, код {Error}", error);
                return false;
            }

            if (breakawayRefused)
            {
                _journal.Warning("Обновление: помощник запущен без выхода из задания процесса (PID {ProcessId})", processId);
            }

            _journal.Information("Обновление: помощник запущен, PID {ProcessId}, режим {Mode}, версия {Version}",
                processId, plan.Mode, plan.TargetVersion);
            return true;
        }
    }

    /// <summary>Обычный запуск процесса: путь и аргументы по отдельности; код ошибки ОС или 0.</summary>
    private static int StartProcess(
        string applicationPath, string commandLine, string workingDirectory,
        out int processId, out IHelperProcess process, out bool breakawayRefused)
    {
        processId = 0;
        process = null!;
        breakawayRefused = false;
        // Вне Windows exe помощника (.NET Framework) запускается под Mono: та же командная строка, путь помощника первым
        var (fileName, arguments) = OperatingSystem.IsWindows()
            ? (applicationPath, commandLine[(commandLine.IndexOf('"', 1) + 1)..].TrimStart())
            : ("mono", commandLine);
        try
        {
            var started = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            });
            if (started is null)
            {
                return -1;
            }

            processId = started.Id;
            process = new StartedHelper(started);
            return 0;
        }
        catch (Win32Exception error)
        {
            return error.NativeErrorCode == 0 ? -1 : error.NativeErrorCode;
        }
    }

    /// <summary>Помощник, запущенный через <see cref="Process"/>.</summary>
    private sealed class StartedHelper : IHelperProcess
    {
        private readonly Process _process;

        public StartedHelper(Process process) => _process = process;

        public WaitHandle? ExitSignal => null;

        public bool TryGetExitCode(out uint exitCode)
        {
            exitCode = 0;
            if (!_process.HasExited)
            {
                return false;
            }

            exitCode = unchecked((uint)_process.ExitCode);
            return true;
        }

        public void Dispose() => _process.Dispose();
    }
}
