/*
 * Turns spans of a 16 kHz sample array into unit-length speaker embedding vectors using the
 * SherpaOnnx speaker embedding extractor. EmbedAsync validates the spans and takes a one-slot
 * semaphore, so calls run one at a time. It can re-verify the model files, then starts a fresh
 * background thread that creates the native extractor, feeds each span through its own feature
 * stream, and disposes everything before completing a TaskCompletionSource. The semaphore is
 * released only after that completion, so at most one native extractor exists per instance at a
 * time. DisposeAsync shares the disposed flag and the semaphore with EmbedAsync: it rejects new
 * calls and waits for the running one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Models;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;
using SherpaOnnx;

namespace torraVik.Core.Diarization;

/// <summary>
/// CAM++: спикерский эмбеддинг отрезков звука одной моделью.
/// <para>
/// Потоки. Экстрактор и его потоки признаков создаются и освобождаются на одном
/// выделенном фоновом потоке при каждом вызове. Вызовы идут по одному через семафор.
/// </para>
/// </summary>
[SuppressMessage("Design", "CA1001:Types that own disposable fields should be disposable",
    Justification = "Семафор не освобождается: DisposeAsync лишь дожидается текущего вызова.")]
public sealed partial class SherpaUtteranceEmbedder : IUtteranceEmbedder, IAsyncDisposable
{
    /// <summary>
    /// Vector length the loaded model must report; EmbedNative rejects any other Dim before
    /// processing any span.
    /// </summary>
    internal const int ExpectedDimension = 192;
    /// <summary>Секунда звука при 16 кГц.</summary>
    internal const int DefaultChunkSamples = 16000;
    /// <summary>
    /// Upper bound on one span's length in samples; at the 16 kHz rate this is the 25 s named in
    /// the ValidateSpans message.
    /// </summary>
    internal const int MaxSpanSamples = 400000;
    internal const string ThreadName = "torraVik Diarization Embeddings";

    private const int SampleRate = 16000;
    private const double MinNorm = 1e-6;

    /// <summary>
    /// Capacity one: serialises EmbedAsync calls and lets DisposeAsync wait for the call in
    /// progress by acquiring the slot itself.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);
    private readonly Lock _disposeGate = new();
    private readonly string _modelPath;
    private readonly int _threads;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional check run before each native load; a non-null string is a failure description and
    /// aborts the call.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>>? _reverify;
    private readonly int _chunkSamples;

    private Task? _disposeTask;
    /// <summary>
    /// Volatile because it is written under _disposeGate but read without the lock in EmbedAsync,
    /// possibly on another thread.
    /// </summary>
    private volatile bool _disposed;
    // Счётчики созданных и освобождённых экстракторов.
    private int _nativeCreated;
    /// <summary>
    /// Both counters change only through Interlocked on the embedding thread and are read with
    /// Volatile.Read for the log line; the finally in EmbedNative keeps them equal whenever no call
    /// is running.
    /// </summary>
    private int _nativeDestroyed;

    private SherpaUtteranceEmbedder(
        string modelPath,
        int threads,
        ILogger logger,
        Func<CancellationToken, Task<string?>>? reverify,
        int chunkSamples)
    {
        _modelPath = modelPath;
        _threads = threads;
        _logger = logger;
        _reverify = reverify;
        _chunkSamples = chunkSamples;
    }

    public string ModelId => ModelCatalog.CamPlusPlusZhEnAdvanced.Id;
    internal int NativeCreated => Volatile.Read(ref _nativeCreated);
    internal int NativeDestroyed => Volatile.Read(ref _nativeDestroyed);

    /// <summary>
    /// Resolves the verified model spec, uses its first file as the model path, and builds a
    /// reverify delegate that rechecks that same spec under the same models root before each load.
    /// </summary>
    public static SherpaUtteranceEmbedder Create(
        VerifiedModelSet models,
        SpeakerDiarizerOptions options,
        ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(models);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        // Rejects a thread count outside 1…MaxThreads before any model lookup.
        options.Validate();

        var spec = models.VerifiedSpec(ModelCatalog.CamPlusPlusZhEnAdvanced);
        var path = models.GetFilePath(spec, spec.Files[0].RelativePath);
        var root = models.ModelsRoot;
        return Create(path, options.Threads, loggerFactory.CreateLogger<SherpaUtteranceEmbedder>(),
            ct => ReverifyAsync(root, spec, ct));
    }

    /// <summary>Без хеширования повторно: проверить целостность — дело фасада до создания фабрики.</summary>
    internal static SherpaUtteranceEmbedder Create(
        string modelPath,
        int threads,
        ILogger logger,
        Func<CancellationToken, Task<string?>>? reverify,
        int chunkSamples = DefaultChunkSamples,
        bool? ansiIsUtf8 = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(modelPath);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentOutOfRangeException.ThrowIfLessThan(threads, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkSamples, 1);
        // Fails early if the model path cannot be passed to the native library under the current
        // ANSI code page setting; a non-null ansiIsUtf8 is used instead of the detected value.
        NativePathEncoding.EnsureCompatible(modelPath, ansiIsUtf8 ?? NativePathEncoding.AnsiIsUtf8);
        return new SherpaUtteranceEmbedder(modelPath, threads, logger, reverify, chunkSamples);
    }

    public async Task<IReadOnlyList<float[]>> EmbedAsync(
        float[] samples,
        IReadOnlyList<InputSpan> spans,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(spans);
        // Validation runs before the disposed check and before queueing, so bad arguments throw
        // ArgumentException even on a disposed instance.
        var spanArray = ValidateSpans(samples.Length, spans);

        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        // This wait can be cancelled; once the slot is taken, the finally below always returns it.
        await _queue.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again after the wait because DisposeAsync may have run while this call was
            // queued.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Файлы модели перепроверяются перед каждой загрузкой.
            if (_reverify is not null)
            {
                var failure = await _reverify(cancellationToken).ConfigureAwait(false);
                if (failure is not null)
                    throw new SpeechEngineException("Модель голосов изменилась после проверки и не будет загружена: " + failure, null);
            }

            // RunContinuationsAsynchronously keeps the awaiting code from continuing inline on the
            // embedding thread when that thread completes the source.
            var completion = new TaskCompletionSource<IReadOnlyList<float[]>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(
                () => RunOnEmbeddingThread(samples, spanArray, cancellationToken, completion))
            {
                Name = ThreadName,
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            thread.Start();
            // Even if the token fires, this await returns only after the thread reports a result,
            // an error or cancellation; the thread checks the token between spans.
            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Reached only after the native extractor has been disposed, so the next call or
            // DisposeAsync cannot overlap native work.
            _queue.Release();
        }
    }

    /// <summary>
    /// Отказывает новым вызовам и дожидается текущего; повторный вызов
    /// возвращает ту же задачу.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Task task;
        lock (_disposeGate)
        {
            // Set before the semaphore is taken, so calls already waiting in the queue fail their
            // second disposed check instead of starting.
            _disposed = true;
            task = _disposeTask ??= DisposeCoreAsync();
        }
        return new ValueTask(task);
    }

    private async Task DisposeCoreAsync()
    {
        // Acquiring and immediately releasing the slot completes once the current call, if any,
        // has finished; the semaphore stays usable.
        await _queue.WaitAsync().ConfigureAwait(false);
        _queue.Release();
    }

    /// <summary>Вектор приводится к единичной длине; нечисла и почти нулевой вектор дают null.</summary>
    internal static float[]? Normalize(float[] vector)
    {
        // Squares are summed in double so large floats do not overflow; example: [3, 4] gives sum
        // 25, norm 5, result [0.6, 0.8].
        double sum = 0;
        foreach (var value in vector)
        {
            if (!float.IsFinite(value)) return null;
            sum += (double)value * value;
        }

        var norm = Math.Sqrt(sum);
        // An all-zero vector, or one with norm below MinNorm, has no direction to keep and yields
        // null; an infinite norm yields null as well.
        if (!double.IsFinite(norm) || norm < MinNorm) return null;

        var result = new float[vector.Length];
        for (var i = 0; i < vector.Length; i++)
            result[i] = (float)(vector[i] / norm);
        return result;
    }

    /// <summary>
    /// Полная проверка файлов модели CAM++ по той же спецификации, что при загрузке; null, если всё в порядке.
    /// </summary>
    private static async Task<string?> ReverifyAsync(string modelsRoot, ModelSpec spec, CancellationToken ct)
    {
        var verifier = new ModelVerifier();
        var report = await verifier.VerifyAsync(modelsRoot, [spec], ct).ConfigureAwait(false);
        // Null means the files still match the spec; otherwise the report's user message becomes
        // the failure text.
        return report.IsOk ? null : report.ToUserMessage();
    }

    private static InputSpan[] ValidateSpans(int sampleCount, IReadOnlyList<InputSpan> spans)
    {
        if (spans.Count == 0)
            throw new ArgumentException("Список отрезков пуст.");

        var result = new InputSpan[spans.Count];
        for (var i = 0; i < result.Length; i++)
        {
            var span = spans[i];
            if (span.Length <= 0)
                throw new ArgumentException($"Отрезок {i} пуст или имеет отрицательную длину.");
            // The long cast keeps Offset + Length from wrapping around int; Offset 2,147,483,640
            // with Length 20 would otherwise turn negative and pass.
            if (span.Offset < 0 || (long)span.Offset + span.Length > sampleCount)
                throw new ArgumentException($"Отрезок {i} выходит за пределы звука.");
            if (span.Length > MaxSpanSamples)
                throw new ArgumentException($"Отрезок {i} длиннее 25 с.");
            result[i] = span;
        }
        return result;
    }

    private void RunOnEmbeddingThread(
        float[] samples,
        InputSpan[] spans,
        CancellationToken cancellationToken,
        TaskCompletionSource<IReadOnlyList<float[]>> completion)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        IReadOnlyList<float[]>? done = null;
        Exception? failure = null;
        try
        {
            done = EmbedNative(samples, spans, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own token counts as cancellation; any other
            // OperationCanceledException falls to the general catch and is wrapped. This path
            // returns without logging.
            completion.TrySetCanceled(cancellationToken);
            return;
        }
        catch (SpeechEngineException ex)
        {
            failure = ex;
            completion.TrySetException(ex);
        }
        catch (Exception ex)
        {
            failure = ex;
            // Wrapping gives callers a single SpeechEngineException type for native failures.
            completion.TrySetException(new SpeechEngineException("Сбой нативной библиотеки при вычислении голосов реплик.", ex));
        }
        // The result is set before logging, so the awaiting caller is not held up by WriteLog.
        if (done is not null)
            completion.TrySetResult(done);
        WriteLog(failure, spans.Length, done, sw);
    }

    private IReadOnlyList<float[]> EmbedNative(float[] samples, InputSpan[] spans, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A new extractor for every call; if the constructor throws, neither counter moves.
        var extractor = new SpeakerEmbeddingExtractor(new SpeakerEmbeddingExtractorConfig
        {
            Model = _modelPath,
            NumThreads = _threads,
            Debug = 0
        });
        Interlocked.Increment(ref _nativeCreated);
        try
        {
            // Confirms the native handle exists before Dim is read.
            SherpaNativeHandle.EnsureCreated(extractor, "CAM++ (SpeakerEmbeddingExtractor)");
            // Файл не той модели дал бы вектор другой длины.
            int dim = extractor.Dim;
            GC.KeepAlive(extractor);
            if (dim != ExpectedDimension)
                throw new SpeechEngineException(
                    $"Модель голосов даёт вектор длины {dim}, ожидалось {ExpectedDimension}: файл не тот, что в каталоге моделей.", null);

            // The longest span bounds the buffer: 16000-sample chunks and a longest span of 10000
            // give a 10000-sample buffer.
            int longest = 0;
            foreach (var span in spans)
                if (span.Length > longest) longest = span.Length;
            // Один буфер переиспользуется для всех отрезков.
            var buffer = new float[Math.Min(_chunkSamples, longest)];

            var result = new float[spans.Length][];
            for (var i = 0; i < spans.Length; i++)
            {
                // Cancellation takes effect between spans, not inside one.
                cancellationToken.ThrowIfCancellationRequested();
                result[i] = EmbedSpan(extractor, samples, spans[i], buffer);
            }
            return result;
        }
        finally
        {
            // Runs on success, failure or cancellation, so the extractor is freed on this thread
            // before the completion source is set.
            extractor.Dispose();
            Interlocked.Increment(ref _nativeDestroyed);
        }
    }

    /// <summary>Вектор одного отрезка; null, если признаков не хватило или вектор вырожден.</summary>
    private float[]? EmbedSpan(SpeakerEmbeddingExtractor extractor, float[] samples, InputSpan span, float[] buffer)
    {
        // Each span gets its own feature stream, disposed when this method returns.
        using var stream = extractor.CreateStream();
        SherpaNativeHandle.EnsureCreated(stream, "поток признаков CAM++ (OnlineStream)");
        // Экстрактор должен дожить до создания потока.
        GC.KeepAlive(extractor);
        var end = span.Offset + span.Length;
        var offset = span.Offset;
        while (offset < end)
        {
            var n = Math.Min(_chunkSamples, end - offset);
            // AcceptWaveform is given a whole array, so a chunk shorter than the buffer needs an
            // exact-size array; with 16000-sample chunks a 40000-sample span sends 16000, 16000,
            // then a new 8000-sample array.
            var chunk = n == buffer.Length ? buffer : new float[n];
            Array.Copy(samples, offset, chunk, 0, n);
            stream.AcceptWaveform(SampleRate, chunk);
            GC.KeepAlive(stream);
            offset += n;
        }
        stream.InputFinished();
        GC.KeepAlive(stream);
        // IsReady is false when the span yielded too few features; that span then gets null rather
        // than an error.
        var ready = extractor.IsReady(stream);
        GC.KeepAlive(extractor);
        GC.KeepAlive(stream);
        if (!ready) return null;

        var raw = extractor.Compute(stream);
        GC.KeepAlive(extractor);
        GC.KeepAlive(stream);
        return Normalize(raw);
    }

    /// <summary>Сбой журнала не должен менять итог вызова.</summary>
    private void WriteLog(Exception? failure, int spanCount, IReadOnlyList<float[]>? vectors, System.Diagnostics.Stopwatch sw)
    {
        try
        {
            if (failure is not null)
            {
                LogFailed(_logger, failure);
                return;
            }
            // Counts only non-null vectors, leaving out spans that were not ready or that
            // Normalize rejected.
            var produced = vectors?.Count(v => v is not null) ?? 0;
            LogEmbedded(_logger, spanCount, produced, NativeCreated, NativeDestroyed, sw.Elapsed.TotalMilliseconds);
        }
        catch (Exception)
        {
            // Возвращаем исходный итог без обёртки на этот случай.
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Эмбеддинги реплик: отрезков {Spans}, векторов {Vectors}, экстракторов создано {Created}, освобождено {Destroyed}, {DurationMs:F0} мс")]
    private static partial void LogEmbedded(ILogger logger, int spans, int vectors, int created, int destroyed, double durationMs);

    [LoggerMessage(Level = LogLevel.Error, Message = "Сбой при вычислении эмбеддингов реплик")]
    private static partial void LogFailed(ILogger logger, Exception exception);
}
