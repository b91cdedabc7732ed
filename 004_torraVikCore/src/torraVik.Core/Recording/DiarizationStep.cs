/*
 * Runs one speaker-diarization pass for a job and reports it as a DiarizationStepOutcome. The
 * engine is chosen in this order: a caller-supplied engine, one loaded through the replaceable
 * loader when remote speech exists, or a stub for a store session without speech. Work then goes
 * to the session store when one is set, and otherwise to the working file. Engines that the pass
 * loaded itself are disposed in the finally block unless the run was cancelled. LowDiskSpaceCheck
 * picks a free-space threshold from the recording mode and builds a warning when the volume has
 * less.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace torraVik.Core.Recording;

/// <summary>
/// Один проход разметки: загрузка движка и разметка сессии или рабочего файла; если
/// реплик собеседников нет, движок не загружается. Движок, открытый самим проходом,
/// выгружается (кроме отмены). Ошибки моделей, движка и хранилища возвращаются
/// в результате прохода, а не исключением.
/// </summary>
public sealed class DiarizationStep
{
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Invoked at most once per pass, after validation and after the early skip return, before any
    /// engine is obtained.
    /// </summary>
    private readonly Action? _lowerPriority;
    /// <summary>
    /// Loader used when no external engine is passed; the constructor falls back to LoadSherpaAsync
    /// when this argument is null.
    /// </summary>
    private readonly Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory,
        CancellationToken, Task<LoadedDiarizer>> _loadEngine;

    public DiarizationStep(
        ILoggerFactory loggerFactory,
        Action? lowerPriority = null,
        Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory,
            CancellationToken, Task<LoadedDiarizer>>? loadEngine = null)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _loggerFactory = loggerFactory;
        _lowerPriority = lowerPriority;
        _loadEngine = loadEngine ?? LoadSherpaAsync;
    }

    /// <summary>Загружает движок разметки и вычислитель голосовых отпечатков.</summary>
    public static async Task<LoadedDiarizer> LoadSherpaAsync(
        VerifiedModelSet models,
        SpeakerDiarizerOptions options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        var engine = await SherpaSpeakerDiarizer.LoadAsync(
            models, options, loggerFactory, cancellationToken).ConfigureAwait(false);
        SherpaUtteranceEmbedder embedder;
        try
        {
            // Если этот шаг сломается, движок выгружается: иначе уже загруженный движок останется в памяти.
            embedder = SherpaUtteranceEmbedder.Create(models, options, loggerFactory);
        }
        catch (Exception)
        {
            await DisposeQuietlyAsync(engine).ConfigureAwait(false);
            throw;
        }

        // The reported load time comes from the engine alone, so the time spent creating the
        // embedder is not counted.
        return new LoadedDiarizer(engine, engine.LoadDuration, embedder);
    }

    /// <summary>Автономный проход: загрузка движка, запись результата, выгрузка движка.</summary>
    public Task<DiarizationStepOutcome> RunAsync(
        DiarizationJob job,
        VerifiedModelSet? models,
        SpeakerDiarizerOptions engineOptions,
        DiarizationOptions runOptions,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken) =>
        RunAsync(job, externalDiarizer: null, models, engineOptions, runOptions, progress,
            cancellationToken);

    /// <summary>
    /// Проход на уже загруженном движке: выгружается здесь только движок, открытый самим
    /// проходом, и не при отмене.
    /// </summary>
    public async Task<DiarizationStepOutcome> RunAsync(
        DiarizationJob job,
        LoadedDiarizer? externalDiarizer,
        VerifiedModelSet? models,
        SpeakerDiarizerOptions engineOptions,
        DiarizationOptions runOptions,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(engineOptions);
        ArgumentNullException.ThrowIfNull(runOptions);
        // Для микрофона порог по умолчанию 0.9 заменяется на 0.8; явно заданный порог не трогается.
        if (job.Channel == AudioChannelKind.Microphone && runOptions.Threshold == 0.9f)
            runOptions = runOptions with { Threshold = 0.8f };

        if (job.Store is null && job.FilePath is null)
            throw new ArgumentException("Нужны хранилище с сессией или путь к рабочему файлу.", nameof(job));
        // The overlap scan goes through SessionDiarizer, which only exists for a store.
        if (job.ScanOverlaps && job.Store is null)
            throw new ArgumentException("Поиск спорных моментов работает только с хранилищем.", nameof(job));

        // Движок нужен, если есть реплики собеседников или передан готовый движок.
        // Без реплик рабочий файл пропускается, а сессия хранилища обрабатывается без движка.
        var hasRemoteSpeech = job.Channel == AudioChannelKind.Microphone
            ? job.HasMicSpeech
            : job.HasRemoteSpeech;
        if (hasRemoteSpeech && models is null && externalDiarizer is null)
            throw new ArgumentException("Для сессии с репликами нужны проверенные модели разметки.", nameof(models));
        // A working file with no speech returns Skipped with zero counts, without calling
        // _lowerPriority or loading anything.
        if (!hasRemoteSpeech && job.Store is null)
            return new DiarizationStepOutcome(new DiarizationResult(
                null, DiarizationState.Skipped,
                DiarizationReason.NoRemoteSpeech, Speakers: 0, Assigned: 0, Kept: 0,
                Unassigned: 0, Input: TimeSpan.Zero, Processing: TimeSpan.Zero,
                Assignments: Array.Empty<DiarizationAssignment>(), AudioErased: false),
                Interrupted: false, Failure: null, EngineAbandoned: false,
                EngineLoadDuration: null, Scan: null);

        _lowerPriority?.Invoke();
        ISpeakerDiarizer? engine = null;
        IUtteranceEmbedder? embedder = null;
        TimeSpan? engineLoadTime = null;
        var cancelled = false;
        // An external engine belongs to the caller and is never disposed by this method.
        var ownsEngine = externalDiarizer is null;
        try
        {
            // A passed-in engine is used even when the job has no remote speech.
            if (externalDiarizer is not null)
            {
                engine = externalDiarizer.Engine;
                embedder = externalDiarizer.Embedder;
                engineLoadTime = externalDiarizer.LoadDuration;
            }
            else if (hasRemoteSpeech)
            {
                var loaded = await _loadEngine(models!, engineOptions, _loggerFactory, cancellationToken)
                    .ConfigureAwait(false);
                engine = loaded.Engine;
                embedder = loaded.Embedder;
                engineLoadTime = loaded.LoadDuration;
            }
            else
            {
                // Store sessions without speech get a stub and no embedder. Calling the stub's
                // DiarizeAsync throws InvalidOperationException, which the catch filters below do
                // not convert into a Failure, so it would reach the caller.
                engine = new NoEngineDiarizer();
            }

            if (job.ScanOverlaps)
            {
                // The scan gets no embedder and fills Scan instead of Result.
                var overlaps = await new SessionDiarizer(job.Store!, engine, _loggerFactory)
                    .ScanOverlapsAsync(job.SessionId, runOptions, progress, cancellationToken)
                    .ConfigureAwait(false);
                return new DiarizationStepOutcome(Result: null,
                    Interrupted: false, Failure: null, false,
                    EngineLoadDuration: engineLoadTime, Scan: overlaps);
            }

            // The store path takes the channel and session id, while the file path takes only the
            // file and embedder.
            var result = job.Store is not null
                ? await new SessionDiarizer(job.Store, engine, _loggerFactory, embedder)
                    .DiarizeAsync(job.SessionId, job.Channel, runOptions, progress, cancellationToken)
                    .ConfigureAwait(false)
                : await DiarizationRunner.RunAsync(job.FilePath!, engine, embedder, runOptions,
                    progress, cancellationToken).ConfigureAwait(false);
            return new DiarizationStepOutcome(result,
                Interrupted: false, Failure: null, false,
                EngineLoadDuration: engineLoadTime, Scan: null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this token counts as an interruption; an
            // OperationCanceledException from another source matches neither catch and propagates.
            // The fourth argument, EngineAbandoned, is true here because the finally block then
            // skips disposal.
            cancelled = true;
            return new DiarizationStepOutcome(Result: null, Interrupted: true, Failure: null, true,
                EngineLoadDuration: engineLoadTime, Scan: null);
        }
        catch (Exception ex) when (ex is ModelPathEncodingException or DiarizationException
                                   or SpeechEngineException or SessionStoreException)
        {
            // Only these four exception types become a Failure; anything else, such as argument
            // errors, propagates, although the finally block still runs.
            return new DiarizationStepOutcome(Result: null, Interrupted: false, Failure: ex, false,
                EngineLoadDuration: engineLoadTime, Scan: null);
        }
        finally
        {
            // Engine and embedder are disposed separately, and DisposeQuietlyAsync swallows
            // errors, so a failing engine dispose does not stop the embedder dispose.
            if (ownsEngine && !cancelled && engine is not null)
                await DisposeQuietlyAsync(engine).ConfigureAwait(false);
            if (ownsEngine && !cancelled && embedder is not null)
                await DisposeQuietlyAsync(embedder).ConfigureAwait(false);
        }
    }

    /// <summary>Сессия без собеседников: движок не грузится ради одной перенумерации меток.</summary>
    private sealed class NoEngineDiarizer : ISpeakerDiarizer
    {
        /// <summary>
        /// The stub reports the same catalog model ids that a loaded engine would record.
        /// </summary>
        public string SegmentationModelId => ModelCatalog.PyannoteSegmentation30.Id;
        public string EmbeddingModelId => ModelCatalog.CamPlusPlusZhEnAdvanced.Id;

        public Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
            float[] samples, DiarizationOptions options,
            IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("Реплик собеседников нет: движок разметки не нужен.");

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Swallows every exception from DisposeAsync, so cleanup can neither replace a returned
    /// outcome nor mask an exception already in flight.
    /// </summary>
    private static async Task DisposeQuietlyAsync(IAsyncDisposable resource)
    {
        try
        {
            await resource.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Ошибка выгрузки не должна подменять результат прохода.
        }
    }
}

/// <summary>Предупреждение о нехватке свободного места на диске хранилища.</summary>
public static class LowDiskSpaceCheck
{
    /// <summary>Порог свободного места на диске хранилища: 100 МиБ.</summary>
    public const long ThresholdBytes = 104_857_600;

    /// <summary>Порог при включённом сохранении звука созвона: 1 ГиБ.</summary>
    public const long AudioThresholdBytes = 1_073_741_824;

    /// <summary>Порог при записи звука собеседников для разметки: 500 МиБ.</summary>
    public const long DiarizationAudioThresholdBytes = 524_288_000;

    /// <summary>
    /// Предупреждение по свободному месту на диске (<c>null</c> — места достаточно или размер не определён).
    /// </summary>
    public static PipelineWarning? Evaluate(long? freeBytes, bool saveAudio,
        bool diarizationAudio = false)
    {
        // An unknown free-space value yields no warning rather than a false alarm.
        if (freeBytes is not { } free)
            return null;
        // saveAudio takes priority over diarizationAudio. For example, saveAudio false,
        // diarizationAudio true and 400 MiB free give a 500 MiB threshold, so a warning is
        // produced.
        var threshold = saveAudio ? AudioThresholdBytes
            : diarizationAudio ? DiarizationAudioThresholdBytes
            : ThresholdBytes;
        if (free >= threshold)
            return null;

        var thresholdText = saveAudio
            ? "1 ГиБ при сохранении звука созвона (≈ 43 МБ в час и речь собеседников для разметки)"
            : diarizationAudio ? "500 МиБ (звук собеседников для разметки)" : "100 МиБ";
        // Invariant culture keeps the number format stable. With 419,430,400 free bytes, dividing
        // by 1,048,576 gives 400, shown as "400".
        var message = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Мало места на диске хранилища: свободно {free / 1048576d:F0} МиБ, нужно не менее {thresholdText}: запись может оборваться.");
        return new PipelineWarning(
            TimeSpan.Zero, PipelineWarningCode.LowDiskSpace, Channel: null, message);
    }

    /// <summary>Свободное место на томе диска.</summary>
    /// <remarks>
    /// <c>null</c> — корень тома не определён или диск недоступен.
    /// </remarks>
    public static long? FreeBytes(string rootDirectory)
    {
        try
        {
            // A relative path resolves against the current directory before its volume root is
            // taken; an empty root yields null.
            var full = Path.GetFullPath(rootDirectory);
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
                return null;
            // AvailableFreeSpace counts the space available to the current user, which can be less
            // than the total free space on the volume.
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these four exception types map to "unknown"; any other exception propagates to
            // the caller.
            return null;
        }
    }
}
