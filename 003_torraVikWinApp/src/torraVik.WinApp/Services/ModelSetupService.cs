/*
 * Coordinates checking, downloading and manual import of local speech, diarization and separation
 * models, and keeps one immutable status that UI subscribers receive through the posted Changed
 * event. RefreshAsync runs one at a time under a semaphore: it first tries to copy the bundled VAD
 * model into the models folder, then verifies everything and maps the result to Ready, Stopped or
 * Missing. StartDownloadAsync and ImportAsync each take the single operation slot through Claim,
 * run their work on the thread pool, recheck the folder, publish a final state and give the slot
 * back through Release in a finally block. StopAsync cancels the token of the current operation
 * and waits for the task that Release completes. A refresh that starts while an operation holds
 * the slot does nothing.
 */
using torraVik.Core.Models;
using torraVik.Network.Models;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Сервис проверки, загрузки и ручной поставки локальных моделей.</summary>
public sealed class ModelSetupService : IDisposable
{
    private readonly ModelsState _models;
    private readonly AppPaths _paths;
    private readonly Func<ModelDownloader> _createDownloader;
    private readonly ModelImporter _importer;
    private readonly UiPoster _post;
    private readonly ILogger<ModelSetupService> _logger;
    /// <summary>
    /// Guards _current, _operation, _operationTask and _disposed; every read and write of them in
    /// this class happens inside EnterScope.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Lets only one RefreshAsync run at a time; a second caller waits instead of returning early.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Non-null only while a download or import holds the slot: Claim sets it and Release clears
    /// it. IsOperationActive, StopAsync and Dispose test it.
    /// </summary>
    private CancellationTokenSource? _operation;
    private ModelSetupStatus _current = new(
        ModelSetupState.Checking, false, false, 0, 0, 0, null, null, null, null, false, 0);

