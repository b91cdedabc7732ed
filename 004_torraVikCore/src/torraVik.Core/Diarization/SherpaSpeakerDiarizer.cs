/*
 * Runs speaker diarization through sherpa-onnx entirely on the CPU, turning a 16 kHz float sample
 * buffer into speaker-labelled sample ranges. LoadAsync resolves the two model files and calls
 * Create, which validates the process and paths, builds the native engine and checks its sample
 * rate. DiarizeAsync takes the single-slot _queue and hands the work to a dedicated thread, and
 * that thread releases the slot only after the native call returns, so cancelled callers never
 * overlap with later requests or disposal. Progress goes from the native callback through the
 * shared _progressState to the caller's IProgress. Any failure during a run marks the engine
 * broken for good.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using torraVik.Core.Models;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;
using SherpaOnnx;

namespace torraVik.Core.Diarization;

/// <summary>
/// Разметка собеседников на sherpa-onnx: pyannote-сегментация 3.0 + CAM++, оба блока целиком
/// на CPU — без конкуренции за GPU с распознаванием. Один экземпляр сериализует запросы, каждый
/// выполняется в выделенном потоке.
/// </summary>
public sealed partial class SherpaSpeakerDiarizer : ISpeakerDiarizer, IAsyncDisposable
{
    /// <summary>
    /// Expected model rate, also used to convert native segment seconds into sample indices and for
    /// logged input seconds.
    /// </summary>
    internal const int SampleRate = 16000;
    internal const string ThreadName = "torraVik Diarization";
    /// <summary>
    /// Minimum gap between two consecutive embedding-progress reports.
    /// </summary>
    internal static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);

    private readonly OfflineSpeakerDiarization _native;
    private readonly OfflineSpeakerDiarizationConfig _baseConfig;
    /// <summary>
    /// Bound once in the constructor, so the same delegate instance is passed to every native call
    /// and stays reachable through this field.
    /// </summary>
    private readonly OfflineSpeakerDiarizationProgressCallback _callback;
    private readonly ILogger _logger;
    /// <summary>
    /// One slot, held from DiarizeAsync until the worker thread's finally and by DisposeCoreAsync,
    /// so the native engine is never used by two runs at once or disposed mid-call.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);
    private readonly Lock _disposeGate = new();
    /// <summary>
    /// Created once under _disposeGate, so repeated DisposeAsync calls share the same task.
    /// </summary>
    private Task? _disposeTask;
    private volatile bool _disposed;
    /// <summary>
    /// Set by the worker thread on any exception and never cleared; ThrowIfBroken rejects every
    /// later request.
    /// </summary>
    private volatile bool _broken;

    // Счётчики нативных вызовов для тестов.
    private int _nativeCallsStarted;
    private int _nativeCallsCompleted;

    /// <summary>
    /// Written before each native call and cleared by the worker thread, and read from inside the
    /// native progress callback; _queue keeps at most one run's state alive.
    /// </summary>
    private ProgressState? _progressState;

    private SherpaSpeakerDiarizer(OfflineSpeakerDiarization native, OfflineSpeakerDiarizationConfig baseConfig,
        TimeSpan loadDuration, ILogger logger)
    {
        _native = native;
        _baseConfig = baseConfig;
        LoadDuration = loadDuration;
        _logger = logger;
        _callback = OnNativeProgress;
    }

    public string SegmentationModelId => ModelCatalog.PyannoteSegmentation30.Id;

    public string EmbeddingModelId => ModelCatalog.CamPlusPlusZhEnAdvanced.Id;

    public TimeSpan LoadDuration { get; }

    /// <summary>Сколько нативных вызовов разметки начато.</summary>
    internal int NativeCallsStarted => Volatile.Read(ref _nativeCallsStarted);

    /// <summary>Сколько нативных вызовов разметки вернулось.</summary>
    internal int NativeCallsCompleted => Volatile.Read(ref _nativeCallsCompleted);

    public static Task<SherpaSpeakerDiarizer> LoadAsync(
        VerifiedModelSet models,
        SpeakerDiarizerOptions options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        options.Validate();
        // Because the token is also passed to Task.Run, a token cancelled before the task starts
        // yields a cancelled task without loading anything.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var segmentationModel = models.GetFilePath(ModelCatalog.PyannoteSegmentation30, "model.onnx");
            var embeddingModel = models.GetFilePath(ModelCatalog.CamPlusPlusZhEnAdvanced, "3dspeaker_speech_campplus_sv_zh_en_16k-common_advanced.onnx");
            var diarizer = Create(segmentationModel, embeddingModel, options, loggerFactory.CreateLogger<SherpaSpeakerDiarizer>());
            // Cancellation after a successful load frees the native engine, since the caller never
            // receives the instance.
            if (cancellationToken.IsCancellationRequested)
            {
                diarizer._native.Dispose();
                throw new OperationCanceledException(cancellationToken);
            }
            return diarizer;
        }, cancellationToken);
    }

    /// <summary>Создание без каталога моделей.</summary>
    /// <param name="ansiIsUtf8">Переопределяет определение кодовой страницы ANSI.</param>
    /// <param name="architecture">Переопределяет архитектуру процесса.</param>
    internal static SherpaSpeakerDiarizer Create(
        string segmentationModelPath, string embeddingModelPath, SpeakerDiarizerOptions options, ILogger logger,
        bool? ansiIsUtf8 = null, Architecture? architecture = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(segmentationModelPath);
        ArgumentException.ThrowIfNullOrEmpty(embeddingModelPath);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        options.Validate();

        // x86 is rejected before any native object exists; the optional parameters let tests force
        // this and the encoding check.
        EnsureSupportedArchitecture(architecture ?? RuntimeInformation.ProcessArchitecture);

        // sherpa-onnx открывает файлы по ANSI-пути: символы вне активной кодовой страницы теряются.
        var ansiIsUtf8Value = ansiIsUtf8 ?? NativePathEncoding.AnsiIsUtf8;
        NativePathEncoding.EnsureCompatible(segmentationModelPath, ansiIsUtf8Value);
        NativePathEncoding.EnsureCompatible(embeddingModelPath, ansiIsUtf8Value);

        // LoadDuration covers only config building, native creation and the sample-rate check, not
        // argument validation.
        var start = TimeProvider.System.GetTimestamp();
        var config = BuildConfig(segmentationModelPath, embeddingModelPath, options.Threads);
        var native = new OfflineSpeakerDiarization(config);
        // If the handle check or the sample-rate check throws, the native object is disposed
        // before the exception propagates.
        try
        {
            SherpaNativeHandle.EnsureCreated(native, "pyannote + CAM++ (OfflineSpeakerDiarization)");
            var segmentationSampleRate = native.SampleRate;
            if (segmentationSampleRate != SampleRate)
                throw new SpeechEngineException($"Модель сегментации работает на частоте {segmentationSampleRate} Гц, ожидалось {SampleRate} Гц.");
        }
        catch
        {
            native.Dispose();
            throw;
        }

        var duration = TimeProvider.System.GetElapsedTime(start);
        // A logging failure must not turn a finished load into an error, so it is swallowed.
        try { LogLoaded(logger, options.Threads, duration.TotalMilliseconds); } catch (Exception) { }
        return new SherpaSpeakerDiarizer(native, config, duration, logger);
    }

    public async Task<IReadOnlyList<SpeakerSegment>> DiarizeAsync(
        float[] samples,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(options);
        if (samples.Length == 0) throw new ArgumentException("Вход разметки пуст.");
        options.Validate();
        // Equal to the limit is allowed; only longer input is rejected.
        EnsureInputLength(samples.Length);
        cancellationToken.ThrowIfCancellationRequested();
        // Checked again after the wait below, because DisposeAsync may run while this call is
        // queued.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // If this wait is cancelled it throws before the try, so no slot was taken and nothing is
        // released.
        await _queue.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Once the thread starts it owns the slot; the finally releases it only when an exception
        // came before Start.
        var handedToThread = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            ThrowIfBroken();

            // Asynchronous continuations keep the caller's code off the diarization thread, which
            // still holds the slot when it completes the task.
            var completion = new TaskCompletionSource<IReadOnlyList<SpeakerSegment>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A background thread does not keep the process alive at exit, and below-normal
            // priority yields to other work.
            var worker = new Thread(() => RunOnDiarizationThread(samples, options, progress, cancellationToken, completion))
            {
                Name = ThreadName,
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            worker.Start();
            handedToThread = true;

            // Cancellation ends the caller's wait at once, while the native call keeps running on
            // its thread and keeps the slot until it returns.
            return await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (!handedToThread) _queue.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        Task task;
        using (_disposeGate.EnterScope())
        {
            // Set before disposal waits, so new DiarizeAsync calls fail fast instead of queueing
            // behind it.
            _disposed = true;
            _disposeTask ??= DisposeCoreAsync();
            task = _disposeTask;
        }
        return new ValueTask(task);
    }

    private async Task DisposeCoreAsync()
    {
        // Waits for any running diarization to release the slot before freeing the native engine.
        await _queue.WaitAsync().ConfigureAwait(false);
        try
        {
            _native.Dispose();
            try { LogDisposed(_logger); } catch (Exception) { }
        }
        finally
        {
            _queue.Release();
        }
    }

    // Верхняя граница входа: 4 ч при 16 кГц.
    private const long MaxInputSampleCount = 230400000L;

    internal static void EnsureInputLength(long sampleCount)
    {
        if (sampleCount > MaxInputSampleCount)
            throw new ArgumentOutOfRangeException(null, sampleCount,
                $"Вход разметки длиннее {DiarizationOptions.MaxInputLimit.TotalHours:F0} ч: длинный созвон нельзя разметить за один проход.");
    }

    private void ThrowIfBroken()
    {
        if (_broken)
            throw new SpeechEngineException("Движок разметки остановлен после сбоя нативной библиотеки; пересоздайте движок.");
    }

    /// <summary>
    /// Completes the caller's task, then releases the slot and logs. If cancellation was requested,
    /// the task is cancelled even when the native call succeeded or failed, and that result is
    /// discarded.
    /// </summary>
    private void RunOnDiarizationThread(
        float[] samples, DiarizationOptions options, IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken, TaskCompletionSource<IReadOnlyList<SpeakerSegment>> completion)
    {
        var start = TimeProvider.System.GetTimestamp();
        IReadOnlyList<SpeakerSegment>? segments = null;
        Exception? failure = null;
        try
        {
            if (cancellationToken.IsCancellationRequested) { completion.TrySetCanceled(cancellationToken); return; }
            segments = ProcessNative(samples, options, progress, cancellationToken);
            if (cancellationToken.IsCancellationRequested) completion.TrySetCanceled(cancellationToken);
            else completion.TrySetResult(segments);
        }
        catch (Exception ex)
        {
            failure = ex;
            // Any exception marks the engine broken, even one raised after the native call or
            // alongside cancellation.
            _broken = true;
            if (cancellationToken.IsCancellationRequested) completion.TrySetCanceled(cancellationToken);
            else completion.TrySetException(new SpeechEngineException("Сбой нативной библиотеки при разметке; движок остановлен.", ex));
        }
        finally
        {
            // Cleared before releasing the slot, so a following run cannot set its own state first
            // and then have it wiped here.
            _progressState = null;
            _queue.Release();
            // Logging happens after the release, so it does not delay the next queued run.
            WriteLog(failure, segments, samples.Length, TimeProvider.System.GetElapsedTime(start));
        }
    }

    private void WriteLog(Exception? failure, IReadOnlyList<SpeakerSegment>? segments, int sampleCount, TimeSpan elapsed)
    {
        try
        {
            if (failure is not null) LogFailed(_logger, failure);
            else if (segments is not null) LogProcessed(_logger, sampleCount / (double)SampleRate, segments.Count, elapsed.TotalMilliseconds);
        }
        catch (Exception) { }
    }

    private IReadOnlyList<SpeakerSegment> ProcessNative(
        float[] samples, DiarizationOptions options, IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken)
    {
        // Started is raised before the call and completed in a finally, so started greater than
        // completed means a native call is in progress.
        Interlocked.Increment(ref _nativeCallsStarted);
        try { return ProcessNativeCore(samples, options, progress, cancellationToken); }
        finally { Interlocked.Increment(ref _nativeCallsCompleted); }
    }

    private IReadOnlyList<SpeakerSegment> ProcessNativeCore(
        float[] samples, DiarizationOptions options, IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken)
    {
        var native = _native;
        var callback = _callback;

        // The Segmentation phase is reported at 0/0 before the native call, since the native side
        // reports only embedding progress.
        var state = new ProgressState(progress, cancellationToken);
        _progressState = state;
        state.Report(DiarizationPhase.Segmentation, 0, 0);

        // Clustering is replaced on every call from this request's options, so a previous
        // request's speaker count or threshold never carries over.
        var config = _baseConfig;
        config.Clustering = new FastClusteringConfig
        {
            NumClusters = options.Speakers ?? -1,
            Threshold = options.Threshold,
            ComputeConfidence = 0
        };
        native.SetConfig(config);

        var raw = native.ProcessWithCallback(samples, callback, nint.Zero);

        // KeepAlive держит движок и делегат колбэка живыми до конца нативного вызова.
        GC.KeepAlive(native);
        GC.KeepAlive(callback);
        return ConvertSegments(raw, samples.Length);
    }

    private static List<SpeakerSegment> ConvertSegments(OfflineSpeakerDiarizationSegment[] raw, int sampleCount)
    {
        // Start 1.2345 s becomes round(19752.0) = 19752; both ends are clamped to [0,
        // sampleCount], and a range that is empty after clamping, such as one lying entirely past
        // the end, is dropped.
        var segments = new List<SpeakerSegment>(raw.Length);
        foreach (var item in raw)
        {
            var start = Math.Clamp((long)Math.Round(item.Start * (double)SampleRate), 0, sampleCount);
            var end = Math.Clamp((long)Math.Round(item.End * (double)SampleRate), 0, sampleCount);
            if (end > start)
                segments.Add(new SpeakerSegment(start, end, item.Speaker));
        }
        return segments;
    }

    // Исключение в колбэке нативного вызова крашит процесс.
    private int OnNativeProgress(int processed, int total, nint arg)
    {
        // State is null outside a run; any exception is swallowed because it would otherwise cross
        // into native code.
        try { _progressState?.OnEmbeddings(processed, total); }
        catch { }
        return 0;
    }

    internal static void EnsureSupportedArchitecture(Architecture architecture)
    {
        // Only x86 is refused; every other architecture passes.
        if (architecture == Architecture.X86)
            throw new SpeechEngineException("Разметка собеседников не поддерживается в 32-разрядном процессе (x86): соглашение о вызовах колбэка sherpa-onnx несовместимо. Запустите 64-разрядную сборку.");
    }

    private static OfflineSpeakerDiarizationConfig BuildConfig(string segmentationModel, string embeddingModel, int threads)
    {
        var config = new OfflineSpeakerDiarizationConfig();
        config.Segmentation.Pyannote.Model = segmentationModel;
        config.Segmentation.Pyannote.WindowShiftRatio = 0.1f;
        config.Segmentation.NumThreads = threads;
        config.Segmentation.Debug = 0;
        config.Segmentation.Provider = "cpu";
        config.Embedding.Model = embeddingModel;
        config.Embedding.NumThreads = threads;
        config.Embedding.Debug = 0;
        config.Embedding.Provider = "cpu";
        // Placeholder clustering; ProcessNativeCore overwrites it for each request.
        config.Clustering = new FastClusteringConfig { NumClusters = -1, Threshold = 0.9f, ComputeConfidence = 0 };
        config.MinDurationOn = 0.3f;
        config.MinDurationOff = 0.5f;
        return config;
    }

    /// <summary>Состояние прогресса одной разметки.</summary>
    private sealed class ProgressState(IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken)
    {
        private long _lastReport;
        private DiarizationPhase _phase;

        public void OnEmbeddings(int processed, int total)
        {
            if (progress is null || cancellationToken.IsCancellationRequested) return;
            var final = processed >= total;
            // For example, callbacks at 50 ms and 120 ms after the last report are skipped, one at
            // 210 ms is reported, and 40/40 is reported regardless of timing.
            if (!final && _phase == DiarizationPhase.Embeddings && Stopwatch.GetElapsedTime(_lastReport) < ProgressInterval)
                return;
            Report(DiarizationPhase.Embeddings, processed, total);
            if (!final) return;
            Report(DiarizationPhase.Clustering, 0, 0);
        }

        public void Report(DiarizationPhase phase, int processed, int total)
        {
            // The phase is tracked even without a subscriber, and _lastReport only moves when a
            // report is actually sent.
            _phase = phase;
            if (progress is null) return;
            _lastReport = Stopwatch.GetTimestamp();
            // Runs inside the native callback, so a subscriber's exception is swallowed here.
            try { progress.Report(new DiarizationProgress(phase, processed, total)); }
            catch { }
        }
    }

    /// <summary>
    /// Information-level message logged once per successful Create, with thread count and load
    /// time.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Модели разметки загружены: потоков {Threads}, {DurationMs:F0} мс")]
    private static partial void LogLoaded(ILogger logger, int threads, double durationMs);

    /// <summary>
    /// Debug-level summary of a finished run: input length in seconds, segment count and elapsed
    /// time.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "Разметка выполнена: вход {InputSeconds:F1} с, участков {Segments}, {DurationMs:F0} мс")]
    private static partial void LogProcessed(ILogger logger, double inputSeconds, int segments, double durationMs);

    /// <summary>
    /// Error-level entry for any exception caught on the diarization thread.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Сбой нативной библиотеки при разметке")]
    private static partial void LogFailed(ILogger logger, Exception exception);

    /// <summary>
    /// Debug-level entry written after the native engine is freed.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "Движок разметки освобождён")]
    private static partial void LogDisposed(ILogger logger);
}
