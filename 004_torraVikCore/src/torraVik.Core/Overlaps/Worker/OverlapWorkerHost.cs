/*
 * Runs one overlap-processing session as a child process and reports every step as one serialized
 * protocol line on the output writer. It parses the arguments, opens the existing session store,
 * checks the session and the models, loads the engines, processes the moments and releases the
 * engines. Cancellation comes either from the caller's token or from the input reader: a "cancel"
 * line, end of stream or a read error. Each path ends by attempting one terminal line, and the
 * writer lock plus _finalWritten drop anything written after it. The result is an
 * OverlapWorkerExit with an exit code and a flag telling whether engine disposal was abandoned.
 */
using Microsoft.Extensions.Logging;
using torraVik.Core.Models;
using torraVik.Core.Speech;
using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps.Worker;

/// <summary>
/// Исполнитель обработки спорных моментов в дочернем процессе: stdin - команда отмены, stdout -
/// протокол <see cref="OverlapWorkerMessage"/>, исход - код выхода. Человекочитаемое сообщение об
/// ошибке уходит строкой <see cref="OverlapWorkerFailed"/> до выхода. Один экземпляр на одну сессию обработки.
/// </summary>
public sealed class OverlapWorkerHost
{
    /// <summary>Сколько ждать освобождения движков обработки.</summary>
    internal static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Команда отмены обработки в stdin.</summary>
    private const string CancelCommand = "cancel";

    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional hook, invoked once after the models pass verification and before the engines load.
    /// </summary>
    private readonly Action? _lowerPriority;
    /// <summary>
    /// Loads the engines from the verified model paths; the public constructor may replace it,
    /// otherwise it calls OverlapEngines.LoadAsync.
    /// </summary>
    private readonly Func<OverlapEnginesRequest, CancellationToken, Task<OverlapEngines>> _loadEngines;
    /// <summary>
    /// Used only for the disposal timeout; opening the store uses TimeProvider.System regardless.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional overrides for opening the store, verifying the models and opening audio; null means
    /// the defaults.
    /// </summary>
    private readonly OverlapHostSeams? _seams;
    /// <summary>
    /// Serializes all writes, since processor callbacks, the stdin reader's cancellation path and
    /// the main flow can all write.
    /// </summary>
    private readonly object _writeGate = new();

    /// <summary>После терминальной строки протокола stdout закрыт: более поздняя запись игнорируется.</summary>
    private bool _finalWritten;

    /// <summary>Движки не освободились за отведённое время: нативный вызов брошен.</summary>
    private bool _nativeAbandoned;

    /// <summary>
    /// Public entry without seams; it forwards to the internal constructor with seams set to null.
    /// </summary>
    public OverlapWorkerHost(TextReader input, TextWriter output, ILoggerFactory loggerFactory,
        Action? lowerPriority = null,
        Func<OverlapEnginesRequest, CancellationToken, Task<OverlapEngines>>? loadEngines = null,
        TimeProvider? time = null)
        : this(input, output, loggerFactory, lowerPriority, loadEngines, time, seams: null)
    {
    }

