/*
 * Exercises the updater's plan reader and its update flow inside the test process. Each test
 * writes an install plan as JSON into a temporary updates folder, reads it back through
 * `InstallPlanReader`, and runs `UpdaterFlow` against a fake system and a recording view. The fake
 * system throws if msiexec is started, so a passing run shows the flow used the plan's fake
 * section and its exit code instead. The tests check the plan fields, the result file, the steps
 * shown and whether the app was started again.
 */
using System.Security.Cryptography;
using System.Text.Json;
using torraVik.Updater;

namespace torraVik.Tests.Updater;

// Программа обновления через её настоящую сборку: план с диска, поток обновления, файл результата.
public sealed class UpdaterFlowTests : IDisposable
{
    /// <summary>
    /// One temporary root per test instance holds both the updates folder and the app folder;
    /// `Dispose` deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torraVik-updater-").FullName;
    private readonly string _updates;
    private readonly string _app;
    /// <summary>
    /// The plan carries this length and the SHA-256 of these bytes unless a test overrides the
    /// hash.
    /// </summary>
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(4096);

    public UpdaterFlowTests()
    {
        _updates = Directory.CreateDirectory(Path.Combine(_root, "updates")).FullName;
        _app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        // The file name must match the installer path written by `WritePlan`.
        File.WriteAllBytes(Path.Combine(_updates, "torraVik-2026.2.msi"), _installer);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void ReadsValidPlanAndRejectsLogOutsideUpdatesFolder()
    {
        // The JSON "now" maps to `InstallMode.Now`, and `app.pid` becomes `AppProcessId`.
        InstallPlan plan = ReadPlan(WritePlan(fakeExitCode: 0));
        Assert.Equal(InstallMode.Now, plan.Mode);
        Assert.Equal(4242, plan.AppProcessId);
        Assert.Equal(_updates, plan.UpdatesFolder);
        Assert.Equal(0, plan.Fake.ExitCode);

        // The same plan with the MSI log moved into the app folder must fail to read, with an
        // error saying the paths are not in one directory.
        string bad = WritePlan(fakeExitCode: 0, msiLog: Path.Combine(_app, "msi.log"));
        Assert.Null(InstallPlanReader.TryRead(bad, out string error, out _));
        Assert.Contains("не в одном каталоге", error);
    }

    [Fact]
    public void FakeInstallWritesResultAndRelaunchesApp()
    {
        // `relaunchVersion` in the fake section is expected to come back both as the result's
        // target version and as the version variable set for the relaunch.
        InstallPlan plan = ReadPlan(WritePlan(fakeExitCode: 0, relaunchVersion: "2026.2"));
        var system = new FakeSystem();
        var view = new RecordingView();

        UpdaterOutcome outcome = Run(plan, system, view);

        Assert.Equal(UpdaterOutcome.MsiexecExited, outcome);
        using JsonDocument result = JsonDocument.Parse(File.ReadAllText(plan.ResultPath));
        Assert.Equal("msiexecExited", result.RootElement.GetProperty("outcome").GetString());
        Assert.Equal(0, result.RootElement.GetProperty("msiExitCode").GetInt32());
        Assert.Equal("now", result.RootElement.GetProperty("mode").GetString());
        Assert.Equal("2026.2", result.RootElement.GetProperty("targetVersion").GetString());
        // With `skipSeconds` at 0 there is no skip countdown, only waiting and then installing.
        Assert.Equal(new[] { "waiting", "installing 2026.2" }, view.Shown);
        // Exactly one start, of the app's executable with empty arguments.
        Assert.Equal((plan.AppExe, ""), Assert.Single(system.Started));
        // The variable is caught by `FakeSystem`, so the test process's own environment stays
        // untouched.
        Assert.Equal("2026.2", system.Environment["TALVETEC_DEV_APP_VERSION"]);
    }

    [Fact]
    public void AppThatDoesNotExitIsNotRelaunched()
    {
        InstallPlan plan = ReadPlan(WritePlan(fakeExitCode: 0));
        // With `AppExits` false the fake process never reports an exit, so the flow must stop with
        // the installer left on disk and nothing started.
        var system = new FakeSystem { AppExits = false };

        Assert.Equal(UpdaterOutcome.AppDidNotExit, Run(plan, system, new RecordingView()));

        Assert.Empty(system.Started);
        Assert.True(File.Exists(plan.InstallerPath));
    }

    private UpdaterOutcome Run(InstallPlan plan, FakeSystem system, RecordingView view)
    {
        // A 10 ms app-exit timeout keeps the run short; the fake process answers `WaitForExit` at
        // once, whatever timeout it is given.
        var timeouts = new UpdaterTimeouts { AppExit = TimeSpan.FromMilliseconds(10) };
        // The log is written to the updater log path named in the plan.
        return new UpdaterFlow(plan, new UpdaterLog(plan.UpdaterLogPath), system, view, new NoInstance(), timeouts).Run();
    }

    private static InstallPlan ReadPlan(string path)
    {
        // The reader's error text becomes the assertion message, so a rejected plan shows why it
        // was rejected.
        InstallPlan plan = InstallPlanReader.TryRead(path, out string error, out _);
        Assert.True(plan != null, error);
        return plan;
    }

    /// <summary>
    /// `JsonSerializer` keeps the lower-case names of the anonymous object as the JSON property
    /// names. A null `relaunchVersion` is written as JSON null.
    /// </summary>
    private string WritePlan(int fakeExitCode, string? msiLog = null, string? sha256 = null, string? relaunchVersion = null)
    {
        var plan = new
        {
            format = 1,
            mode = "now",
            language = "en",
            app = new { pid = 4242, startTimeUtcTicks = 638000000000000000L, exe = Path.Combine(_app, "torraVik.MauiApp.exe"), installFolder = _app },
            installer = new
            {
                path = Path.Combine(_updates, "torraVik-2026.2.msi"),
                size = _installer.Length,
                sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(_installer)),
            },
            currentVersion = "2026.1",
            targetVersion = "2026.2",
            relaunchAlways = true,
            skipSeconds = 0,
            msiLog = msiLog ?? Path.Combine(_updates, "msi.log"),
            result = Path.Combine(_updates, "result.json"),
            updaterLog = Path.Combine(_updates, "updater.log"),
            fake = new { exitCode = fakeExitCode, seconds = 0, relaunchVersion },
        };
        // Every call writes to the same path, so a second plan replaces the first one.
        string path = Path.Combine(_updates, "install-plan.json");
        File.WriteAllText(path, JsonSerializer.Serialize(plan));
        return path;
    }

