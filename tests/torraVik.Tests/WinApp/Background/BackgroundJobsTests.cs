using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Diarization;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;
using torraVik.Network.Models;
using torraVik.Tests.Network.Updates;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Background;

// Фоновые работы приложения через его собранные службы; исполнители — сама программа дочерним процессом.
public sealed class BackgroundJobsTests
{
    [Fact]
    public async Task DiarizationAfterCallAndRedoRunTheProgramAsWorker()
    {
        await using var app = await BackgroundApp.StartAsync();
        var diarization = app.Get<DiarizationController>();
        long call = await app.RecordAsync((true, "Добрый день"), (true, "Начнём"));

        diarization.Enqueue(call);
        var afterCall = await WaitAsync(diarization, call, DiarizationRunKind.Finished);
        Assert.Equal((DiarizationWorkerOutcomeKind.Completed, DiarizationRequestKind.AfterRecording),
            (afterCall.Outcome, afterCall.Request));
        // Исполнитель прочитал звонок из хранилища: речи собеседников нет — размечать нечего.
        Assert.Equal((DiarizationState.Skipped, DiarizationReason.NoRemoteSpeech), (afterCall.Result!.State, afterCall.Result.Reason));

        await app.Get<DiarizationRequests>().RedoAsync(call, speakers: 2, SpeakerNamePolicy.Reset);
        var redo = await WaitAsync(diarization, call, DiarizationRunKind.Finished, DiarizationRequestKind.Redo);
        Assert.Equal((2, SpeakerNamePolicy.Reset, DiarizationWorkerOutcomeKind.Completed), (redo.Speakers, redo.SpeakerNames, redo.Outcome));
    }

    [Fact]
    public async Task JobsWithoutModelsFailWithTheirReason()
    {
        await using var app = await BackgroundApp.StartAsync();
        long call = await app.RecordAsync((true, "Слышно?"), (false, "Да, слышно"));

        var diarization = app.Get<DiarizationController>();
        diarization.Enqueue(call, DiarizationRequestKind.Manual);
        var failed = await WaitAsync(diarization, call, DiarizationRunKind.Failed);
        Assert.Equal((DiarizationWorkerOutcomeKind.Failed, DiarizationWorkerError.ModelsUnavailable),
            (failed.Outcome, failed.Error));
        Assert.Equal(UiText.Get("CallView_Diarization_Reason_ModelsUnavailable"), failed.Problem);
        diarization.Enqueue(call, DiarizationRequestKind.Repair); // «Повторить» после сбоя: исполнитель запускается снова
        Assert.Equal(DiarizationWorkerError.ModelsUnavailable,
            (await WaitAsync(diarization, call, DiarizationRunKind.Failed, DiarizationRequestKind.Repair)).Error);

        var overlaps = app.Get<OverlapController>();
        overlaps.Enqueue(call, [1], OverlapRequestKind.User);
        var state = await BackgroundApp.WaitAsync<OverlapQueueState>(
            handler => overlaps.StateChanged += (id, value) => { if (id == call) handler(value); },
            () => overlaps.GetState(call), value => value.Kind == OverlapQueueKind.Failed);
        Assert.Equal(UiText.Get("Overlaps_Problem_Models"), state.Problem);

        var retranscription = app.Get<RetranscriptionController>();
        Exception? reported = null;
        retranscription.Failed += (_, error) => reported = error;
        await Assert.ThrowsAsync<InvalidOperationException>(() => retranscription.StartAsync(call,
            new RetranscriptionOptions(RetranscriptionTargetChannel.Loopback, AutoDiarize: true)));
        Assert.IsType<InvalidOperationException>(reported);
        Assert.False(retranscription.IsRunning(call));
    }

    [Fact]
    public async Task OverlapRunInterruptedByRecordingResumesItsMomentsAndStopClearsThem()
    {
        var runner = new HeldOverlapRunner();
        await using var app = await BackgroundApp.StartAsync(replace: services => services.AddSingleton<IOverlapWorkerRunner>(runner));
        long call = await app.RecordAsync((false, "Алло"));
        var overlaps = app.Get<OverlapController>();

        overlaps.Enqueue(call, [1, 2], OverlapRequestKind.User);
        Assert.Equal([1L, 2L], (await runner.Started.Reader.ReadAsync()).MomentIds);
        overlaps.SetRecordingActive(true);
        var paused = await WaitAsync(overlaps, call, state => state.Kind == OverlapQueueKind.Queued);
        Assert.Equal([1L, 2L], paused.Pending);
        overlaps.SetRecordingActive(false);
        Assert.Equal([1L, 2L], (await runner.Started.Reader.ReadAsync()).MomentIds);

        await overlaps.StopAsync(call);
        Assert.Equal((OverlapQueueKind.Stopped, 0), (overlaps.GetState(call)!.Kind, overlaps.GetState(call)!.Pending.Count));
    }

