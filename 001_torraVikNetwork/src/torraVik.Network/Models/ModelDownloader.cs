using System.Globalization;
using torraVik.Core.Models;
using Microsoft.Extensions.Logging;

namespace torraVik.Network.Models;

/// <summary>
/// Докачка модельных файлов из зеркал ModelZoo — единственное место подсистемы <c>torraVik.Network</c>,
/// где качаются модели: HTTP-обработчик даёт хост (<c>ProductHttp.CreateHandler</c>), тестовое
/// зеркало подменяется обычным <see cref="HttpMessageHandler"/>.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>зеркала модели перебираются по очереди: tar.bz2-архив разбирается импортёром, остальные
/// качаются пофайлово;</item>
/// <item>фатальные ошибки (нехватка места, нет доступа к каталогу) обрывают загрузку сразу, прочие
/// ведут к следующему зеркалу;</item>
/// <item>файл докачивается в партиал и сверяется по sha256 до переноса на место;</item>
/// <item>отмена останавливает загрузку, запуск при идущей загрузке отклоняется.</item>
/// </list>
/// </remarks>
public sealed class ModelDownloader : IDisposable
{
    private const string ArchiveName = "archive.tar.bz2";
    private const string StateSuffix = ".part.json";

    private readonly ModelDownloadOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<ModelDownloader> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly HttpClient _client;
    private readonly Func<ModelSpec, ModelSource> _sources;
    private readonly DownloadSeams _seams;
    private readonly ResumableTransfer _transfer;

    // Запуск чужой загрузки лучше отклонить сразу, чем ждать монопольного флага.
    private readonly Lock _gate = new();
    // Закрытие останавливает качание, но экземпляр освобождается только когда идущая загрузка
    // завершилась — ObjectDisposedException посреди неё оборвал бы итог.
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Both flags are read and written only under _gate.
    /// </summary>
    private bool _running;
    private bool _disposed;

    /// <summary>Зеркала продакшена: адреса ModelZoo и HTTP-обработчик продукта.</summary>
    public ModelDownloader(
        ModelDownloadOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
        : this(options, timeProvider, loggerFactory, ProductHttp.CreateHandler(), ModelDownloadSources.All)
    {
    }

    /// <param name="seams">Сборочные швы; <c>null</c> — продакшн-швы ОС (диск).</param>
    internal ModelDownloader(
        ModelDownloadOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        HttpMessageHandler handler,
        IReadOnlyList<ModelSource> sources,
        DownloadSeams? seams = null)
        : this(options, timeProvider, loggerFactory, handler, model =>
            sources.FirstOrDefault(s => s.Model.Id == model.Id), seams)
    {
    }

    /// <remarks>Сборку графа ведут публичный и внутренний конструкторы; сам конструктор — приватный.</remarks>
    private ModelDownloader(
        ModelDownloadOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory,
        HttpMessageHandler handler,
        Func<ModelSpec, ModelSource> sources,
        DownloadSeams? seams)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentOutOfRangeException.ThrowIfNegative(options.Retries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.BufferBytes);
        // A zero or negative stall timeout is rejected, because the transfer engine is the only
        // timeout.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.StallTimeout, TimeSpan.Zero);

        _options = options;
        _time = timeProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ModelDownloader>();
        _sources = sources;
        _seams = seams ?? DownloadSeams.Default;
        // The client owns the handler and disposes it together with itself.
        _client = new HttpClient(handler, disposeHandler: true)
        {
            // Общего таймаута у клиента нет — простой меряется движком перекачки.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _transfer = new ResumableTransfer(
            _client,
            timeProvider,
            new ResumableOptions(options.Retries, options.RetryDelays, options.StallTimeout, options.BufferBytes),
            _seams);
    }

    /// <summary>
    /// Источник-каталог ровно в той форме, которую отдаёт ModelZoo, — «Путь к моделькам» на тестовом ПК.
    /// </summary>
    public static ModelDownloader FromDirectory(
        string directory,
        long? bytesPerSecond,
        ModelDownloadOptions options,
        TimeProvider timeProvider,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);