    internal OverlapWorkerHost(TextReader input, TextWriter output, ILoggerFactory loggerFactory,
        Action? lowerPriority,
        Func<OverlapEnginesRequest, CancellationToken, Task<OverlapEngines>>? loadEngines,
        TimeProvider? time, OverlapHostSeams? seams)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _input = input;
        _output = output;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<OverlapWorkerHost>();
        _lowerPriority = lowerPriority;
        // The default loader passes the loggerFactory captured here, not the field, into
        // OverlapEngines.LoadAsync.
        _loadEngines = loadEngines ?? ((request, token) => OverlapEngines.LoadAsync(request.Transcription,
            request.Embedding, request.Separation, request.Options, loggerFactory, token));
        _time = time ?? TimeProvider.System;
        _seams = seams;
    }

    /// <summary>Запускает обработку: аргументы - в протокол, stdin - команда отмены, выход - код статуса.</summary>
    public async Task<OverlapWorkerExit> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);
        // On a parse failure no Started line is written, so the terminal Failed line with
        // BadArguments is the only output.
        var request = OverlapWorkerRequest.Parse(args, out var parseError);
        if (request is null)
        {
            return Fail(OverlapWorkerError.BadArguments, parseError ?? "Неверные аргументы.");
        }

        // The moment count is the number of requested ids; 0 means an empty list, which is later
        // passed to the processor as null.
        Write(new OverlapWorkerStarted(Environment.ProcessId, request.SessionId, request.MomentIds.Count));

        // A linked source lets both the caller's token and the stdin reader cancel the same run.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The reader is not awaited; it ends by itself on cancellation or end of input, and Cancel
        // tolerates the source being disposed after RunAsync returns.
        _ = ReadCommandsAsync(cancellation);
        try
        {
            return await RunSessionAsync(request, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return Interrupted(nativeAbandoned: false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Исполнитель обработки: непредвиденное исключение");
            return Fail(OverlapWorkerError.Unexpected, $"Непредвиденная ошибка: {e.GetType().Name}.");
        }
    }

    private async Task<OverlapWorkerExit> RunSessionAsync(OverlapWorkerRequest request, CancellationToken token)
    {
        // Хранилище открывается без создания и без миграций; его отказы отвечаются до загрузки моделей.
        SessionStore store;
        try
        {
            // The store is opened with CreateIfMissing and AllowMigration both false, so a missing
            // or outdated store fails here before any model is loaded.
            store = await SessionStore.OpenAsync(new SessionStoreOptions
            {
                RootDirectory = request.StoreRoot,
                CreateIfMissing = false,
                AllowMigration = false
            }, TimeProvider.System, _loggerFactory, _seams?.StoreOverrides ?? new StoreOpenOverrides(), token)
                .ConfigureAwait(false);
        }
        catch (SessionStoreException sse)
        {
            return FailStore(sse);
        }

        // The store is disposed after the run, whether the run returned an exit, failed through a
        // store error or threw.
        await using (store.ConfigureAwait(false))
        {
            try
            {
                return await RunWithStoreAsync(store, request, token).ConfigureAwait(false);
            }
            catch (SessionStoreException sse)
            {
                return FailStore(sse);
            }
        }
    }

    private async Task<OverlapWorkerExit> RunWithStoreAsync(SessionStore store, OverlapWorkerRequest request,
        CancellationToken token)
    {
        // Events are not loaded, because only the session's existence and its diarization state
        // are needed here.
        var stored = await store.GetSessionAsync(request.SessionId, includeEvents: false, token)
            .ConfigureAwait(false);
        if (stored is null)
        {
            return Fail(OverlapWorkerError.SessionNotFound, $"Сессия #{request.SessionId} не найдена.");
        }

        // Разметку сессии сейчас ведёт другой процесс - обработку не начинаем.
        var diarization = stored.Diarization;
        // Both the Running state and IsRunningNow must hold; a session that is stored as Running
        // but is not running now does not block processing.
        if (diarization is not null &&
            diarization.State == DiarizationState.Running && diarization.IsRunningNow)
        {
            return Fail(OverlapWorkerError.DiarizationInProgress,
                $"Разметку сессии #{request.SessionId} уже ведёт другой процесс.");
        }

        // Повреждённые и недоступные модели различаются кодом выхода.
        var verify = _seams?.VerifyModels ?? OverlapModelCheck.VerifyAsync;
        var models = await verify(request.ModelsRoot, token).ConfigureAwait(false);
        if (!models.IsOk)
        {
            // A failed check maps to ModelsCorrupted when the result reports corruption and to
            // ModelsUnavailable otherwise.
            return Fail(models.IsCorrupted ? OverlapWorkerError.ModelsCorrupted :
                OverlapWorkerError.ModelsUnavailable, models.Describe());
        }

        // Обработка идёт с пониженным приоритетом.
        _lowerPriority?.Invoke();

        // Threads come from the request; a missing value falls back to DefaultThreads.
        var options = new OverlapProcessingOptions
        {
            Threads = request.Threads ?? OverlapProcessingOptions.DefaultThreads
        };
        OverlapEngines engines;
        try
        {
            engines = await _loadEngines(
                new OverlapEnginesRequest(models.Transcription, models.Embedding, models.Separation, options),
                token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation during the load needs no disposal, because no engines exist yet.
            return Interrupted(nativeAbandoned: false);
        }
        catch (ModelIntegrityException e)
        {
            return Fail(OverlapWorkerError.ModelsCorrupted, e.Message);
        }
        catch (ModelPathEncodingException e)
        {
            return Fail(OverlapWorkerError.ModelsUnavailable, e.Message);
        }
        catch (OnnxRuntimeMismatchException e)
        {
            return Fail(OverlapWorkerError.RuntimeMismatch, e.Message);
        }
        catch (SpeechEngineException e)
        {
            // An engine error that reports running out of memory gets its own code, so the parent
            // can tell it from other load failures.
            return Fail(e.IsOutOfMemory ? OverlapWorkerError.OutOfMemory : OverlapWorkerError.EngineLoadFailed,
                $"Не удалось загрузить движки обработки: {e.Message}");
        }

        Pending pending;
        try
        {
            // The runtime version is known only when the separator is an OnnxVoiceSeparator; for
            // any other separator the line carries "unknown".
            Write(new OverlapWorkerModelsLoaded(engines.LoadDuration, options.Threads,
                (engines.Separator as OnnxVoiceSeparator)?.RuntimeVersion ?? "unknown"));
            pending = await ProcessAsync(store, request, engines, token).ConfigureAwait(false);
        }
        finally
        {
            // Disposal runs in finally, so it also happens when processing throws; the result goes
            // into a field, so an Interrupted or Fail exit produced later by RunAsync still
            // reports an abandoned native call.
            _nativeAbandoned = !await DisposeEnginesAsync(engines).ConfigureAwait(false);
        }

        if (_nativeAbandoned)
        {
            _logger.LogWarning("Нативный вызов обработки брошен: выход без нативных деструкторов");
        }

        // The terminal line is written only after disposal has finished or timed out, so the
        // parent sees it after the engines are released or given up.
        Write(pending.Message, final: true);
        return new OverlapWorkerExit(pending.Code, _nativeAbandoned);
    }

    /// <summary>
    /// Unlike Fail, this writes nothing; the message and code wait in a Pending until the engines
    /// are disposed.
    /// </summary>
    private static Pending Failed(OverlapWorkerError error, string message) =>
        new(new OverlapWorkerFailed(error, message), OverlapWorkerExitCodes.For(error));

    private async Task<Pending> ProcessAsync(SessionStore store, OverlapWorkerRequest request,
        OverlapEngines engines, CancellationToken token)
    {
        // Both callbacks write progress lines through Write, so any line produced after the
        // terminal one is dropped.
        var processor = new OverlapProcessor(engines, _loggerFactory, _seams?.OpenAudio, rules: null)
        {
            CentroidsReady = (speakers, duration) => Write(new OverlapWorkerCentroids(speakers, duration)),
            MomentFinished = result => Write(new OverlapWorkerMomentFinished(result.MomentId, result.State,
                result.Failure, result.AutoMoved, result.KeptUserEdit, result.Audio, result.Processing))
        };
        OverlapBatchResult result;
        try
        {
            // The relay turns the processor's progress reports into MomentStarted lines.
            var relay = new MomentRelay(this);
            result = await processor.ProcessStoredAsync(store, request.SessionId,
                    request.MomentIds.Count == 0 ? null : request.MomentIds,
                    new OverlapRunOptions { Automatic = request.Automatic }, relay, token)
                .ConfigureAwait(false);
        }
        catch (SessionStoreException e)
        {
            return Failed(StoreError(e), e.Message);
        }

        // The batch outcome picks the terminal message and the exit code. For example, 5 moments
        // with 1 failed and 2 auto-moved give Finished(5, 1, 2, …) with code 0. Any outcome not
        // listed maps to StoreUnavailable.
        return result.Outcome switch
        {
            OverlapBatchOutcome.Completed => new Pending(new OverlapWorkerFinished(result.Moments.Count,
                result.Moments.Count(item => item.State == OverlapMomentState.Failed),
                result.Moments.Count(item => item.AutoMoved), result.Processing), 0),
            OverlapBatchOutcome.Interrupted => new Pending(new OverlapWorkerInterrupted(),
                OverlapWorkerExitCodes.Interrupted),
            OverlapBatchOutcome.OutOfMemory => Failed(OverlapWorkerError.OutOfMemory,
                "Не хватило памяти для обработки спорных моментов."),
            OverlapBatchOutcome.SessionGone => Failed(OverlapWorkerError.SessionNotFound,
                $"Сессия #{request.SessionId} удалена во время обработки."),
            _ => Failed(OverlapWorkerError.StoreUnavailable,
                "Хранилище отказало во время обработки: результат момента не записан.")
        };
    }

    /// <summary>Освобождает движки на фоновом потоке с таймаутом; false - освобождение не уложилось в срок.</summary>
    private async Task<bool> DisposeEnginesAsync(OverlapEngines engines)
    {
        try
        {
            // Task.Run keeps a blocking synchronous part of DisposeAsync off the caller. WaitAsync
            // stops waiting after DisposeTimeout on _time but does not cancel the disposal itself.
            await Task.Run(() => engines.DisposeAsync().AsTask(), CancellationToken.None)
                .WaitAsync(DisposeTimeout, _time, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            // Освобождение продолжается в фоне.
            _logger.LogWarning("Движки обработки не освободились за {Seconds} с", DisposeTimeout.TotalSeconds);
            // A timeout means the native release is still running, so the caller marks the native
            // call as abandoned.
            return false;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Освобождение движков обработки закончилось ошибкой");
            // A disposal that threw has still ended, so it is not treated as abandoned.
            return true;
        }
    }

    private OverlapWorkerExit Interrupted(bool nativeAbandoned)
    {
        Write(new OverlapWorkerInterrupted(), final: true);
        // The flag is set when either the caller reports an abandoned release or an earlier
        // disposal already recorded one.
        return new OverlapWorkerExit(OverlapWorkerExitCodes.Interrupted, nativeAbandoned || _nativeAbandoned);
    }

    private OverlapWorkerExit FailStore(SessionStoreException error) =>
        Fail(StoreError(error), error.Message);

    /// <summary>
    /// Translates store error codes into worker errors; for example, SessionInUse and
    /// OverlapProcessingInProgress both become OverlapProcessingInProgress, and any unlisted code
    /// becomes StoreUnavailable.
    /// </summary>
    private static OverlapWorkerError StoreError(SessionStoreException error) => error.Code switch
    {
        StoreErrorCode.SessionNotFound => OverlapWorkerError.SessionNotFound,
        StoreErrorCode.SessionInUse or StoreErrorCode.OverlapProcessingInProgress =>
            OverlapWorkerError.OverlapProcessingInProgress,
        StoreErrorCode.DiarizationInProgress => OverlapWorkerError.DiarizationInProgress,
        StoreErrorCode.OverlapNotFound or StoreErrorCode.OverlapInvalidState or
            StoreErrorCode.OverlapAudioUnavailable => OverlapWorkerError.AudioUnavailable,
        _ => OverlapWorkerError.StoreUnavailable
    };

    private OverlapWorkerExit Fail(OverlapWorkerError error, string message)
    {
        // Written as terminal at once, so it is ignored when a terminal line has already gone out.
        Write(new OverlapWorkerFailed(error, message), final: true);
        return new OverlapWorkerExit(OverlapWorkerExitCodes.For(error), _nativeAbandoned);
    }

    /// <summary>Строка протокола в stdout: сериализация общая с разбором вкладки, запись блокируется, а после терминальной (final: true) второй записи никогда не происходит.</summary>
    private void Write(OverlapWorkerMessage message, bool final = false)
    {
        // Serialization happens outside the lock, so only the output writer is held under it.
        var line = OverlapWorkerMessage.Serialize(message);
        lock (_writeGate)
        {
            if (_finalWritten)
            {
                return;
            }

            // The flag is set before the write is attempted, so a failed terminal write still
            // blocks any later lines.
            _finalWritten = final;
            try
            {
                // An explicit "\n" ends each line instead of the writer's platform NewLine, and
                // Flush sends every line to the parent immediately.
                _output.Write(line + "\n");
                _output.Flush();
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                _logger.LogWarning("Строка протокола не записана в stdout ({ErrorType})", e.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Читает stdin: строка "cancel" отменяет обработку, EOF (родитель закрыл канал) тоже - обработка не
    /// может продолжаться без тех, кто её показывает.
    /// </summary>
    private async Task ReadCommandsAsync(CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            while (true)
            {
                var line = await _input.ReadLineAsync(token).ConfigureAwait(false);
                // A null line means the input stream ended, which cancels the run the same way as
                // the command.
                if (line is null)
                {
                    _logger.LogInformation("stdin закрыт: родителя нет, обработка отменяется");
                    Cancel(cancellation);
                    return;
                }

                // Surrounding whitespace is ignored but the case is not: " cancel " cancels, while
                // "Cancel" is logged as unknown.
                if (string.Equals(line.Trim(), CancelCommand, StringComparison.Ordinal))
                {
                    _logger.LogInformation("Получена команда cancel");
                    Cancel(cancellation);
                    return;
                }

                // Only the length of an unknown command is logged, not its text.
                _logger.LogWarning("Неизвестная команда stdin пропущена ({Length} знаков)", line.Length);
            }
        }
        catch (OperationCanceledException)
        {
            // Обработка закончилась раньше команды.
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogWarning("Чтение stdin прервано ({ErrorType}): обработка отменяется", e.GetType().Name);
            // A broken or closed input stream cancels the run, just as end of input does.
            Cancel(cancellation);
        }
    }

    /// <summary>
    /// Swallows ObjectDisposedException because the reader may call this after RunAsync has
    /// disposed the linked source.
    /// </summary>
    private static void Cancel(CancellationTokenSource cancellation)
    {
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Pairs a terminal message with its exit code until the engines are disposed and the message
    /// can be written.
    /// </summary>
    private sealed record Pending(OverlapWorkerMessage Message, int Code);

    /// <summary>
    /// Forwards only Moment-phase reports that carry a moment id; other phases and reports without
    /// an id write nothing.
    /// </summary>
    private sealed class MomentRelay(OverlapWorkerHost host) : IProgress<OverlapProgress>
    {
        public void Report(OverlapProgress value)
        {
            if (value.Phase == OverlapPhase.Moment && value.MomentId is { } momentId)
            {
                host.Write(new OverlapWorkerMomentStarted(momentId));
            }
        }
    }
}