    [Fact]
    public async Task UpdateCheckDownloadsTheOfferedInstallerAndRejectsAForeignSignature()
    {
        using var folder = new UpdateSourceFolder();
        var installer = UpdateSourceFolder.Installer(5000);
        folder.Publish("site", "2.0.0", installer);
        await using var app = await BackgroundApp.StartAsync(root => UpdateEnvironment(root, folder));
        var updates = app.Get<UpdateService>();

        await updates.CheckNowAsync();
        Assert.Equal((UpdateButtonResult.Available, "2.0.0"), (updates.Snapshot.ButtonResult, updates.Snapshot.Offer?.Version.ToString()));
        updates.Later(); // ответ на полоску: скачивание идёт в фоне
        await BackgroundApp.WaitAsync<UpdateSnapshot>(handler => updates.Changed += handler, () => updates.Snapshot,
            snapshot => snapshot.Offer?.Downloaded == true);
        Assert.Equal(installer, File.ReadAllBytes(Directory.GetFiles(updates.UpdatesDirectory, "*.msi").Single()));

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        folder.Publish("site", "2.0.1", installer, signer: stranger);
        await using var rejecting = await BackgroundApp.StartAsync(root => UpdateEnvironment(root, folder));
        await rejecting.Get<UpdateService>().CheckNowAsync();
        Assert.Equal(UpdateButtonResult.NotConfirmed, rejecting.Get<UpdateService>().Snapshot.ButtonResult);
    }

