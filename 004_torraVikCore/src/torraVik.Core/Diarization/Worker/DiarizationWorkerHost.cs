/*
 * Runs one diarization job for a stored session inside its own process and reports progress as
 * JSON lines. RunAsync parses the arguments and announces the start. It then runs the job
 * alongside a background stdin reader that cancels the run on a "cancel" line, on end of input or
 * on a read error. The job opens the existing store and refuses sessions another process is
 * already labelling. It verifies model files only when the chosen channel has utterances, then
 * runs DiarizationStep per channel, sharing one engine when both channels are requested. Every
 * exit path calls a final-line writer, and Write lets no line through after the first final one.
 */
using System.IO;
using System.Threading.Channels;
using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Diarization.Worker;

/// <summary>
/// Исполнитель разметки в выделенном процессе: читает строки JSON-протокола из
/// <paramref name="input" />, грузит движки, размечает выбранные каналы завершённой сессии
/// по тем же входам, что <see cref="DiarizationStep" />, и пишет строки стадий и финала в
/// <paramref name="output" />.
/// </summary>
public sealed class DiarizationWorkerHost
{
    /// <summary>
    /// The only stdin command recognised; it is compared ordinally after trimming, so its case must
    /// match exactly.
    /// </summary>
    private const string CancelCommand = "cancel";
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly Action? _lowerPriority;
    private readonly Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory, CancellationToken, Task<LoadedDiarizer>>
    _loadEngine;
    private readonly TimeProvider _timeProvider;
    private readonly IReadOnlyList<ModelSpec> _models;
    /// <summary>
    /// Guards _finalWritten and serialises writes, so lines from progress callbacks and from the
    /// main flow never interleave on stdout.
    /// </summary>
    private readonly object _writeGate = new();
    /// <summary>
    /// Set by the first final line; from then on Write discards every message, so a late progress
    /// line cannot follow the outcome.
    /// </summary>
    private bool _finalWritten;

    /// <param name="lowerPriority">
    /// Снижение приоритета процесса: исполнитель — собственный процесс, и оно не выборочно, а на
    /// весь процесс.
    /// </param>
    /// <param name="loadEngine">Подмена загрузки движков; по умолчанию — Sherpa.</param>
    /// <param name="models">Модели разметки, чьи файлы проверяются перед загрузкой; по умолчанию — каталог.</param>
    public DiarizationWorkerHost(
        TextReader input,
        TextWriter output,
        ILoggerFactory loggerFactory,
        Action? lowerPriority = null,
        Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory, CancellationToken,
            Task<LoadedDiarizer>>?
            loadEngine = null,
        TimeProvider? timeProvider = null,
        IReadOnlyList<ModelSpec>? models = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _input = input;
        _output = output;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<DiarizationWorkerHost>();
        _lowerPriority = lowerPriority;
        // Null arguments fall back to the Sherpa loader, the system clock and the catalog's
        // diarization models.
        _loadEngine = loadEngine ?? DiarizationStep.LoadSherpaAsync;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _models = models ?? ModelCatalog.RequiredForDiarization;
    }

    /// <summary>
    /// Ведёт прогон сессии разметки. Отмена — через <paramref name="cancellationToken" /> или строку
    /// <c>cancel</c> в stdin; возвращает код выхода, с которым исполнитель затем завершается.
    /// </summary>
    public async Task<DiarizationWorkerExit> RunAsync(
        IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);
        // On a parse failure the failed line is written before any WorkerStarted line, so the
        // parent can see a failure with no start; a null error text is replaced by a generic
        // message.
        var request = DiarizationWorkerRequest.Parse(args, out var parseError);
        if (request is null)
        {
            return Fail(DiarizationWorkerError.BadArguments, parseError ?? "Неверные аргументы.");
        }

        Write(new WorkerStarted(Environment.ProcessId, request.SessionId));
        // Linked so that either the caller's token or the stdin reader can cancel the run; it is
        // disposed when RunAsync returns, which is why Cancel tolerates ObjectDisposedException.
        using var cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited: the reader runs alongside the job, and its own handlers absorb its errors.
        _ = ReadCommandsAsync(cancellation);
        try
        {
            return await RunSessionAsync(request, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter counts only cancellation seen on the linked source as an interruption; an
            // OperationCanceledException from elsewhere falls to the Unexpected branch below.
            return Interrupted(nativeAbandoned: false);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Исполнитель разметки: непредвиденное исключение");
            // Only the exception type name reaches the parent; the full exception goes to the log.
            return Fail(
            DiarizationWorkerError.Unexpected, "Непредвиденная ошибка: " + error.GetType().Name + ".");
        }
    }

