/*
 * Bundles the separator, speech engine and embedder used to process overlap moments, and owns
 * their release. LoadAsync records LoadDuration from just before the embedder is created until
 * both parallel loads finish. On a failed load, already-loaded engines are disposed and their
 * disposal errors are dropped, so the caller sees the load's own exception. DisposeAsync runs
 * once, attempts every engine even if earlier ones throw, and reports all disposal errors
 * together.
 */
using System.Runtime.ExceptionServices;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Speech;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Overlaps;

// Движки обработки спорных моментов: разделение, транскрипция, эмбеддинги. Эмбеддер
// грузится первым, потом две тяжёлые загрузки параллельно; при ошибке любой освобождается всё, что успело загрузиться. Освобождаются по порядку: эмбеддинги, транскрипция, потом разделение.
public sealed class OverlapEngines : IAsyncDisposable
{
    /// <summary>
    /// This is 0 until the first DisposeAsync call sets it to 1 atomically.
    /// </summary>
    private int _disposed;

    public OverlapEngines(IVoiceSeparator separator, ISpeechEngine speech, IUtteranceEmbedder embedder)
    {
        ArgumentNullException.ThrowIfNull(separator);
        ArgumentNullException.ThrowIfNull(speech);
        ArgumentNullException.ThrowIfNull(embedder);

        Separator = separator;
        Speech = speech;
        Embedder = embedder;
    }

    public IVoiceSeparator Separator { get; }
    public ISpeechEngine Speech { get; }
    public IUtteranceEmbedder Embedder { get; }
    public TimeSpan LoadDuration { get; internal init; }

    public static async Task<OverlapEngines> LoadAsync(
        VerifiedModelSet transcription,
        VerifiedModelSet embedding,
        VerifiedModelSet separation,
        OverlapProcessingOptions options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transcription);
        ArgumentNullException.ThrowIfNull(embedding);
        ArgumentNullException.ThrowIfNull(separation);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        // Cancellation before the embedder is created leaves nothing to release.
        cancellationToken.ThrowIfCancellationRequested();
        var started = System.Diagnostics.Stopwatch.GetTimestamp();

        var embedder = SherpaUtteranceEmbedder.Create(
            embedding,
            new SpeakerDiarizerOptions { Threads = SpeakerDiarizerOptions.DefaultThreads },
            loggerFactory);

        Task<OnnxVoiceSeparator> separatorTask;

        try
        {
            separatorTask = OnnxVoiceSeparator.LoadAsync(separation, options, loggerFactory, cancellationToken);
        }
        catch (Exception)
        {
            // Only the embedder exists at this point; its disposal errors go into a throwaway
            // list, and the original exception is rethrown.
            await DisposeOneAsync(embedder.DisposeAsync, []).ConfigureAwait(false);
            throw;
        }

        Task<SherpaSpeechEngine> speechTask;

        try
        {
            speechTask = SherpaSpeechEngine.LoadAsync(
                transcription,
                new SpeechEngineOptions { SttThreads = SpeechEngineOptions.DefaultSttThreads },
                loggerFactory,
                cancellationToken);
        }
        catch (Exception ex)
        {
            // A synchronous throw becomes a faulted task, so the WhenAll path below still waits
            // for the separator and disposes it.
            speechTask = Task.FromException<SherpaSpeechEngine>(ex);
        }

        try
        {
            // WhenAll finishes only after both loads have ended, so no load is still running when
            // cleanup starts.
            await Task.WhenAll([separatorTask, speechTask]).ConfigureAwait(false);
        }
        catch (Exception)
        {
            await DisposeLoadedAsync(separatorTask, speechTask, embedder).ConfigureAwait(false);
            // If the token was cancelled, cancellation is reported instead of any load fault.
            cancellationToken.ThrowIfCancellationRequested();

            // A cancelled task has no Exception, so the separator is chosen only when it actually
            // faulted.
            Task failed = separatorTask.IsFaulted ? separatorTask : speechTask;
            if (failed.Exception?.InnerExceptions is { Count: > 0 } inner)
            {
                // The first inner exception is rethrown with its original stack trace, instead of
                // the AggregateException wrapper.
                ExceptionDispatchInfo.Capture(inner[0]).Throw();
            }

            // This line is reached when neither task carries an exception, for example when both
            // were cancelled without this token being cancelled.
            throw new OperationCanceledException(cancellationToken);
        }

        return new OverlapEngines(separatorTask.Result, speechTask.Result, embedder)
        {
            LoadDuration = System.Diagnostics.Stopwatch.GetElapsedTime(started),
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        var errors = new List<Exception>();
        // Disposal runs in the order embedder, speech, separator, and each step's exception is
        // collected so that the later steps still run.
        await DisposeOneAsync(Embedder.DisposeAsync, errors).ConfigureAwait(false);
        await DisposeOneAsync(() =>
        {
            Speech.Dispose();
            return ValueTask.CompletedTask;
        }, errors).ConfigureAwait(false);
        await DisposeOneAsync(Separator.DisposeAsync, errors).ConfigureAwait(false);

        if (errors.Count > 0)
        {
            // This throws one AggregateException only after all three engines have been attempted.
            throw new AggregateException("Движки обработки спорных моментов освобождены с ошибками.", errors);
        }
    }

    private static async Task DisposeLoadedAsync(
        Task<OnnxVoiceSeparator> separatorTask,
        Task<SherpaSpeechEngine> speechTask,
        SherpaUtteranceEmbedder embedder)
    {
        // Errors are discarded because the load failure is the exception that propagates.
        var ignored = new List<Exception>();

        await DisposeOneAsync(embedder.DisposeAsync, ignored).ConfigureAwait(false);

        // Only engines whose load completed successfully have an instance to release.
        if (speechTask.IsCompletedSuccessfully)
        {
            await DisposeOneAsync(() =>
            {
                speechTask.Result.Dispose();
                return ValueTask.CompletedTask;
            }, ignored).ConfigureAwait(false);
        }

        if (separatorTask.IsCompletedSuccessfully)
        {
            await DisposeOneAsync(separatorTask.Result.DisposeAsync, ignored).ConfigureAwait(false);
        }
    }

    private static async ValueTask DisposeOneAsync(Func<ValueTask> dispose, List<Exception> errors)
    {
        try
        {
            // The call is inside the try, so a dispose delegate that throws synchronously is also
            // caught.
            await dispose().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }
    }
}