    // Источник обновлений — каталог внутри temp клона; манифест подписан ключом теста, которому приложение верит
    // через TALVETEC_DEV_UPDATE_TEST_KEY; установленная версия — 1.0.0, установщик — MSI ru-RU.
    private static Dictionary<string, string> UpdateEnvironment(string root, UpdateSourceFolder folder)
    {
        string source = Path.Combine(root, "temp", "update-source");
        foreach (string file in Directory.EnumerateFiles(folder.Root, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(source, Path.GetRelativePath(folder.Root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        return new()
        {
            [UpdateDevOptions.SourceDirVariable] = source,
            [UpdateDevOptions.TestKeyVariable] = folder.TestKeyVariable,
            [UpdateDevOptions.KindVariable] = "msi-ru-RU",
            [UpdateDevOptions.AppVersionVariable] = "1.0.0",
        };
    }

    [Fact]
    public async Task ModelsStayMissingWhenTheSourceLacksThemOrAnImportedFileIsWrong()
    {
        await using var app = await BackgroundApp.StartAsync(root => new()
        {
            [FirstRunDevOptions.ModelSourceDirVariable] = Directory.CreateDirectory(Path.Combine(root, "temp", "model-source")).FullName,
        });
        var models = app.Get<ModelSetupService>();
        await models.RefreshAsync();
        Assert.Equal((ModelSetupState.Missing, false), (models.Current.State, models.Current.SpeechReady));

        var download = await models.StartDownloadAsync(includeDiarization: false, includeSeparation: false);
        Assert.Equal((ModelDownloadState.Failed, ModelSetupState.Failed), (download.State, models.Current.State));

        string wrong = Path.Combine(app.Root, "temp", "silero_vad.onnx");
        File.WriteAllBytes(wrong, new byte[4096]);
        var import = await models.ImportAsync([wrong], includeDiarization: false, includeSeparation: false);
        Assert.Equal("silero_vad.onnx", Assert.Single(import.Rejected).SourceFileName);
        Assert.Equal((ModelSetupState.Missing, false), (models.Current.State, models.Current.SpeechReady));
    }

    [Fact]
    public async Task FirstRunAndSupportBannerChoicesAreSavedInTheSettingsFile()
    {
        await using var app = await BackgroundApp.StartAsync();
        var firstRun = app.Get<FirstRunSession>();
        await firstRun.AcceptLicenseAsync(UsageType.Personal);
        await firstRun.CompleteAsync(reminder: true, "Анна", CultureInfo.GetCultureInfo("ru-RU"));
        var support = app.Get<SupportService>();
        Assert.False(await support.IsBannerHiddenAsync());
        await support.HideBannerAsync();
        Assert.True(await support.IsBannerHiddenAsync());
        await app.Get<SettingsService>().FlushAsync();

        var saved = new AppSettingsFile(app.Paths.SettingsDirectory, TimeProvider.System, NullLogger<AppSettingsFile>.Instance).Load().Settings;
        Assert.Equal(("2026.10-beta1", UsageType.Personal, "Анна", true), (saved.License.AcceptedEula, saved.License.Usage,
            saved.Recording.MeName, saved.FirstRun.Completed));
        Assert.NotNull(saved.Support.BannerHiddenUntil);
    }

    [Fact]
    public async Task AttemptsFileCountsFailuresPerStoreAndSurvivesADamagedFile()
    {
        string directory = Directory.CreateTempSubdirectory("torraVik-attempts-").FullName;
        var file = new DiarizationAttemptsFile(directory, TimeProvider.System, NullLogger<DiarizationAttemptsFile>.Instance);
        string store = DiarizationAttemptsFile.StoreKey(Path.Combine(directory, "store") + Path.DirectorySeparatorChar);
        string other = DiarizationAttemptsFile.StoreKey(Path.Combine(directory, "other"));

        Assert.Equal((1, 2, 1), (await file.RecordFailureAsync(store, "a", default),
            await file.RecordFailureAsync(store, "a", default), await file.RecordFailureAsync(store, "b", default)));
        await file.RecordFailureAsync(other, "a", default);
        await file.ForgetAsync(store, "b", default);
        await file.RecordFailureAsync(store, "c", default);
        await file.PruneAsync(store, ["a"], default);
        Assert.Equal(new Dictionary<string, int> { ["a"] = 2 }, await file.ReadAsync(store, default));
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1 }, await file.ReadAsync(other, default));

        File.WriteAllText(Path.Combine(directory, DiarizationAttemptsFile.FileName), "{ не json");
        Assert.Empty(await file.ReadAsync(store, default));
        Assert.Equal(1, await file.RecordFailureAsync(store, "a", default));
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void StartupUpdateCheckIsDueOncePerLocalDay()
    {
        var now = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 10, 12, 0, 0)));
        Assert.True(UpdateCheckSchedule.IsStartupCheckDue(null, now));
        Assert.False(UpdateCheckSchedule.IsStartupCheckDue(now.AddHours(-11), now));
        Assert.True(UpdateCheckSchedule.IsStartupCheckDue(now.AddHours(-13), now));
        Assert.True(UpdateCheckSchedule.IsStartupCheckDue(now.AddMinutes(5), now));
    }

    private static Task<OverlapQueueState> WaitAsync(OverlapController overlaps, long call, Func<OverlapQueueState, bool> done)
        => BackgroundApp.WaitAsync<OverlapQueueState>(
            handler => overlaps.StateChanged += (id, state) => { if (id == call) handler(state); }, () => overlaps.GetState(call), done);

    // Исполнитель наложений, который работает, пока его не отменят: порядок прерываний проверяется без гонки с процессом.
    private sealed class HeldOverlapRunner : IOverlapWorkerRunner
    {
        public Channel<OverlapWorkerRequest> Started { get; } = Channel.CreateUnbounded<OverlapWorkerRequest>();

        public async Task<OverlapWorkerOutcome> RunAsync(OverlapWorkerRequest request, IProgress<OverlapWorkerMessage> progress,
            CancellationToken cancellationToken)
        {
            Started.Writer.TryWrite(request);
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.Cancelled, OverlapWorkerExitCodes.Interrupted, null, null, null, "прервано");
        }
    }

    private static Task<DiarizationRunState> WaitAsync(DiarizationController diarization, long call, DiarizationRunKind kind,
        DiarizationRequestKind? request = null)
        => BackgroundApp.WaitAsync<DiarizationRunState>(
            handler => diarization.StateChanged += (id, state) => { if (id == call) handler(state); },
            () => diarization.GetState(call),
            state => state.Kind == kind && (request is null || state.Request == request));
}