    private async Task<DiarizationWorkerExit> RunSessionAsync(
        DiarizationWorkerRequest request, CancellationToken token)
    {
        SessionStore store;
        try
        {
            // With CreateIfMissing and AllowMigration off, the worker neither creates nor migrates
            // a store, and an open failure becomes a store-error exit through FailStore.
            store = await SessionStore.OpenAsync(
                new SessionStoreOptions
                {
                    RootDirectory = request.StoreRoot,
                    CreateIfMissing = false,
                    AllowMigration = false
                },
                TimeProvider.System, _loggerFactory, token).ConfigureAwait(false);
        }
        catch (SessionStoreException error)
        {
            return FailStore(error);
        }

        // The store is disposed after the run whatever the outcome, including store errors thrown
        // mid-run that are mapped in the catch below.
        await using (store.ConfigureAwait(false))
        {
            try
            {
                return await RunWithStoreAsync(store, request, token).ConfigureAwait(false);
            }
            catch (SessionStoreException error)
            {
                return FailStore(error);
            }
        }
    }

    private async Task<DiarizationWorkerExit> RunWithStoreAsync(
        SessionStore store, DiarizationWorkerRequest request, CancellationToken token)
    {
        var session = await store.GetSessionAsync(request.SessionId, false, token).ConfigureAwait(false);
        if (session is null)
        {
            return Fail(
            DiarizationWorkerError.SessionNotFound,
            "Сессия #" + request.SessionId + " не найдена.");
        }

        // Precedence: "Loopback or Both" is one pattern, then && adds the state test, so this is
        // true when the loopback side is requested and its diarization is both Running and
        // IsRunningNow.
        var remote = request.Channel is DiarizationChannelTarget.Loopback
                     or DiarizationChannelTarget.Both &&
                     session.Diarization is
                     { State: DiarizationState.Running, IsRunningNow: true };
        // The same test for the microphone side; either collision returns DiarizationInProgress
        // before any model is touched.
        if (remote || request.Channel is DiarizationChannelTarget.Microphone
                           or DiarizationChannelTarget.Both &&
            session.MicDiarizationState is
                    { State: DiarizationState.Running, IsRunningNow: true })
        {
            return Fail(
            DiarizationWorkerError.DiarizationInProgress,
            "Разметку сессии #" + request.SessionId + " уже ведёт другой процесс.");
        }

        // These flags also go into every DiarizationJob built below.
        var hasRemote = session.Utterances.Any(
        utterance => utterance.Channel is AudioChannelKind.Loopback);
        var hasMic = session.Utterances.Any(
        utterance => utterance.Channel is AudioChannelKind.Microphone);
        // Example: a Microphone target on a session with only loopback utterances gives false, so
        // verification is skipped and models stays null; Loopback takes the default arm.
        var needModels = request.Channel switch
        {
            DiarizationChannelTarget.Microphone => hasMic,
            DiarizationChannelTarget.Both => hasMic || hasRemote,
            _ => hasRemote
        };
        VerifiedModelSet? models = null;
        if (needModels)
        {
            var verification = await new ModelVerifier()
                                     .VerifyAsync(
                                     request.ModelsRoot, _models, token)
                                     .ConfigureAwait(false);
            if (!verification.IsOk)
            {
                // Any Corrupted result makes the whole failure ModelsCorrupted, otherwise
                // ModelsUnavailable; the verifier's user message is sent in both cases.
                return Fail(
                verification.Results.Any(
                result => result.Status is ModelCheckStatus.Corrupted)
                ? DiarizationWorkerError.ModelsCorrupted
                : DiarizationWorkerError.ModelsUnavailable,
                verification.ToUserMessage());
            }

            // Runs only after verification because it inspects the verified model set; a non-null
            // text becomes a ModelPathEncoding failure.
            var encodingProblem = DiarizationPlan.EncodingProblem(verification.Models);
            if (encodingProblem is not null)
            {
                return Fail(DiarizationWorkerError.ModelPathEncoding, encodingProblem);
            }

            models = verification.Models;
        }

        var settings = new DiarizationSettings(
            false, request.Threshold, request.Speakers, request.Threads, request.SpeakerNames);
        // The loader given to the step wraps _loadEngine, so each engine the step loads itself
        // also emits WorkerEngineLoaded with the thread count from its options.
        var step = new DiarizationStep(
            _loggerFactory, _lowerPriority, async (verified, options, factory, cancellation) =>
            {
                var loaded = await _loadEngine(verified, options, factory, cancellation)
                                   .ConfigureAwait(false);
                Write(new WorkerEngineLoaded(loaded.LoadDuration, options.Threads));
                return loaded;
            });

        // With both channels, the microphone pass runs first and the loopback pass second, on one
        // engine loaded here; only the loopback outcome decides the exit.
        if (request.Channel is DiarizationChannelTarget.Both)
        {
            LoadedDiarizer? sharedEngine = null;
            // True when the shared engine must not be disposed; the finally block then skips
            // disposal.
            var abandonEngine = false;
            try
            {
                if (needModels)
                {
                    sharedEngine = await _loadEngine(
                                       models!, settings.EngineOptions(), _loggerFactory, token)
                                       .ConfigureAwait(false);
                    // Written by hand because this load bypasses the step's wrapping loader; when
                    // no thread count was requested, the line reports 2.
                    Write(
                    new WorkerEngineLoaded(
                    sharedEngine.LoadDuration, settings.Threads.GetValueOrDefault(2)));
                }

                // The microphone pass gets false for overlap scanning, whereas the loopback pass
                // gets request.ScanOverlaps.
                var micOutcome = await step.RunAsync(
                                     new DiarizationJob(
                                     store, request.SessionId, null, hasRemote, false,
                                     AudioChannelKind.Microphone, hasMic),
                                     sharedEngine, models, settings.EngineOptions(),
                                     settings.RunOptions(null, AudioChannelKind.Microphone),
                                     new ProgressRelay(this), token).ConfigureAwait(false);
                // An interruption here stops before the loopback pass and carries the step's
                // abandonment flag into both the finally block and the exit.
                if (micOutcome.Interrupted)
                {
                    abandonEngine = micOutcome.EngineAbandoned;
                    return Interrupted(abandonEngine);
                }

                // A microphone failure is only logged; the loopback pass still runs, and only its
                // outcome is reported.
                if (micOutcome.Failure is not null)
                {
                    _logger.LogWarning(
                    micOutcome.Failure,
                    "Разметка канала микрофона сессии #{SessionId} не удалась, переход к "
                    + "собеседникам (EC-719, TC-1207)", request.SessionId);
                }

                var remoteOutcome = await step.RunAsync(
                                        new DiarizationJob(
                                        store, request.SessionId, null, hasRemote,
                                        request.ScanOverlaps,
                                        AudioChannelKind.Loopback, hasMic),
                                        sharedEngine, models, settings.EngineOptions(),
                                        settings.RunOptions(null, AudioChannelKind.Loopback),
                                        new ProgressRelay(this), token).ConfigureAwait(false);
                // An interrupted loopback pass only records abandonment here; Report then turns
                // the outcome into the interrupted exit.
                if (remoteOutcome.Interrupted)
                {
                    abandonEngine = remoteOutcome.EngineAbandoned;
                }

                return Report(remoteOutcome);
            }
            catch (OperationCanceledException)
            {
                // Cancellation escaping either pass treats the shared engine as abandoned: it is
                // not disposed, and the exit reports nativeAbandoned as true.
                abandonEngine = true;
                return Interrupted(true);
            }
            finally
            {
                // Disposes the engine first, then the embedder if there is one; any exception is
                // swallowed so the exit already chosen stands.
                if (!abandonEngine && sharedEngine is not null)
                {
                    try
                    {
                        await sharedEngine.Engine.DisposeAsync().ConfigureAwait(false);
                        if (sharedEngine.Embedder is not null)
                        {
                            await sharedEngine.Embedder.DisposeAsync().ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // Сбой освобождения движка не заменяет причину выхода.
                    }
                }
            }
        }

        // Both returned above, so any target other than Microphone means Loopback here.
        var channel = request.Channel is DiarizationChannelTarget.Microphone
                      ? AudioChannelKind.Microphone
                      : AudioChannelKind.Loopback;
        // This overload takes no shared engine, so the step loads its own through the wrapping
        // loader built above when it needs one.
        var outcome = await step.RunAsync(
                          new DiarizationJob(
                          store, request.SessionId, null, hasRemote, request.ScanOverlaps,
                          channel, hasMic),
                          models, settings.EngineOptions(), settings.RunOptions(null, channel),
                          new ProgressRelay(this), token).ConfigureAwait(false);
        return Report(outcome);
    }

    /// <summary>
    /// Checked in order: interruption, then failure, then the overlap scan, then the diarization
    /// result.
    /// </summary>
    private DiarizationWorkerExit Report(DiarizationStepOutcome outcome)
    {
        if (outcome.Interrupted)
        {
            return Interrupted(outcome.EngineAbandoned);
        }

        if (outcome.Failure is not null)
        {
            // Arm order matters: the coded DiarizationException arms must precede the plain
            // DiarizationException arm, which would otherwise report them as EngineFailed.
            return outcome.Failure switch
            {
                ModelPathEncodingException error
            => Fail(DiarizationWorkerError.ModelPathEncoding, error.Message),
                DiarizationException { Code: DiarizationErrorCode.AudioMissing } error
            => Fail(DiarizationWorkerError.AudioMissing, error.Message),
                DiarizationException { Code: DiarizationErrorCode.AudioUnreadable } error
            => Fail(DiarizationWorkerError.AudioUnreadable, error.Message),
                DiarizationException error
            => Fail(DiarizationWorkerError.EngineFailed, error.Message),
                SpeechEngineException error
            => Fail(
                DiarizationWorkerError.EngineFailed,
                "Не удалось загрузить движок разметки: " + error.Message),
                SessionStoreException error => FailStore(error),
                var error => Fail(
                DiarizationWorkerError.Unexpected,
                "Непредвиденная ошибка: " + error.GetType().Name + ".")
            };
        }

        // A non-null Scan means the run only rescanned overlaps, so the scan is reported instead
        // of Result.
        return outcome.Scan is { } scan
                   ? FinishedScan(scan)
                   : Finished(outcome.Result);
    }

    private DiarizationWorkerExit Finished(DiarizationResult result)
    {
        Write(
        new WorkerFinished(
        result.State, result.Reason, result.Speakers, result.Assigned, result.Kept,
        result.Unassigned, result.Input, result.Processing, result.AudioErased,
        result.Source, result.Names, result.OverlapRecount),
        true);
        // Exit code 0, with no native engine abandoned.
        return new DiarizationWorkerExit(0, false);
    }

    /// <summary>Очистка перекрытий: вывод одного входа, результата разметки нет.</summary>
    private DiarizationWorkerExit FinishedScan(OverlapScanResult scan)
    {
        // Speaker counts and input time are zero; only the processing time and the number of
        // overlaps found carry data.
        Write(
        new WorkerFinished(
        DiarizationState.Completed, DiarizationReason.None, 0, 0, 0, 0, TimeSpan.Zero,
        scan.Processing, false, DiarizationSource.StoredAudio, null,
        new OverlapRecount(scan.Found, 0, 0, 0, 0)),
        true);
        return new DiarizationWorkerExit(0, false);
    }

    private DiarizationWorkerExit Interrupted(bool nativeAbandoned)
    {
        Write(new WorkerInterrupted(), true);
        // An interruption always exits with 11; nativeAbandoned tells the caller whether a native
        // engine was left undisposed.
        return new DiarizationWorkerExit(11, nativeAbandoned);
    }

    private DiarizationWorkerExit FailStore(SessionStoreException error)
    {
        // Both in-progress store codes collapse into DiarizationInProgress, and any unlisted code
        // becomes StoreUnavailable.
        var code = error.Code switch
        {
            StoreErrorCode.SessionNotFound => DiarizationWorkerError.SessionNotFound,
            StoreErrorCode.SessionInUse => DiarizationWorkerError.SessionInUse,
            StoreErrorCode.DiarizationInProgress or StoreErrorCode.OverlapProcessingInProgress
            => DiarizationWorkerError.DiarizationInProgress,
            _ => DiarizationWorkerError.StoreUnavailable
        };
        return Fail(code, error.Message);
    }

    private DiarizationWorkerExit Fail(DiarizationWorkerError error, string message)
    {
        Write(new WorkerFailed(error, message), true);
        // The exit code is looked up from the error through DiarizationWorkerExitCodes.
        return new DiarizationWorkerExit(DiarizationWorkerExitCodes.For(error), false);
    }

    /// <summary>
    /// Строка протокола в stdout пишется целиком под замком, и после финальной строки
    /// новые не пишутся. Закрытый родителем stdout штатно игнорируется.
    /// </summary>
    private void Write(DiarizationWorkerMessage message, bool final = false)
    {
        // Serialised outside the lock, so the lock covers only the check and the I/O.
        var line = DiarizationWorkerMessage.Serialize(message);
        lock (_writeGate)
        {
            // After a final line, every later message is dropped, final or not.
            if (_finalWritten)
            {
                return;
            }

            // Set before the write, so a final line whose write fails with IOException still
            // blocks every later line.
            _finalWritten = final;
            try
            {
                // Each message is one line ending in "\n" whatever the platform newline, and it is
                // flushed at once so the parent sees it without waiting for a buffer.
                _output.Write(line + "\n");
                _output.Flush();
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
                // Only the exception type is logged; the line is lost, but the run goes on.
                _logger.LogWarning(
                "Строка протокола не записана в stdout ({ErrorType})", error.GetType().Name);
            }
        }
    }

    /// <summary>Фоновая задача команд родителя; конец входного потока отменяет прогон.</summary>
    private async Task ReadCommandsAsync(CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            while (true)
            {
                // Reading is bound to the run's token, so a cancellation from either side ends
                // this loop through OperationCanceledException.
                var line = await _input.ReadLineAsync(token).ConfigureAwait(false);
                // Null means end of input, which is taken to mean the parent has gone away.
                if (line is null)
                {
                    _logger.LogInformation("stdin закрыт: родителя нет, прогон отменяется");
                    Cancel(cancellation);
                    return;
                }

                if (string.Equals(line.Trim(), CancelCommand, StringComparison.Ordinal))
                {
                    _logger.LogInformation("Получена команда cancel");
                    Cancel(cancellation);
                    return;
                }

                // Unknown lines are logged by length only, not by content, and reading continues.
                _logger.LogWarning(
                "Неизвестная команда stdin пропущена ({Length} знаков)", line.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // Прогон завершился; задача больше не нужна.
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException
                                               or InvalidOperationException)
        {
            // Сбой чтения stdin равнозначен потере родителя: прогон завершается сам.
            _logger.LogWarning(
            "Чтение stdin прервано ({ErrorType}): прогон отменяется", error.GetType().Name);
            // A read failure cancels the run just as end of input does.
            Cancel(cancellation);
        }
    }

    private static void Cancel(CancellationTokenSource cancellation)
    {
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Прогон завершился и источник освобождён раньше отмены.
        }
    }

    /// <summary>
    /// Minimum gap between two progress lines of the same phase.
    /// </summary>
    internal static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Ограничение частоты строк стадий (M4.6 T6): первая строка стадии — всегда, затем — не чаще
    /// <see cref="ProgressInterval" />; счётчики пишутся только для стадии эмбеддингов.
    /// </summary>
    private sealed class ProgressRelay(DiarizationWorkerHost host) : IProgress<DiarizationProgress>
    {
        private readonly object _gate = new();
        /// <summary>
        /// Last phase written; it is null before the first report, so the first report always
        /// passes.
        /// </summary>
        private DiarizationPhase? _phase;
        /// <summary>
        /// Timestamp of the last written line, taken from the host's TimeProvider.
        /// </summary>
        private long _lastWrite;

        public void Report(DiarizationProgress value)
        {
            // Any exception from throttling or writing is caught and logged, so a progress failure
            // cannot fail the step.
            try
            {
                lock (_gate)
                {
                    var now = host._timeProvider.GetTimestamp();
                    // Example: Embeddings at 0 ms is written, at 100 ms dropped, at 300 ms
                    // written; a different phase at 310 ms is written at once because the phase
                    // test fails.
                    if (_phase == value.Phase && host._timeProvider.GetElapsedTime(
                        _lastWrite, now) < ProgressInterval)
                    {
                        return;
                    }

                    // Updated inside the gate; the write itself happens after leaving it, and
                    // host.Write takes its own lock.
                    _phase = value.Phase;
                    _lastWrite = now;
                }

                // Processed and Total are sent only for Embeddings; other phases report 0 and 0.
                var counted = value.Phase is DiarizationPhase.Embeddings;
                host.Write(
                new WorkerProgress(
                value.Phase, counted ? value.Processed : 0, counted ? value.Total : 0));
            }
            catch (Exception error)
            {
                // Приём прогресса успешного прогона не должен его сорвать.
                host._logger.LogWarning(
                "Прогресс разметки не записан ({ErrorType})", error.GetType().Name);
            }
        }
    }
}
