/*
 * Runs the whole updater through `UpdaterApp.Run`, with the host the program builds for itself. On
 * Linux that host uses real processes and a shell stub in place of msiexec. Each test lays out an
 * updates folder holding random installer bytes and an app folder whose "executable" is a shell
 * script that writes its arguments to a file named relaunched. It then writes a plan, runs the
 * updater and checks the exit code, the result JSON, the updater log, the stub's argument file and
 * what the script recorded. The tests change process-wide state (environment variables and current
 * directory), which `Dispose` restores. The last test instead starts the built updater under mono
 * inside xvfb-run.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using torraVik.Updater;

namespace torraVik.Tests.Updater;

// Программа обновления целиком через UpdaterApp.Run: хозяин такой, какого выбирает сама программа
// (вне Windows — заглушка stubs/UpdaterHost с настоящими процессами и сценарием msiexec), вид без окна.
// Перезапускаемая «программа» — сценарий, который пишет свои аргументы в файл relaunched.
// Заглушка опирается на /proc и sh, поэтому тесты — для Linux.
[SupportedOSPlatform("linux")]
public sealed class UpdaterRunTests : IDisposable
{
    /// <summary>
    /// Computed once when the class is first used. If no solution file is found above the test
    /// binaries, `RepositoryRoot` throws and no test in the class can run.
    /// </summary>
    private static readonly string Msiexec = Path.Combine(RepositoryRoot(), "stubs", "UpdaterHost", "msiexec");

    private readonly string _root = Directory.CreateTempSubdirectory("torraVik-updater-run-").FullName;
    /// <summary>
    /// Saved so `Dispose` can restore the directory the run replaces.
    /// </summary>
    private readonly string _currentDirectory = Environment.CurrentDirectory;
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(4096);
    private readonly string _updates;
    private readonly string _app;

    public UpdaterRunTests()
    {
        _updates = Directory.CreateDirectory(Path.Combine(_root, "updates")).FullName;
        _app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        File.WriteAllBytes(InstallerPath, _installer);
        // The script writes all its arguments, joined by spaces plus a newline, into relaunched
        // beside itself. Run without arguments it writes just "\n", which `WaitForRelaunch` turns
        // into "".
        File.WriteAllText(AppExe, "#!/bin/sh\necho \"$*\" > \"$(dirname \"$0\")/relaunched\"\n");
        // Without the execute bit the host could not start the script as a program.
        File.SetUnixFileMode(AppExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Points the Linux host at the stub instead of a real msiexec.
        Environment.SetEnvironmentVariable("TORRAVIK_MSIEXEC", Msiexec);
    }

    private string InstallerPath => Path.Combine(_updates, "torraVik-2026.2.msi");
    private string AppExe => Path.Combine(_app, "torraVik.MauiApp");
    private string Relaunched => Path.Combine(_app, "relaunched");
    private string MsiexecArgs => Path.Combine(_updates, "msiexec.args");

    public void Dispose()
    {
        // UpdaterApp.Run делает папку обновлений текущей: возвращаем прежнюю.
        Environment.CurrentDirectory = _currentDirectory;
        // Clears the exit code a test may have set for the stub, so it does not carry over to
        // later tests in the same process.
        Environment.SetEnvironmentVariable("MSIEXEC_STUB_EXIT", null);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void InstallNowWaitsForAppToExitRunsMsiexecAndRelaunches()
    {
        using Process app = Process.Start("sleep", "2");
        // The pid and UTC start ticks of a real process that lives about 2 seconds, well within
        // the 10-second app-exit timeout used by `Run`.
        string plan = WritePlan("now", app.Id, app.StartTime.ToUniversalTime().Ticks);
        var view = new RecordingView();

        Assert.Equal(UpdaterApp.ExitOk, Run(plan, view));

        // The run returned only after the app process had ended.
        Assert.True(app.HasExited);
        Assert.Contains("app-exited", File.ReadAllText(Path.Combine(_updates, "updater.log")));
        JsonElement result = ReadResult();
        Assert.Equal("msiexecExited", result.GetProperty("outcome").GetString());
        Assert.Equal(0, result.GetProperty("msiExitCode").GetInt32());
        // The stub writes one argument per line: install the file quietly, with no restart and a
        // verbose log to msi.log, plus an update property.
        Assert.Equal(new[] { "/i", InstallerPath, "/qn", "/norestart", "/l*v", Path.Combine(_updates, "msi.log"), "TALVETEC_UPDATE=1" },
            File.ReadAllLines(MsiexecArgs));
        // The stub's text in the MSI log shows the stub ran and exited with code 0.
        Assert.Contains("returning 0", File.ReadAllText(Path.Combine(_updates, "msi.log")));
        Assert.Equal(new[] { "waiting", "installing 2026.2" }, view.Shown);
        // An empty string means the app was relaunched with no arguments.
        Assert.Equal("", WaitForRelaunch());
    }

    [Fact]
    public void SkipAtStartupRelaunchesWithSkipArgumentAndDoesNotInstall()
    {
        // The view raises the skip event on the first countdown tick.
        var view = new RecordingView { ClickSkip = true };

        // Startup mode with a 5-second skip window; no pid is passed, so the app counts as already
        // closed.
        Assert.Equal(UpdaterApp.ExitOk, Run(WritePlan("startup", skipSeconds: 5), view));

        JsonElement result = ReadResult();
        Assert.Equal("skipped", result.GetProperty("outcome").GetString());
        Assert.False(result.TryGetProperty("msiExitCode", out _));
        Assert.False(File.Exists(MsiexecArgs));
        Assert.True(File.Exists(InstallerPath));
        // Only one countdown entry appears because the skip fires on the first tick, and the
        // countdown is then hidden.
        Assert.Equal(new[] { "waiting", "installing 2026.2", "skip 5", "hide-skip" }, view.Shown);
        // A skipped update relaunches the app with the skip argument, and the installer stays for
        // a later attempt.
        Assert.Equal("--skip-pending-update", WaitForRelaunch());
    }

    [Fact]
    public void RebootCodeFromMsiexecShowsRebootAndDoesNotRelaunch()
    {
        // 3010 не помещается в 8-битный код выхода Linux: заглушка передаёт его целиком.
        Environment.SetEnvironmentVariable("MSIEXEC_STUB_EXIT", "3010");
        // The full code must survive into the result and lead to a reboot message as the last step
        // shown, with no relaunch.
        var view = new RecordingView();

        Assert.Equal(UpdaterApp.ExitOk, Run(WritePlan("now"), view));

        Assert.Equal(3010, ReadResult().GetProperty("msiExitCode").GetInt32());
        Assert.Equal("final RebootRequired", view.Shown[^1]);
        // The updater log must not record a relaunch, and the script must not have written its
        // file.
        Assert.DoesNotContain("relaunched", File.ReadAllText(Path.Combine(_updates, "updater.log")));
        Assert.False(File.Exists(Relaunched));
    }

    [Fact]
    public void WrongInstallerHashDeletesInstallerSkipsMsiexecAndRelaunches()
    {
        // The plan's hash replaces the installer's real SHA-256, and the updater is expected to
        // report verifyFailed. It should delete the installer, never run the stub and still
        // relaunch the app.
        Assert.Equal(UpdaterApp.ExitOk, Run(WritePlan("now", sha256: new string('0', 64)), new RecordingView()));

        Assert.Equal("verifyFailed", ReadResult().GetProperty("outcome").GetString());
        Assert.False(File.Exists(InstallerPath));
        Assert.False(File.Exists(MsiexecArgs));
        Assert.Equal("", WaitForRelaunch());
    }

    // Настоящий exe из его Main под Mono и Xvfb (их ставит .ci/run): окно поднялось, обновление прошло.
    [Fact]
    public void RealExeUnderMonoAndXvfbInstallsAndRelaunches()
    {
        string plan = WritePlan("now");
        // `-a` lets xvfb-run pick a free display number, so parallel runs do not collide; mono
        // runs the built updater assembly with the plan argument.
        var start = new ProcessStartInfo("xvfb-run")
        {
            ArgumentList = { "-a", "mono", typeof(UpdaterApp).Assembly.Location, "--plan", plan },
        };
        using Process updater = Process.Start(start)!;

        // A 30-second bound makes a hung updater fail the test instead of blocking the run.
        Assert.True(updater.WaitForExit(TimeSpan.FromSeconds(30)));
        Assert.Equal(UpdaterApp.ExitOk, updater.ExitCode);
        string log = File.ReadAllText(Path.Combine(_updates, "updater.log"));
        // These log entries would show that the window could not be created or the instance check
        // was unavailable.
        Assert.DoesNotContain("window-failed", log);
        Assert.DoesNotContain("instance-unavailable", log);
        Assert.Equal("msiexecExited", ReadResult().GetProperty("outcome").GetString());
        Assert.Equal("", WaitForRelaunch());
    }

    // Хозяин собирается как в программе; тест подставляет лишь вид и короткие паузы.
    private static int Run(string planPath, RecordingView view)
    {
        // The `IsType` check proves that the default host picked the Linux system on this
        // platform.
        UpdaterHost program = UpdaterHost.CreateDefault();
        Assert.IsType<LinuxUpdaterSystem>(program.System);
        // Real processes need seconds for the app exit and the stub; the retry and relaunch pauses
        // are cut to 10 ms.
        var timeouts = new UpdaterTimeouts
        {
            AppExit = TimeSpan.FromSeconds(10),
            Msiexec = TimeSpan.FromSeconds(10),
            VerifyRetryPause = TimeSpan.FromMilliseconds(10),
            RelaunchPause = TimeSpan.FromMilliseconds(10),
        };
        // The new host keeps the default system but returns the recording view from the view
        // factory, ignoring the factory's argument.
        return UpdaterApp.Run(new[] { "--plan", planPath }, new UpdaterHost(program.System, _ => view, timeouts));
    }

    /// <summary>
    /// The result file is parsed again on every call.
    /// </summary>
    private JsonElement ReadResult() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(_updates, "result.json"))).RootElement;

    // Перезапущенная программа пишет файл сама, чуть позже выхода из Run.
    private string WaitForRelaunch()
    {
        // Polls every 20 ms for up to 20 seconds.
        var clock = Stopwatch.StartNew();
        // An empty file still counts as not written, because the shell creates the file for the
        // redirect before echo fills it.
        while (!File.Exists(Relaunched) || File.ReadAllText(Relaunched).Length == 0)
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "программа не перезапущена");
            Thread.Sleep(20);
        }
        // Only the trailing newline written by echo is stripped.
        return File.ReadAllText(Relaunched).TrimEnd('\n');
    }

    // Без pid программа уже закрыта: берётся завершившийся процесс.
    private string WritePlan(string mode, int pid = 0, long startTicks = 0, int skipSeconds = 0, string? sha256 = null)
    {
        // With pid 0, a `true` process is started and awaited, and its now-unused pid goes into
        // the plan with the current UTC ticks, so the updater finds no running app.
        if (pid == 0)
        {
            using Process exited = Process.Start("true");
            exited.WaitForExit();
            (pid, startTicks) = (exited.Id, DateTime.UtcNow.Ticks);
        }
        // `fake` is written as JSON null, so the run takes the real msiexec path instead of the
        // fake exit code.
        var plan = new
        {
            format = 1,
            mode,
            language = "en",
            app = new { pid, startTimeUtcTicks = startTicks, exe = AppExe, installFolder = _app },
            installer = new
            {
                path = InstallerPath,
                size = _installer.Length,
                sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(_installer)),
            },
            currentVersion = "2026.1",
            targetVersion = "2026.2",
            relaunchAlways = true,
            skipSeconds,
            msiLog = Path.Combine(_updates, "msi.log"),
            result = Path.Combine(_updates, "result.json"),
            updaterLog = Path.Combine(_updates, "updater.log"),
            fake = (object?)null,
        };
        // Every call overwrites the same plan file in the updates folder.
        string path = Path.Combine(_updates, "install-plan.json");
        File.WriteAllText(path, JsonSerializer.Serialize(plan));
        return path;
    }

    /// <summary>
    /// Walks up from the test binaries' folder; `GetDirectoryName` returns null past the filesystem
    /// root, which ends the loop.
    /// </summary>
    private static string RepositoryRoot()
    {
        string? folder = AppContext.BaseDirectory;
        // The first folder holding torraVik.slnx is taken as the repository root.
        while (folder != null && !File.Exists(Path.Combine(folder, "torraVik.slnx")))
        {
            folder = Path.GetDirectoryName(folder);
        }
        return folder ?? throw new InvalidOperationException("torraVik.slnx не найден");
    }

    // Вид без окна: запоминает показанное и, если нужно, нажимает «Запустить без обновления».
    private sealed class RecordingView : IUpdaterView
    {
        /// <summary>
        /// Set by the skip test to simulate clicking the skip button.
        /// </summary>
        public bool ClickSkip { get; init; }
        public List<string> Shown { get; } = new();
        /// <summary>
        /// A real event, unlike in the flow tests, so the updater's skip handler is actually
        /// reached.
        /// </summary>
        public event Action? SkipRequested;
        public void Run(Action work) => work();
        public void ShowWaiting() => Shown.Add("waiting");
        public void ShowInstalling(string targetVersion) => Shown.Add("installing " + targetVersion);
        public void ShowSlowInstall() => Shown.Add("slow");
        public void HideSkip() => Shown.Add("hide-skip");
        public void ShowForeground() => Shown.Add("foreground");
        public void ShowFinal(UpdaterFinalKind kind, string targetVersion) => Shown.Add("final " + kind);

        public void ShowSkipCountdown(int secondsLeft)
        {
            Shown.Add("skip " + secondsLeft);
            // The event is raised synchronously inside the countdown call, before the updater
            // shows anything else.
            if (ClickSkip)
            {
                SkipRequested?.Invoke();
            }
        }
    }
}
