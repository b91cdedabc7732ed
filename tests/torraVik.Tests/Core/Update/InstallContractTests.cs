/*
 * These tests check both directions of the file contract between Core and the updater program.
 * Core writes an InstallPlan with InstallPlanFile, and the updater's InstallPlanReader must read
 * back every field. The updater writes an InstallResult with WriteAtomic, and Core's
 * InstallResultFile reads it and UpdateRules.AtStartup acts on it. The alias keeps apart types
 * that share a name on both sides, such as InstallMode and InstallResult. Each test instance gets
 * its own temporary directory, which Dispose removes.
 */
using torraVik.Core.Update;
using UpdaterProgram = torraVik.Updater;

namespace torraVik.Tests.Core.Update;

// Контракт с программой обновления: план пишет Core, читает её InstallPlanReader; результат пишет она, читает Core.
public sealed class InstallContractTests : IDisposable
{
    /// <summary>
    /// A unique temporary directory per test instance, so parallel tests never share plan or result
    /// files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torraVik-contract-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void PlanWrittenByCoreIsReadByUpdater()
    {
        var updates = Directory.CreateDirectory(Path.Combine(_root, "updates")).FullName;
        var app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        // Core's ProductVersion values must arrive at the updater as plain strings, for example
        // 1.4.0 and 1.5.0, as the later assertions check.
        var plan = new InstallPlan(
            InstallMode.Startup, "ru", 4242, 638000000000000000L, Path.Combine(app, "torraVik.MauiApp.exe"), app,
            Path.Combine(updates, "torraVik-1.5.0.msi"), 4096, new string('b', 64), new ProductVersion(1, 4, 0), new ProductVersion(1, 5, 0),
            RelaunchAlways: true, SkipSeconds: 10, Path.Combine(updates, "install-1.5.0.log"),
            Path.Combine(updates, InstallResultFile.FileName), Path.Combine(updates, "updater.log"))
        {
            Fake = new FakeInstall(3010, 2) { RelaunchVersion = new ProductVersion(1, 5, 0) },
        };
        var path = Path.Combine(updates, InstallPlanFile.FileName);

        InstallPlanFile.Write(path, plan);

        // On failure TryRead returns null and gives an error message, which the next assertion
        // shows as its failure text.
        var read = UpdaterProgram.InstallPlanReader.TryRead(path, out var error, out _);
        Assert.True(read != null, error);
        Assert.Equal(UpdaterProgram.InstallMode.Startup, read.Mode);
        Assert.Equal(("ru", 4242, 638000000000000000L, plan.AppExe), (read.Language, read.AppProcessId, read.AppStartTimeUtcTicks, read.AppExe));
        Assert.Equal((plan.InstallerPath, 4096L, plan.InstallerSha256), (read.InstallerPath, read.InstallerSize, read.InstallerSha256));
        Assert.Equal(("1.4.0", "1.5.0", true, 10), (read.CurrentVersion, read.TargetVersion, read.RelaunchAlways, read.SkipSeconds));
        Assert.Equal((plan.MsiLogPath, plan.ResultPath, plan.UpdaterLogPath), (read.MsiLogPath, read.ResultPath, read.UpdaterLogPath));
        // The fake install settings (exit code, seconds, relaunch version) must survive the round
        // trip as well.
        Assert.Equal((3010, 2, "1.5.0"), (read.Fake.ExitCode, read.Fake.Seconds, read.Fake.RelaunchVersion));
    }

    [Fact]
    public void ResultWrittenByUpdaterIsReadByCoreAndFinishesTheUpdateAtStartup()
    {
        var started = new DateTime(2026, 10, 2, 8, 0, 0, DateTimeKind.Utc);
        var installed = Path.Combine(_root, "installed.json");
        var skipped = Path.Combine(_root, "skipped.json");
        // One result ends with msiexec exiting with code 0 after one minute. The other is skipped
        // and has no exit code.
        new UpdaterProgram.InstallResult("1.5.0", UpdaterProgram.InstallMode.Close, UpdaterProgram.UpdaterOutcome.MsiexecExited, 0, started, started.AddMinutes(1))
            .WriteAtomic(installed);
        new UpdaterProgram.InstallResult("1.5.0", UpdaterProgram.InstallMode.Startup, UpdaterProgram.UpdaterOutcome.Skipped, null, started, started)
            .WriteAtomic(skipped);

        var result = InstallResultFile.TryRead(installed);
        Assert.Equal(
            new InstallResult(new ProductVersion(1, 5, 0), InstallMode.Close, UpdaterOutcome.MsiexecExited, 0, started, started.AddMinutes(1)),
            result);
        // If the read returns null, the pattern gives the default tuple, which does not match and
        // so fails the assertion.
        Assert.Equal((UpdaterOutcome.Skipped, InstallMode.Startup, (int?)null), InstallResultFile.TryRead(skipped) is { } s ? (s.Outcome, s.Mode, s.MsiExitCode) : default);

        // Приложение после установки — уже 1.5.0: ожидающее обновление снимается, показывается «обновлено».
        var pending = new PendingUpdate(new ProductVersion(1, 5, 0), UpdateChannel.Stable, "ru-RU", "torraVik-1.5.0.msi", 4096, new string('b', 64), 0,
            started, "2026.10", "", "") { Downloaded = true, InstallLaunchedAt = started, InstallLaunchedMode = InstallMode.Close };
        // The installed version 1.5.0 equals the pending version and a result file exists, so the
        // startup rules must treat the update as finished.
        var decision = UpdateRules.AtStartup(new UpdateState { Pending = pending }, result, InstallerFileState.Present, false, UpdateRulesTests.Environment("1.5.0"));

        // The pending update is cleared, an Updated notice is shown, and no installer is launched
        // again.
        Assert.Null(decision.State.Pending);
        Assert.Equal(UpdateNoticeKind.Updated, decision.State.Notice!.Kind);
        Assert.Equal(StartupAction.None, decision.Action);
    }
}