    /// <summary>
    /// Completed by Release, so StopAsync can wait until the operation has queued its final status.
    /// It starts out completed, so awaiting it before any operation returns at once.
    /// </summary>
    private Task _operationTask = Task.CompletedTask;
    /// <summary>
    /// Set once by Dispose. After that, Claim throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>Создаёт сервис поверх `ModelsState` (проверка) и `ModelDownloader` (загрузка).</summary>
    public ModelSetupService(
        ModelsState models,
        AppPaths paths,
        Func<ModelDownloader> createDownloader,
        ModelImporter importer,
        UiPoster post,
        ILogger<ModelSetupService> logger)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(createDownloader);
        ArgumentNullException.ThrowIfNull(importer);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);
        _models = models;
        _paths = paths;
        _createDownloader = createDownloader;
        _importer = importer;
        _post = post;
        _logger = logger;
    }

    /// <summary>Текущее состояние мастера.</summary>
    public ModelSetupStatus Current { get { using (_gate.EnterScope()) return _current; } }

    /// <summary>Любое изменение состояния; всегда в ui-потоке.</summary>
    public event Action<ModelSetupStatus>? Changed;

    /// <summary>
    /// Проверяет локальную папку моделей. Файлы, положенные в неё вручную, принимаются,
    /// поэтому офлайн-сборка ставится без контейнера, интернета и Hugging Face.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try block, so a cancelled wait throws without releasing a slot
        // that it never took.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A running download or import publishes its own final status, so the refresh leaves
            // the status alone.
            if (IsOperationActive()) return;

            Update(status => status with { State = ModelSetupState.Checking });
            await ImportBundledVadAsync(cancellationToken).ConfigureAwait(false);
            var snapshot = await CheckAsync(cancellationToken).ConfigureAwait(false);
            // The activity check is repeated inside the lambda because an operation may be claimed
            // during the awaits above; in that case the status comes back unchanged and Update
            // raises no event. Otherwise ready speech models give Ready, leftover partial bytes
            // from any model give Stopped (resumable), and anything else gives Missing.
            Update(status => IsOperationActive() ? status : snapshot.ApplyTo(status with
            {
                LastDownload = null,
                LastImport = null,
                Progress = null
            }, snapshot.SpeechReady ? ModelSetupState.Ready
                : snapshot.PartialBytes > 0 ? ModelSetupState.Stopped : ModelSetupState.Missing));
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Загружает недостающие модели и проверяет их по SHA-256. Обрыв сохраняет неполный файл,
    /// поэтому тот же вызов продолжит загрузку по границе кусков.
    /// </summary>
    public async Task<ModelDownloadResult> StartDownloadAsync(
        bool includeDiarization,
        bool includeSeparation,
        CancellationToken cancellationToken = default)
    {
        // Claim sits before the try block: if another operation is active it throws, and Release
        // is not reached, so the other operation keeps its slot.
        var (cancel, done) = Claim(cancellationToken);
        try
        {
            // A Queued progress with zeros lets the UI show the download before the downloader
            // sends its first report.
            Update(status => status with
            {
                State = ModelSetupState.Downloading,
                Progress = new ModelDownloadProgress(ModelDownloadState.Queued, 0, 0, 0, null, null, null, null),
                LastDownload = null,
                LastImport = null
            });

            ModelDownloadResult result;
            try
            {
                // CancellationToken.None makes the body always start; cancellation reaches the
                // downloader only through cancel.Token. A new downloader is created and disposed
                // for each call.
                result = await Task.Run(async () =>
                {
                    using var downloader = _createDownloader();
                    return await downloader.DownloadAsync(
                        ModelsOf(includeDiarization, includeSeparation), _paths.ModelsRoot.Path,
                        new SyncProgress(OnProgress), cancel.Token).ConfigureAwait(false);
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Every exception except OutOfMemoryException, cancellation included, becomes a
                // Failed result with a DiskWrite error. Only the exception type name is logged.
                _logger.LogError("Загрузка моделей не началась ({ErrorType})", exception.GetType().Name);
                result = new(ModelDownloadState.Failed, ModelDownloadError.DiskWrite,
                    null, 0, Array.Empty<string>(), 0);
            }

            // The recheck ignores cancellation so that a final status is always published, even
            // after a stop.
            var snapshot = await CheckAsync(CancellationToken.None).ConfigureAwait(false);
            // A Stopped or Failed result from the downloader wins over the folder state. Otherwise
            // verification decides: a finished download whose speech files still fail their checks
            // shows Missing.
            var state = result.State switch
            {
                ModelDownloadState.Stopped => ModelSetupState.Stopped,
                ModelDownloadState.Failed => ModelSetupState.Failed,
                _ => snapshot.SpeechReady ? ModelSetupState.Ready : ModelSetupState.Missing
            };
            // Progress is cleared and the downloader's result is kept in LastDownload for the UI.
            Update(status => snapshot.ApplyTo(status with { Progress = null, LastDownload = result }, state));
            return result;
        }
        finally
        {
            Release(cancel, done);
        }
    }

    /// <summary>Мягко останавливает загрузку или импорт: кусок дописан, `.part` сохранён; следующий вызов продолжит.</summary>
    public async Task StopAsync()
    {
        Task running;
        CancellationTokenSource? source;
        using (_gate.EnterScope())
        {
            source = _operation;
            running = _operationTask;
        }
        // Returns at once when nothing is running.
        if (source is null) return;
        // Release may dispose the source between the read above and this call. The
        // ObjectDisposedException is then ignored, because the operation is already finishing.
        try { await source.CancelAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
        // Resumes after Release has run. The Changed event is posted, so it may still be pending
        // at that point.
        await running.ConfigureAwait(false);
    }

    /// <summary>
    /// Копирует выбранные вручную файлы моделей в локальную папку и проверяет байты и SHA-256.
    /// `.onnx.data` можно выбрать вместе с `.onnx`, и его sidecar-ссылка будет восстановлена.
    /// </summary>
    public async Task<ModelImportResult> ImportAsync(
        IReadOnlyList<string> paths,
        bool includeDiarization,
        bool includeSeparation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // An empty selection returns an empty result without claiming the slot or changing the
        // status.
        if (paths.Count == 0) return new([], [], []);

        var (cancel, done) = Claim(cancellationToken);
        try
        {
            Update(status => status with
            {
                State = ModelSetupState.Importing,
                Progress = null,
                LastDownload = null,
                LastImport = null
            });

            var stopped = false;
            ModelImportResult result;
            try
            {
                result = await Task.Run(
                    () => _importer.ImportAsync(
                        paths,
                        ModelsOf(includeDiarization, includeSeparation),
                        _paths.ModelsRoot.Path,
                        progress: null,
                        cancel.Token),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught and turned into an empty, stopped result. Other
                // exceptions reach the caller, and Release still runs in finally.
                result = new([], [], []);
                stopped = true;
            }

            var snapshot = await CheckAsync(CancellationToken.None).ConfigureAwait(false);
            var state = stopped ? ModelSetupState.Stopped
                : snapshot.SpeechReady ? ModelSetupState.Ready : ModelSetupState.Missing;
            // A stopped import leaves LastImport empty rather than showing a partial result.
            Update(status => snapshot.ApplyTo(status with { LastImport = stopped ? null : result }, state));
            return result;
        }
        finally
        {
            Release(cancel, done);
        }
    }

    /// <summary>Адреса, по которым вручную берётся каждая модель для офлайн-сборки.</summary>
    public IReadOnlyList<Uri> OfflineLinks(bool includeDiarization, bool includeSeparation)
    {
        var gigaAm = ModelCatalog.GigaAmV3E2eRnnt;
        var diarization = includeDiarization ? ModelCatalog.RequiredForDiarization : [];
        var separation = includeSeparation ? ModelCatalog.RequiredForOverlapProcessing : [];
        // The links follow this order: the speech model first, then the selected diarization
        // models, then the separation models.
        ModelSpec[] models =
        [
            gigaAm,
            .. diarization,
            .. separation
        ];
        return ModelDownloadSources.OfflineLinks(models);
    }

    /// <summary>Освобождает операцию.</summary>
    public void Dispose()
    {
        CancellationTokenSource? source;
        using (_gate.EnterScope())
        {
            // A second call does nothing. The operation is cancelled outside the lock and is not
            // awaited.
            if (_disposed) return;
            _disposed = true;
            source = _operation;
        }
        try { source?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static IReadOnlyList<ModelSpec> ModelsOf(bool includeDiarization, bool includeSeparation)
    {
        var speech = ModelCatalog.RequiredForTranscription;
        IReadOnlyList<ModelSpec> diarization = includeDiarization ? ModelCatalog.RequiredForDiarization : [];
        IReadOnlyList<ModelSpec> separation = includeSeparation ? ModelCatalog.RequiredForOverlapProcessing : [];
        // The array is sized to the total count and filled in order: speech, diarization,
        // separation. For example, two speech specs with only diarization (one spec) selected give
        // three entries.
        ModelSpec[] models = new ModelSpec[speech.Count + diarization.Count + separation.Count];
        var index = 0;
        foreach (var model in speech) models[index++] = model;
        foreach (var model in diarization) models[index++] = model;
        foreach (var model in separation) models[index++] = model;
        return models;
    }

    private bool IsOperationActive()
    {
        using (_gate.EnterScope()) return _operation is not null;
    }

    private (CancellationTokenSource Cancel, TaskCompletionSource Done) Claim(CancellationToken external)
    {
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_operation is not null)
                throw new InvalidOperationException("Загрузка или импорт моделей уже идёт: за раз выполняется одна операция.");
            // The linked source is cancelled by the caller's token as well as by StopAsync or
            // Dispose.
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(external);
            // Running continuations asynchronously keeps StopAsync's continuation from running
            // inline inside Release on the operation's thread.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _operation = cancel;
            _operationTask = done.Task;
            return (cancel, done);
        }
    }

    private void Release(CancellationTokenSource cancel, TaskCompletionSource done)
    {
        // The slot is freed before the source is disposed; StopAsync and Dispose catch the
        // ObjectDisposedException this race can cause.
        using (_gate.EnterScope()) _operation = null;
        cancel.Dispose();
        done.TrySetResult();
    }

    /// <summary>
    /// Reports count only while the state is Downloading, so a report that arrives after the final
    /// update cannot bring progress back. Returning the same instance means no event is raised.
    /// </summary>
    private void OnProgress(ModelDownloadProgress progress) =>
        Update(status => status.State == ModelSetupState.Downloading
            ? status with { Progress = progress }
            : status);

    private void Update(Func<ModelSetupStatus, ModelSetupStatus> change)
    {
        ModelSetupStatus next;
        using (_gate.EnterScope())
        {
            // The change runs under the lock, so it must be quick and must not call back into this
            // service.
            next = change(_current);
            if (ReferenceEquals(next, _current)) return;
            _current = next;
        }
        // The event is raised outside the lock with the snapshot this change produced, so each
        // posted call carries its own state even if another change follows it.
        _post(() => Changed?.Invoke(next));
    }

    private async Task ImportBundledVadAsync(CancellationToken cancellationToken)
    {
        var root = _paths.ModelsRoot.Path;
        string outcome;
        var verified = await new ModelVerifier()
            .VerifyAsync(root, [ModelCatalog.SileroVadV4], cancellationToken).ConfigureAwait(false);
        // The VAD model is only logged here; the status is not changed. The outcome is notNeeded
        // when it already verifies, noBundle when there is no bundle folder or file, and otherwise
        // imported or bundleInvalid depending on whether the importer accepted it.
        if (verified.IsOk)
        {
            outcome = "notNeeded";
        }
        else if (_paths.BundledModelsRoot is not { } bundleRoot)
        {
            outcome = "noBundle";
        }
        else
        {
            var vad = ModelCatalog.SileroVadV4;
            // Only the first file of the VAD spec is taken from the bundle.
            var source = new ModelFileStore(bundleRoot).FinalPath(vad, vad.Files[0]);
            if (!File.Exists(source))
            {
                outcome = "noBundle";
            }
            else
            {
                var result = await _importer.ImportAsync(
                    [source], [vad], root, null, cancellationToken).ConfigureAwait(false);
                outcome = result.Imported.Count > 0 ? "imported" : "bundleInvalid";
            }
        }
        _logger.LogInformation("Модели: VAD из поставки — {Outcome}", outcome);
    }

    private async Task<Snapshot> CheckAsync(CancellationToken cancellationToken)
    {
        var root = _paths.ModelsRoot.Path;
        // The speech report comes from ModelsState after a recheck and may be null. Diarization
        // and separation are verified directly with a new verifier.
        await _models.RecheckAsync(cancellationToken).ConfigureAwait(false);
        var speech = _models.Report;
        var diarization = await new ModelVerifier()
            .VerifyAsync(root, ModelCatalog.RequiredForDiarization, cancellationToken).ConfigureAwait(false);
        var separation = await new ModelVerifier()
            .VerifyAsync(root, ModelCatalog.RequiredForOverlapProcessing, cancellationToken).ConfigureAwait(false);
        // Partial bytes are counted over all models, whatever the caller's selection.
        var partialBytes = new ModelFileStore(root)
            .PartialBytes(ModelsOf(true, true));
        return new Snapshot(
            speech?.IsOk == true, diarization.IsOk,
            speech is null ? SizeOf(ModelCatalog.RequiredForTranscription) : MissingBytes(speech),
            MissingBytes(diarization), partialBytes, speech,
            separation.IsOk, MissingBytes(separation));
    }

    private static long SizeOf(IReadOnlyList<ModelSpec> models) =>
        models.Sum(model => model.Files.Sum(file => file.SizeBytes));

    private static long MissingBytes(ModelVerificationReport report)
    {
        long missing = 0;
        foreach (var result in report.Results)
        {
            // Models that pass contribute zero.
            if (result.Status == ModelCheckStatus.Ok) continue;
            // Проблема папки, а не отдельного файла, не превращается в ноль байт к загрузке:
            // в таком случае считается объём файла модели целиком.
            if (result.Status == ModelCheckStatus.Missing || result.Problems.Count == 0)
            {
                missing += result.Spec.Files.Sum(file => file.SizeBytes);
                continue;
            }
            // Only files whose normalized full path matches a problem path, compared
            // case-insensitively, are counted. For example, a model with files of 100 and 50 bytes
            // and one problem on the second file adds 50.
            foreach (var file in result.Spec.Files)
            {
                var expected = Path.GetFullPath(Path.Combine(
                    result.FullDirectory, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (result.Problems.Any(problem =>
                        string.Equals(Path.GetFullPath(problem.FullPath), expected, StringComparison.OrdinalIgnoreCase)))
                    missing += file.SizeBytes;
            }
        }
        return missing;
    }

    /// <summary>
    /// Holds the result of one check. ApplyTo overwrites the state and all readiness and byte
    /// fields, and keeps Progress, LastDownload and LastImport from the status it is given.
    /// </summary>
    private sealed record Snapshot(
        bool SpeechReady,
        bool DiarizationReady,
        long SpeechBytes,
        long DiarizationBytes,
        long PartialBytes,
        ModelVerificationReport? Report,
        bool SeparationReady,
        long SeparationBytes)
    {
        public ModelSetupStatus ApplyTo(ModelSetupStatus status, ModelSetupState state) => status with
        {
            State = state,
            SpeechReady = SpeechReady,
            DiarizationReady = DiarizationReady,
            SpeechBytes = SpeechBytes,
            DiarizationBytes = DiarizationBytes,
            PartialBytes = PartialBytes,
            Report = Report,
            SeparationReady = SeparationReady,
            SeparationBytes = SeparationBytes
        };
    }

    private sealed class SyncProgress(Action<ModelDownloadProgress> handler) : IProgress<ModelDownloadProgress>
    {
        public void Report(ModelDownloadProgress value) => handler(value);
    }
}