        var handler = new DirectorySourceHandler(directory, bytesPerSecond, timeProvider, false);
        return new ModelDownloader(options, timeProvider, loggerFactory, handler, DirectorySource, null);
    }

    /// <summary>
    /// Источник каталога: одно зеркало с файлами модели по её относительному пути.
    /// </summary>
    private static ModelSource DirectorySource(ModelSpec model)
    {
        // Each segment is escaped separately so '/' stays a separator. For example, "a b/c"
        // becomes "a%20b/c/". The trailing slash makes relative file URLs append to the prefix
        // instead of replacing the last segment.
        var prefix = string.Join('/', model.RelativeDirectory.Split('/').Select(Uri.EscapeDataString)) + "/";
        return new ModelSource(model, [new ModelMirror(
            "directory",
            ModelMirrorKind.Files,
            new Uri(DirectorySourceHandler.BaseAddress, prefix))]);
    }

    /// <summary>Размер плана докачки — тот же объём, что показывает прогресс-бар; без записи на диск.</summary>
    public async Task<long> PlanBytesAsync(IReadOnlyList<ModelSpec> models, string modelsRoot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);

        // A throwaway list is used so planning records no completed models.
        var plan = await PlanAsync(models, modelsRoot, [], cancellationToken).ConfigureAwait(false);
        return plan.Sum(item => item.Missing.Sum(file => file.SizeBytes));
    }

    /// <inheritdoc cref="IModelDownloader.DownloadAsync"/>
    public async Task<ModelDownloadResult> DownloadAsync(
        IReadOnlyList<ModelSpec> models,
        string modelsRoot,
        IProgress<ModelDownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsRoot);

        // Зеркало назначается моделям сразу, до плана: реестр без источника — ошибка вызова, а не
        // молчаливый пропуск модели.
        var resolved = models.Select(model => _sources(model)
            ?? throw new ArgumentException($"Для модели '{model.Id}' нет источников загрузки.", nameof(models)))
            .ToArray();

        // Sources are resolved before the gate is taken, so a bad registry throws without setting
        // _running.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_running)
            {
                throw new InvalidOperationException(
                    "Загрузка моделей уже идёт: один экземпляр качает не больше одной загрузки за раз.");
            }
            _running = true;
        }

        try
        {
            // Either the caller's token or Dispose stops the run.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            return await RunAsync(models, resolved, modelsRoot, progress, linked.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                _running = false;
                if (_disposed)
                {
                    // Dispose skipped this while a download ran. The linked source was already
                    // disposed when the try block ended, so _lifetime goes last.
                    _lifetime.Dispose();
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            // Идущая загрузка отменяется, иначе она продолжала бы писать на диск после закрытия.
            _lifetime.Cancel();
            // When a download is running, disposing _lifetime is left to the finally block in
            // DownloadAsync.
            if (!_running)
            {
                _lifetime.Dispose();
            }
        }

        // The client is disposed outside the lock and after _lifetime was cancelled. Any exception
        // this causes in a running download therefore lands in RunAsync's cancellation filter.
        _client.Dispose();
    }

    /// <summary>Доводит до полной модели: один источник, зеркала по очереди.</summary>
    private async Task DownloadModelAsync(Run run, PlanItem item, CancellationToken token)
    {
        DownloadFailure? last = null;
        foreach (var mirror in item.Source.Mirrors)
        {
            // Cancellation is checked before each mirror, not only inside the transfer.
            token.ThrowIfCancellationRequested();
            try
            {
                if (mirror.Kind == ModelMirrorKind.TarBz2)
                {
                    await DownloadArchiveAsync(run, item, mirror, token).ConfigureAwait(false);
                }
                else
                {
                    // This is a snapshot, because Missing is changed inside the loop.
                    foreach (var file in item.Missing.ToArray())
                    {
                        await DownloadFileAsync(run, item.Model, file, mirror, token).ConfigureAwait(false);
                        // A file is removed only after it is committed. If this mirror fails
                        // later, the next mirror fetches only what is still missing.
                        item.Missing.Remove(file);
                    }
                }
                run.CompletedModelIds.Add(item.Model.Id);
                return;
            }
            catch (DownloadFailure failure) when (!failure.Fatal)
            {
                // Нефатальный сбой — к следующему зеркалу; нехватка места и отказ доступа фатальны
                // и уходят наверх сразу.
                last = failure;
            }
        }

        // A source with no mirrors ends with HttpError.
        throw last ?? new DownloadFailure(ModelDownloadError.HttpError);
    }

    /// <summary>Один файл модели: резюмируемое качание + sha256 партиала + атомарный перенос.</summary>
    private async Task DownloadFileAsync(
        Run run,
        ModelSpec model,
        ModelFileSpec file,
        ModelMirror mirror,
        CancellationToken token)
    {
        var started = _time.GetTimestamp();
        run.Reporter.Enter(ModelDownloadState.Downloading, model.Id, file.RelativePath, mirror.Name);

        var spec = new TransferSpec(model, file, ModelDownloadSources.FileUrl(mirror, file), mirror,
            ExpectedSize: file.SizeBytes, Scale: 1, ProgressCap: file.SizeBytes);
        var result = await TransferAsync(run, spec, token).ConfigureAwait(false);

        // Hex hashes are compared without regard to case.
        if (!string.Equals(result.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Партиал с чужим хешем удаляется до переноса на место.
            run.Store.DiscardPartial(model, file);
            LogFile(model, file, "hashMismatch", result.Bytes, started, result.ResumeFrom);
            var failure = new DownloadFailure(ModelDownloadError.HashMismatch);
            LogFailure(failure, mirror, 1);
            throw failure;
        }

        try
        {
            // The commit is never skipped because of the token, so the file is moved as a whole
            // once its hash has matched.
            await Task.Run(() => run.Store.Commit(model, file), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DownloadFailure.FromDisk(ex);
        }

        // Completed bytes are counted only after the file is in its final place.
        run.Reporter.CompleteBytes(file.SizeBytes);
        LogFile(model, file, "completed", result.Bytes, started, result.ResumeFrom);
    }

    /// <summary>bz2-архив: качается и разбирается импортёром моделей, а не вскрывается здесь.</summary>
    private async Task DownloadArchiveAsync(Run run, PlanItem item, ModelMirror mirror, CancellationToken token)
    {
        var model = item.Model;
        var missingBytes = item.Missing.Sum(file => file.SizeBytes);
        // Архив качается целиком; без известного размера место не проверяется.
        CheckArchiveSpace(run, mirror.ArchiveBytes ?? 0);
        long archiveBytes = mirror.ArchiveBytes ?? 0;
        // The archive has no expected hash here. Its contents are judged by the importer's
        // StillMissing list.
        var archive = new ModelFileSpec(ArchiveName, archiveBytes, string.Empty);
        // Archive bytes are scaled onto the bytes of the missing files. For example, 300 MB
        // missing from a 100 MB archive gives scale 3. With an unknown archive size the scale is
        // 1.
        var scale = archiveBytes > 0 ? (double)missingBytes / archiveBytes : 1;

        var started = _time.GetTimestamp();
        run.Reporter.Enter(ModelDownloadState.Downloading, model.Id, ArchiveName, mirror.Name);
        var spec = new TransferSpec(model, archive, mirror.Url, mirror,
            ExpectedSize: -1, Scale: scale, ProgressCap: missingBytes);
        var result = await TransferAsync(run, spec, token).ConfigureAwait(false);
        LogFile(model, archive, "downloaded", result.Bytes, started, result.ResumeFrom);

        run.Reporter.Enter(ModelDownloadState.Extracting, model.Id, ArchiveName, mirror.Name);
        var archivePath = run.Store.PartialPath(model, archive);
        var importer = new ModelImporter(_time, _loggerFactory.CreateLogger<ModelImporter>());
        var progress = new InlineProgress<ModelImportProgress>(p => run.Reporter.SetCurrent(
            p.TotalBytes > 0 ? (long)(missingBytes * ((double)p.ProcessedBytes / p.TotalBytes)) : 0, 0));
        var archiveResult = await importer.ImportAsync(
                [archivePath], [model], run.Store.ModelsRoot, progress, token)
            .ConfigureAwait(false);

        // Архив разобран — партиал больше не нужен.
        run.Store.DiscardPartial(model, archive);
        // The current counter is cleared before the extracted bytes are added as completed.
        run.Reporter.ResetCurrent();

        var stillMissing = new HashSet<string>();
        foreach (var missing in archiveResult.StillMissing.Where(m => m.ModelId == model.Id))
        {
            stillMissing.Add(missing.RelativePath);
        }

        // Every missing file the importer did not list as still missing counts as extracted.
        var extracted = item.Missing.Where(file => !stillMissing.Contains(file.RelativePath)).ToList();
        run.Reporter.CompleteBytes(extracted.Sum(file => file.SizeBytes));
        foreach (var file in extracted)
        {
            item.Missing.Remove(file);
        }

        // Отказы импорта переводятся в коды загрузки: нехватка места и отказ доступа фатальны,
        // недостающие файлы — несошедшаяся проверка.
        if (archiveResult.Rejected.Any(r => r.Reason == ModelImportRejection.NotEnoughSpace))
        {
            // The amount reported is the missing file bytes, not the archive size.
            throw new DownloadFailure(ModelDownloadError.DiskFull, fatal: true,
                requiredFreeBytes: missingBytes);
        }
        if (archiveResult.Rejected.Any(r => r.Reason == ModelImportRejection.CannotAccessFolder))
        {
            throw new DownloadFailure(ModelDownloadError.AccessDenied, fatal: true);
        }
        // Files the archive did not supply count as a non-fatal mismatch, so the next mirror is
        // tried.
        if (item.Missing.Count > 0)
        {
            var failure = new DownloadFailure(ModelDownloadError.HashMismatch);
            LogFailure(failure, mirror, 1);
            throw failure;
        }
    }

    /// <summary>
    /// Свободное место до загрузки архива — не тихий нуль, а фатальная нехватка: пользователь видит,
    /// сколько нужно.
    /// </summary>
    private void CheckArchiveSpace(Run run, long archiveBytes)
    {
        if (archiveBytes <= 0)
        {
            return;
        }
        // For example, a 1 000-byte archive with a margin of 0.25 requires 1 250 free bytes.
        var required = (long)Math.Ceiling(archiveBytes * (1 + _options.FreeSpaceMargin));
        // If the seam reports no free-space figure, the check is skipped.
        if (_seams.FreeBytes(run.Store.ModelsRoot) is { } free && free < required)
        {
            throw new DownloadFailure(ModelDownloadError.DiskFull, fatal: true, requiredFreeBytes: required - free);
        }
    }

    /// <summary>Цикл загрузки целиком: план → загрузка моделей → итоговая сверка.</summary>
    private async Task<ModelDownloadResult> RunAsync(
        IReadOnlyList<ModelSpec> models,
        ModelSource[] sources,
        string modelsRoot,
        IProgress<ModelDownloadProgress> progress,
        CancellationToken token)
    {
        var started = _time.GetTimestamp();
        var reporter = new ProgressReporter(progress, _time, _options.ProgressInterval);
        var run = new Run(new ModelFileStore(modelsRoot), reporter);
        ModelDownloadResult result;
        try
        {
            reporter.Enter(ModelDownloadState.Preparing);
            // PlanAsync adds the models that are already valid to the completed list.
            var plan = await PlanAsync(models, modelsRoot, run.CompletedModelIds, token).ConfigureAwait(false);
            // With an empty plan, the writable and space checks are skipped and the run goes
            // straight to verification.
            if (plan.Length > 0)
            {
                reporter.SetTotal(plan.Sum(item => item.Missing.Sum(file => file.SizeBytes)));
                // Writability is checked before space, so a read-only folder is reported as access
                // denied, not as a full disk.
                CheckWritable(modelsRoot);
                CheckFreeSpace(run, plan);
                _logger.LogInformation(
                    "Загрузка моделей: старт, файлов {Files}, {Bytes} Б, зеркало {Mirror}",
                    plan.Sum(item => item.Missing.Count), reporter.TotalBytes,
                    plan[0].Source.Mirrors.FirstOrDefault()?.Name ?? "—");

                foreach (var item in plan)
                {
                    await DownloadModelAsync(run, item, token).ConfigureAwait(false);
                }
            }

            result = await VerifyAsync(run, models, modelsRoot, token).ConfigureAwait(false);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Отмена — обычное прерывание пользователем, а не сбой: код отказа None,
            // партиалы остаются на месте.
            result = Finish(run, ModelDownloadState.Stopped, ModelDownloadError.None);
        }
        catch (DownloadFailure failure)
        {
            result = Finish(run, ModelDownloadState.Failed, failure.Error, failure.HttpStatus, failure.RequiredFreeBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var failure = DownloadFailure.FromDisk(ex);
            result = Finish(run, ModelDownloadState.Failed, failure.Error);
        }
        catch (Exception ex) when (ex is not ArgumentException and not InvalidOperationException)
        {
            _logger.LogError("Загрузка моделей: непредвиденный сбой ({ErrorType})", ex.GetType().Name);
            result = Finish(run, ModelDownloadState.Failed, ModelDownloadError.DiskWrite);
        }

        reporter.Enter(result.State);
        _logger.LogInformation("Загрузка моделей: итог {Outcome}, {ElapsedMs} мс",
            result.State == ModelDownloadState.Failed
                ? $"{result.State}/{result.Error}" : result.State.ToString(),
            (long)_time.GetElapsedTime(started).TotalMilliseconds);
        return result;
    }

    private static ModelDownloadResult Finish(
        Run run,
        ModelDownloadState state,
        ModelDownloadError error,
        int? httpStatus = null,
        long requiredFreeBytes = 0)
        => new(state, error, httpStatus, run.Reporter.ReceivedBytes,
            [.. run.CompletedModelIds], requiredFreeBytes);

    // ---- план и сверка -----------------------------------------------------------------------

    private async Task<PlanItem[]> PlanAsync(
        IReadOnlyList<ModelSpec> models,
        string modelsRoot,
        List<string> completed,
        CancellationToken token)
    {
        var report = await new ModelVerifier().VerifyAsync(modelsRoot, models, token).ConfigureAwait(false);
        var store = new ModelFileStore(modelsRoot);
        var plan = new List<PlanItem>();
        foreach (var result in report.Results)
        {
            if (result.Status == ModelCheckStatus.Ok)
            {
                completed.Add(result.Spec.Id);
                continue;
            }

            // Only files whose normalized full path appears among the problems are planned. For
            // RootNotFound, all files of the model are planned.
            var broken = result.Problems.Select(problem => problem.FullPath).ToHashSet();
            var missing = result.Spec.Files
                .Where(file => result.Status == ModelCheckStatus.RootNotFound
                    || broken.Contains(Path.GetFullPath(store.FinalPath(result.Spec, file))))
                .ToList();
            var source = _sources(result.Spec)
                ?? throw new ArgumentException($"Для модели '{result.Spec.Id}' нет источников загрузки.");
            plan.Add(new PlanItem(result.Spec, source, missing));
        }

        return [.. plan];
    }

    /// <summary>Записываемость — до первого байта: иначе «Нет доступа».</summary>
    private static void CheckWritable(string modelsRoot)
    {
        try
        {
            Directory.CreateDirectory(modelsRoot);
            // A unique name keeps concurrent probes from colliding. The empty using block closes
            // the handle before the file is deleted.
            var probe = Path.Combine(modelsRoot, $".write-test-{Guid.NewGuid():N}");
            using (File.Create(probe))
            {
            }
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DownloadFailure.FromDisk(ex);
        }
    }

    /// <summary>
    /// Суммарное свободное место — до первого байта; в отказе указывается, сколько не хватает.
    /// </summary>
    private void CheckFreeSpace(Run run, PlanItem[] plan)
    {
        long required = 0;
        foreach (var item in plan)
        {
            foreach (var file in item.Missing)
            {
                // A partial longer than the expected size adds 0, not a negative amount.
                required += Math.Max(0, file.SizeBytes - PartLength(run.Store, item.Model, file));
            }
            // Only the first mirror is checked for an archive. Its size is added on top of the
            // file sizes, because the archive and the extracted files take space at the same time.
            var archive = item.Source.Mirrors.FirstOrDefault();
            if (archive is { Kind: ModelMirrorKind.TarBz2, ArchiveBytes: { } archiveBytes })
            {
                required += archiveBytes;
            }
        }

        // For example, 1 000 bytes with a FreeSpaceMargin of 0.1 need 1 100 free bytes. The result
        // is rounded up.
        required = (long)Math.Ceiling(required * (1 + _options.FreeSpaceMargin));
        if (_seams.FreeBytes(run.Store.ModelsRoot) is { } free && free < required)
        {
            throw new DownloadFailure(ModelDownloadError.DiskFull, fatal: true, requiredFreeBytes: required - free);
        }
    }

    /// <summary>Длина накопленного партиала — уже скачанное повторно места не требует.</summary>
    private static long PartLength(ModelFileStore store, ModelSpec model, ModelFileSpec file)
    {
        try
        {
            // Длина берётся с диска; ошибка чтения считается нулём, а не сбоем проверки места.
            var statePath = store.PartialStatePath(model, file);
            // This turns the state path into the data path by cutting StateSuffix. For example,
            // "w.bin.part.json" becomes "w.bin.part". It relies on PartialStatePath ending with
            // StateSuffix.
            var partPath = statePath[..^StateSuffix.Length] + ".part";
            var info = new FileInfo(partPath);
            return info.Exists ? info.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Итоговая сверка через модуль Core: то, что прибыло, честно учтено.</summary>
    private async Task<ModelDownloadResult> VerifyAsync(
        Run run,
        IReadOnlyList<ModelSpec> models,
        string modelsRoot,
        CancellationToken token)
    {
        run.Reporter.Enter(ModelDownloadState.Verifying);
        var report = await new ModelVerifier().VerifyAsync(modelsRoot, models, token).ConfigureAwait(false);

        // Сводка — правда диска после всех докачек: итоговая сверка даёт полный список готовых моделей,
        // модель, уже лежавшая на диске, не считается дважды.
        run.CompletedModelIds.Clear();
        run.CompletedModelIds.AddRange(report.Results
            .Where(r => r.Status == ModelCheckStatus.Ok)
            .Select(r => r.Spec.Id));

        if (report.IsOk)
        {
            return Finish(run, ModelDownloadState.Completed, ModelDownloadError.None);
        }

        // Несовместимые данные на диске дают свой код; иначе — несошедшаяся проверка.
        var error = report.Results.Any(r => r.Status == ModelCheckStatus.Unreadable)
            ? ModelDownloadError.DiskWrite
            : ModelDownloadError.HashMismatch;
        return Finish(run, ModelDownloadState.Failed, error);
    }

    // ---- логирование -------------------------------------------------------------------------

    private void LogFile(ModelSpec model, ModelFileSpec file, string status, long bytes, long started, long resumeFrom)
        => _logger.LogInformation(
            "Загрузка моделей: файл {ModelId}/{File}: {Status}, {Bytes} Б за {ElapsedMs} мс, докачка с {ResumeFrom}",
            model.Id, file.RelativePath, status, bytes, (long)_time.GetElapsedTime(started).TotalMilliseconds, resumeFrom);

    /// <summary>Сбой — уровень «Внимание» с зеркалом и номером попытки: видно, где заело.</summary>
    private void LogFailure(DownloadFailure failure, ModelMirror mirror, int attempt)
        => _logger.LogWarning(
            "Загрузка моделей: {ErrorKind} (HTTP {Status}), зеркало {Mirror}, попытка {Attempt}",
            failure.Error, failure.HttpStatus?.ToString(CultureInfo.InvariantCulture) ?? "—", mirror.Name, attempt);

    /// <summary>Один файл по резюмируемому движку с записью в партиал напрямую;
    /// прогресс масштабируется, сбои попыток пишутся в журнал.</summary>
    private Task<TransferResult> TransferAsync(Run run, TransferSpec spec, CancellationToken cancellationToken)
    {
        var store = run.Store;
        var target = new TransferTarget(
            spec.Url,
            spec.Mirror.Name,
            store.PartialPath(spec.Model, spec.File),
            store.PartialStatePath(spec.Model, spec.File),
            spec.ExpectedSize,
            () => store.DiscardPartial(spec.Model, spec.File));
        return _transfer.RunAsync(
            target,
            (current, networkDelta) => run.Reporter.SetCurrent(Scaled(spec, current), (long)(networkDelta * spec.Scale)),
            (failure, attempt) => LogFailure(failure, spec.Mirror, attempt),
            cancellationToken);
    }

    /// <summary>
    /// Progress is clamped to the cap. For example, at scale 3, 50 received bytes report 150, but
    /// never more than ProgressCap.
    /// </summary>
    private static long Scaled(TransferSpec spec, long bytes) => Math.Min(spec.ProgressCap, (long)(bytes * spec.Scale));

    /// <summary>Контекст одного запуска: хранилище, учётчик, список готовых моделей.</summary>
    private sealed class Run(ModelFileStore store, ProgressReporter reporter)
    {
        public ModelFileStore Store { get; } = store;
        public ProgressReporter Reporter { get; } = reporter;
        public List<string> CompletedModelIds { get; } = [];
    }

    /// <summary>Модель с выбранным источником и тем, что ещё нужно качать.</summary>
    private sealed record PlanItem(ModelSpec Model, ModelSource Source, List<ModelFileSpec> Missing);

    /// <summary>Один файл модели или один архив зеркала с масштабом прогресса.</summary>
    private sealed record TransferSpec(
        ModelSpec Model,
        ModelFileSpec File,
        Uri Url,
        ModelMirror Mirror,
        long ExpectedSize,
        double Scale,
        long ProgressCap);

    /// <summary>Прогресс без контекста синхронизации: обработчик вызывается синхронно в потоке отчёта.</summary>
    private sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, nothing is posted to a captured context, so updates reach the
        /// reporter in order and synchronously.
        /// </summary>
        public void Report(T value) => handler(value);
    }
}
