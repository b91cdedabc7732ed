/*
 * Runs Program.Main and the entry points it hands off to, the way the exe starts them.
 * Erase-user-data mode is checked in dry-run and then for real against a folder laid out like an
 * installed copy, and it refuses while the single-instance gate is held. The diarization and
 * overlap workers run through their entry ports, which swap stdin, stdout, environment, host and
 * exit hook. Window mode is run off Windows, and again with a downloaded update installed through
 * the updater under Xvfb. The tests change process-wide state (console output, UI culture, child
 * processes), so the collection runs alone.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipelines;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Overlaps;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Storage;
using torraVik.Core.Update;
using torraVik.Tests.Core.Diarization;
using torraVik.Tests.Core.Overlaps;
using torraVik.Tests.Network.Updates;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;

namespace torraVik.Tests.WinApp.Start;

// Режимы Program.Main так, как их запускает exe: очистка данных, исполнители расшифровки и наложений (через их
// входы с портами процесса), окно вне Windows; шлюз единственного экземпляра.
[Collection(nameof(ProgramModesTests))]
public sealed class ProgramModesTests
{
    [Fact]
    public void EraseModeDryRunFromMainPlansAndTheEntryErasesOnlyWhenTheStoreIsFree()
    {
        // Console.Out is process-wide, so it is swapped only around Main and restored in finally.
        var console = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(console);
        try
        {
            // Dry-run reports success without touching any data.
            Assert.Equal(EraseExitCodes.Done, Program.Main(["--erase-user-data", "--dry-run"]));
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.Contains("torraVik erase: dry-run exit=0", console.ToString());

        // Установленная копия: данные в LOCALAPPDATA\torraVik (хранилище, модели, журналы)
        var root = Directory.CreateTempSubdirectory("torraVik-erase-").FullName;
        // LOCALAPPDATA points here, so the data lands in local/torraVik, as in an installed copy.
        var local = Path.Combine(root, "local");
        var data = Path.Combine(local, "torraVik");
        foreach (var file in new[] { "store/torraVik.db", "models/sherpa/model.onnx", "logs/app.log" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(data, file))!);
            File.WriteAllText(Path.Combine(data, file), "данные");
        }
        // Every variable other than LOCALAPPDATA resolves to null.
        Func<string, string?> env = name => name == "LOCALAPPDATA" ? local : null;
        var output = new StringWriter();

        // Holding the gate on the store folder makes erase refuse with AppRunning and leave the
        // files in place.
        using (SingleInstanceGate.TryAcquire(Path.Combine(data, "store")))
        {
            Assert.Equal(EraseExitCodes.AppRunning, EraseUserDataEntry.Run(["--erase-user-data"], root, env, output));
        }
        Assert.True(File.Exists(Path.Combine(data, "store/torraVik.db")));
        // Once the gate is released, the same call removes the store and model folders.
        Assert.Equal(EraseExitCodes.Done, EraseUserDataEntry.Run(["--erase-user-data"], root, env, output));
        Assert.False(Directory.Exists(Path.Combine(data, "store")) || Directory.Exists(Path.Combine(data, "models")));
        Assert.Contains("exit=0", output.ToString());
        // The temp root is removed only if every assertion passed.
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task DiarizationWorkerEntryDiarizesStoredCallLineByLine()
    {
        await using var call = await TwoVoiceCall.CreateAsync();
        // The request serialises into the same arguments the app passes to the worker process.
        var args = new DiarizationWorkerRequest(call.Root, call.SessionId, call.ModelsRoot).ToArguments().ToArray();
        // stdin is a pipe that stays open, so the host does not see end of input until the writer
        // is completed at the end; exitCode captures what ImmediateExit receives.
        var (stdin, stdout, exitCode) = (new Pipe(), new MemoryStream(), (int?)null);
        // The ports start from the real process wiring and override only paths, streams, host and
        // exit.
        var ports = WorkerEntryPorts.ForProcess() with
        {
            BaseDirectory = call.Root,
            GetEnvironmentVariable = name => name == "LOCALAPPDATA" ? call.Root : null,
            OpenInput = () => stdin.Reader.AsStream(),
            OpenOutput = () => stdout,
            // Хост протокола — как у процесса, но модели проверяются по спецификациям файлов теста
            RunHost = (a, input, output, loggers, load) => new DiarizationWorkerHost(input, output, loggers, null, load, null, call.Models).RunAsync(a, default),
            ImmediateExit = code => exitCode = code,
        };

        Assert.True(DiarizationWorkerRequest.IsWorkerMode(args));
        // Both the returned code and the code passed to ImmediateExit must be Success.
        Assert.Equal(DiarizationWorkerExitCodes.Success, WorkerEntry.Run(args, ports));
        Assert.Equal(DiarizationWorkerExitCodes.Success, exitCode);
        // The output is one protocol message per line; the first is Started, and the last is
        // Finished with Completed and two speakers.
        var messages = Lines(stdout).Select(line => DiarizationWorkerMessage.Parse(line)!).ToArray();
        Assert.IsType<WorkerStarted>(messages[0]);
        Assert.Equal((DiarizationState.Completed, 2), (Assert.IsType<WorkerFinished>(messages[^1]).State, ((WorkerFinished)messages[^1]).Speakers));
        // The worker writes its logs under LOCALAPPDATA/torraVik/logs, with the diarize prefix.
        Assert.True(Directory.EnumerateFiles(Path.Combine(call.Root, "torraVik", "logs"), "diarize*").Any());
        await stdin.Writer.CompleteAsync();
    }

    [Fact]
    public async Task OverlapWorkerEntryProcessesTheMomentLineByLine()
    {
        await using var call = await OverlapCall.CreateAsync();
        // Diarization and the scan have to run first so that there is a moment for the worker to
        // process.
        await call.DiarizeAndScanAsync();
        // No moment ids are passed and one thread is used.
        var args = new OverlapWorkerRequest(call.Root, call.SessionId, call.ModelsRoot, [], Threads: 1).ToArguments().ToArray();
        var (stdin, stdout, exitCode) = (new Pipe(), new MemoryStream(), (int?)null);
        var ports = OverlapWorkerEntryPorts.ForProcess() with
        {
            BaseDirectory = call.Root,
            GetEnvironmentVariable = name => name == "LOCALAPPDATA" ? call.Root : null,
            OpenInput = () => stdin.Reader.AsStream(),
            OpenOutput = () => stdout,
            RunHost = (a, input, output, loggers, load) => new OverlapWorkerHost(input, output, loggers, null, load, null,
                new OverlapHostSeams(VerifyModels: call.VerifyModelsAsync)).RunAsync(a, default),
            ImmediateExit = code => exitCode = code,
        };

        Assert.True(OverlapWorkerRequest.IsWorkerMode(args));
        Assert.Equal(OverlapWorkerExitCodes.Finished, OverlapWorkerEntry.Run(args, ports));
        Assert.Equal(OverlapWorkerExitCodes.Finished, exitCode);
        var messages = Lines(stdout).Select(line => OverlapWorkerMessage.Parse(line)!).ToArray();
        Assert.IsType<OverlapWorkerStarted>(messages[0]);
        // Exactly one moment is processed, and the store then shows it as done.
        Assert.Equal(1, Assert.IsType<OverlapWorkerFinished>(messages[^1]).Processed);
        Assert.Equal(OverlapMomentState.Done, Assert.Single(await call.MomentsAsync()).State);
        await stdin.Writer.CompleteAsync();
    }

    [Fact]
    public void WindowModeOffWindowsSaysItNeedsWindows()
    {
        // Язык «как в системе» — русский: Main ставит его всему процессу, а соседние тесты ждут русские тексты
        var culture = CultureInfo.CurrentUICulture;
        // The culture is restored in finally, and the process-wide default is cleared too, because
        // Main sets it.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
        try
        {
            // Off Windows, Main returns this exit code once start-up reaches the window.
            Assert.Equal(Program.WindowNeedsWindowsExitCode, Program.Main([]));
        }
        finally
        {
            (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture) = (culture, null);
        }
        // Старт дошёл до окна: контекст запуска заполнен
        Assert.Equal(AppPathsStore(), StartupContext.Paths.StoreRoot.Path);
    }

    // Скачанное обновление ставится при старте собранной программы: помощник из её папки (сборка кладёт его туда) идёт
    // под Mono на своём экране Xvfb, дожидается выхода программы, ставит (подделка установки клона), пишет итог и
    // перезапускает программу; перезапуск читает итог.
    [Fact]
    public void WindowModeInstallsADownloadedUpdateThroughTheUpdaterBesideTheProgram()
    {
        // The built program sits under the app project's bin, in the same relative subfolder as
        // this test's output.
        string repository = AppPaths.FindRepositoryRoot(AppContext.BaseDirectory)!;
        string program = Path.Combine(repository, "003_torraVikWinApp", "bin",
            Path.GetRelativePath(Path.Combine(repository, "tests", "torraVik.Tests", "bin"), AppContext.BaseDirectory), "torraVik.MauiApp");
        // The scratch root is under the repository's temp folder, so the child processes can reach
        // it.
        string root = Path.Combine(repository, "temp", "startup-update-" + Guid.NewGuid().ToString("N"));
        string appData = Path.Combine(root, "app"), updates = Path.Combine(appData, "updates");
        // The installer is 5000 bytes; its length and SHA-256 go into the pending record below.
        byte[] installer = UpdateSourceFolder.Installer(5000);
        Directory.CreateDirectory(updates);
        File.WriteAllBytes(Path.Combine(updates, "torraVik-2.0.0-win-x64-ru-RU.msi"), installer);
        var state = new UpdateStateFile(appData, TimeProvider.System, NullLogger<UpdateStateFile>.Instance);
        // Answered and Downloaded mark the update as ready, so the next start should hand it to
        // the updater.
        state.Save(new UpdateState
        {
            Pending = new PendingUpdate(new ProductVersion(2, 0, 0), UpdateChannel.Stable, "ru-RU", "torraVik-2.0.0-win-x64-ru-RU.msi",
                installer.Length, Convert.ToHexStringLower(SHA256.HashData(installer)), installer.Length * 2L, DateTimeOffset.UtcNow,
                null!, null!, null!) { Answered = true, Downloaded = true },
        });
        // -displayfd 1 makes Xvfb print its display number on stdout, which becomes DISPLAY for
        // the program.
        using var display = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true })!;
        try
        {
            // Своя рабочая папка: текущую папку процесса тестов меняют тесты помощника (UpdaterRunTests)
            var start = new ProcessStartInfo(program) { WorkingDirectory = root };
            start.Environment["DISPLAY"] = ":" + display.StandardOutput.ReadLine();
            // These variables point data, store and update source into the scratch root and set
            // the current version to 1.0.0, below the pending 2.0.0.
            start.Environment[AppPaths.AppDataVariable] = appData;
            start.Environment[StoreRootResolver.Variable] = Path.Combine(root, "store");
            start.Environment[UpdateDevOptions.SourceDirVariable] = Path.Combine(root, "update-source");
            start.Environment[UpdateDevOptions.KindVariable] = "msi-ru-RU";
            start.Environment[UpdateDevOptions.AppVersionVariable] = "1.0.0";
            start.Environment[UpdateDevOptions.FakeInstallVariable] = "0";
            using (var first = Process.Start(start)!)
            {
                first.WaitForExit();
                Assert.Equal(0, first.ExitCode); // помощник запущен — окно не открывается
            }

            // Перезапущенная программа (отсчёт пропуска — 10 с) разобрала итог и дошла до окна
            var clock = Stopwatch.StartNew();
            // The relaunched program is polled through its logs for up to 60 s, until one contains
            // the finished line.
            while (!Directory.EnumerateFiles(Path.Combine(appData, "logs"), "app-*.log").Any(log => ReadShared(log).Contains("torraVik завершён")))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "программа не перезапущена");
                Thread.Sleep(100);
            }
            // The updater log records the relaunch.
            Assert.Contains("relaunched", ReadShared(Path.Combine(updates, "updater.log")));
            var after = state.Load().State;
            // After the restart the pending update is cleared and an Updated notice is left to
            // show.
            Assert.Equal((null, UpdateNoticeKind.Updated), (after.Pending, after.Notice?.Kind));
        }
        finally
        {
            // Xvfb is killed whether or not the assertions pass.
            display.Kill();
        }
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void SecondStartSignalsTheFirstAndTakesOverOnlyWhenItCloses()
    {
        var store = Directory.CreateTempSubdirectory("torraVik-gate-").FullName;
        // The first start takes the gate and registers what to do when another start asks it to
        // activate.
        var first = SingleInstanceGate.AcquireOrSignal(store)!;
        var raised = new TaskCompletionSource();
        first.OnActivationRequested(() => { raised.TrySetResult(); return Task.CompletedTask; });

        // A second start within 1 s gets null and signals the first, whose callback must fire
        // within 5 s.
        Assert.Null(SingleInstanceGate.AcquireOrSignal(store, TimeSpan.FromSeconds(1)));
        Assert.True(raised.Task.Wait(TimeSpan.FromSeconds(5)));

        // Первый закрывается: второй не поднимает его окно, а дожидается выхода и занимает шлюз
        first.BeginClosing();
        _ = Task.Delay(300).ContinueWith(_ => first.Dispose());
        using var second = SingleInstanceGate.AcquireOrSignal(store, TimeSpan.FromSeconds(5));
        Assert.NotNull(second);
        Directory.Delete(store);
    }

    /// <summary>
    /// The store path Main should have put into StartupContext, resolved from the real environment.
    /// </summary>
    private static string AppPathsStore() =>
        global::torraVik.WinApp.Services.AppPaths.Resolve(AppContext.BaseDirectory, Environment.GetEnvironmentVariable).StoreRoot.Path;

    private static string ReadShared(string path)
    {
        // Shared read, write and delete access let the file be read while the program or updater
        // still holds it open.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Worker output is split on '\n', dropping the empty piece after the last newline.
    /// </summary>
    private static string[] Lines(MemoryStream stream) =>
        Encoding.UTF8.GetString(stream.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
}

// Режимы запускают программу и помощника под Xvfb: этот набор идёт один, после параллельных, чтобы его нагрузка
// не сбивала времена соседних тестов.
[CollectionDefinition(nameof(ProgramModesTests), DisableParallelization = true)]
public sealed class ProgramModesCollection;
