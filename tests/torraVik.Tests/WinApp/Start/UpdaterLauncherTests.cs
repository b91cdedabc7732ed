/*
 * Checks that the updater launcher copies the helper executable into the updates folder and writes
 * the install plan there. It then starts that copy through an injected start function, passing
 * "--plan" with the plan path and using the updates folder as the working folder. The start
 * function records each call and returns a shared error code. So both a nonzero code and a missing
 * helper make TryLaunch return false.
 */
using Serilog;
using torraVik.Core.Update;
using torraVik.WinApp.WinUI;

namespace torraVik.Tests.WinApp.Start;

// Запуск помощника обновления приложением: копия помощника и план — в папке обновлений, старт с --plan.
public sealed class UpdaterLauncherTests
{
    [Fact]
    public void LauncherCopiesTheHelperBesideThePlanAndStartsItWithThePlan()
    {
        // A per-run temporary root keeps the app and updates folders apart from other runs, and
        // the whole tree is deleted at the end.
        var root = Directory.CreateTempSubdirectory("torraVik-launch-").FullName;
        var (app, updates) = (Path.Combine(root, "app"), Path.Combine(root, "updates"));
        Directory.CreateDirectory(app);
        var helper = Path.Combine(app, "torraVik.Updater.exe");
        File.WriteAllText(helper, "помощник");
        var plan = new InstallPlan(
            InstallMode.Close, "ru", 4242, 638000000000000000L, Path.Combine(app, "torraVik.MauiApp.exe"), app,
            Path.Combine(updates, "torraVik-1.5.0.msi"), 4096, new string('b', 64), new ProductVersion(1, 4, 0), new ProductVersion(1, 5, 0),
            RelaunchAlways: false, SkipSeconds: 0, Path.Combine(updates, "install-1.5.0.log"),
            Path.Combine(updates, InstallResultFile.FileName), Path.Combine(updates, "updater.log"));
        // The start function records its arguments instead of starting a process. It returns
        // whatever error holds at call time, so setting error later changes the outcome of the
        // next launch.
        var started = new List<(string Path, string CommandLine, string Folder)>();
        var error = 0;
        var launcher = new UpdaterLauncher(new LoggerConfiguration().CreateLogger(),
            (string path, string commandLine, string folder, out int processId, out IHelperProcess process, out bool breakaway) =>
            {
                started.Add((path, commandLine, folder));
                (processId, process, breakaway) = (7, null!, false);
                return error;
            });

        Assert.True(launcher.TryLaunch(plan, helper));
        var planPath = Path.Combine(updates, InstallPlanFile.FileName);
        var copy = Path.Combine(updates, "torraVik.Updater.exe");
        // The started path is the copy in the updates folder, not the original in app. Both the
        // executable and the plan path are quoted on the command line.
        Assert.Equal((copy, $"\"{copy}\" --plan \"{planPath}\"", updates), started.Single());
        Assert.Equal("помощник", File.ReadAllText(copy));
        // Spaces are stripped, so the check does not depend on how the plan JSON is indented.
        Assert.Contains("\"targetVersion\":\"1.5.0\"", File.ReadAllText(planPath).Replace(" ", ""));

        // Ошибка запуска и отсутствие помощника — не запуск
        error = 2;
        Assert.False(launcher.TryLaunch(plan, helper));
        Assert.False(launcher.TryLaunch(plan, Path.Combine(app, "нет.exe")));
        Directory.Delete(root, recursive: true);
    }
}