    /// <summary>
    /// Records starts and environment variables instead of touching the real system. It reports the
    /// app as running whatever pid is given, which is why pid 4242 need not exist.
    /// </summary>
    private sealed class FakeSystem : IUpdaterSystem
    {
        public bool AppExits { get; init; } = true;
        public List<(string Exe, string Arguments)> Started { get; } = new();
        public Dictionary<string, string> Environment { get; } = new();

        public DateTime UtcNow => DateTime.UtcNow;
        /// <summary>
        /// Never blocks: `WaitOne(0)` only reports whether the signal is already set, and a null
        /// handle counts as not set.
        /// </summary>
        public bool Wait(WaitHandle signal, TimeSpan timeout) => signal?.WaitOne(0) ?? false;

        public AppOpenStatus OpenApp(int pid, long startTimeUtcTicks, out IAppProcess process, out string detail)
        {
            process = new AppProcess(AppExits);
            detail = string.Empty;
            return AppOpenStatus.Running;
        }

        /// <summary>
        /// Zero other instances, so no running copy ever holds up the flow.
        /// </summary>
        public int CountOtherInstances(string installFolder, string appExe) => 0;
        public bool IsShuttingDown() => false;
        /// <summary>
        /// The flow must take the plan's fake section; reaching the real installer start fails the
        /// test.
        /// </summary>
        public IInstallerProcess StartMsiexec(string arguments, string workingDirectory) => throw new InvalidOperationException("в тестах msiexec не запускается");

        public bool StartApp(string exe, string arguments, string workingDirectory, out string detail)
        {
            Started.Add((exe, arguments));
            detail = string.Empty;
            return true;
        }

        public void SetEnvironmentVariable(string name, string value) => Environment[name] = value;

        private sealed class AppProcess(bool exits) : IAppProcess
        {
            public bool WaitForExit(TimeSpan timeout) => exits;
            public void Dispose() { }
        }
    }

    /// <summary>
    /// Runs the work synchronously and records each step as a string for comparison.
    /// </summary>
    private sealed class RecordingView : IUpdaterView
    {
        public List<string> Shown { get; } = new();
        /// <summary>
        /// Handlers are discarded, so this view never requests a skip.
        /// </summary>
        public event Action? SkipRequested { add { } remove { } }
        public void Run(Action work) => work();
        public void ShowWaiting() => Shown.Add("waiting");
        public void ShowInstalling(string targetVersion) => Shown.Add("installing " + targetVersion);
        public void ShowSlowInstall() => Shown.Add("slow");
        public void ShowSkipCountdown(int secondsLeft) => Shown.Add("skip " + secondsLeft);
        public void HideSkip() => Shown.Add("hide-skip");
        public void ShowForeground() => Shown.Add("foreground");
        public void ShowFinal(UpdaterFinalKind kind, string targetVersion) => Shown.Add("final " + kind);
    }
}
