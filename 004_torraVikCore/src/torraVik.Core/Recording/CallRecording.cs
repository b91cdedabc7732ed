/*
 * Runs one call recording end to end. CreateAsync opens the store session, the transcript files
 * and the diarization work-audio writers, then builds a TranscriptionSession whose pipeline points
 * at them. StartAsync first handles the startup warnings, then starts PumpAsync, which passes each
 * session event through HandleAsync to the store, the files and the observers, and then starts the
 * session itself. CompleteAsync runs once: it waits for the pump and the session, closes the work
 * audio, writes the session summary to the store and returns a RecordingOutcome. _gate guards the
 * observer list and the _pump and _complete tasks, and the utterance counters are updated with
 * Interlocked.
 */
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Output;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Core.Recording;

/// <summary>
/// Один прогон записи звонка: сессия транскрибации на источниках звука, запись её событий в
/// хранилище (с сохранённым звуком и рабочим звуком для разметки собеседников) и в файлы
/// транскрипта, уведомления наблюдателям. Разметка собеседников после звонка — дело вызывающего
/// (по <see cref="RecordingOutcome.CanDiarize"/>).
/// </summary>
public sealed class CallRecording : IAsyncDisposable
{
    /// <summary>Через сколько сохранение итога считается долгим.</summary>
    public static readonly TimeSpan SlowSaveAfter = TimeSpan.FromSeconds(3);

    private readonly CallRecordingOptions _options;
    private readonly TranscriptionSession _session;
    private readonly SessionRecorder? _recorder;
    private readonly SessionOutput? _output;
    private readonly CompositeUtteranceAudioSink? _workAudio;
    private readonly string? _workAudioPath;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private readonly List<IRecordingObserver> _observers = [];
    /// <summary>
    /// Completed at the end of PumpAsync, or in CompleteCoreAsync when no pump was ever started.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _pumped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed by HandleAsync when the Running state event has been handled; StartAsync waits on
    /// it.
    /// </summary>
    private readonly TaskCompletionSource _running = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stays null until StartAsync runs; the null case tells CompleteCoreAsync that recording never
    /// started.
    /// </summary>
    private Task? _pump;
    /// <summary>
    /// The cached completion task, so that repeated CompleteAsync calls share one result.
    /// </summary>
    private Task<RecordingOutcome>? _complete;
    private bool _startFailed;
    /// <summary>
    /// Once set, no further events go to the recorder for the rest of the recording.
    /// </summary>
    private bool _storeBroken;
    /// <summary>
    /// HandleAsync overwrites this with each Faulted reason, while FinishAsync fills it from the
    /// session's exception only if it is still null.
    /// </summary>
    private string? _faultReason;
    private long _meUtterances;
    private long _remoteUtterances;
    /// <summary>
    /// Set to 1 on the first DisposeAsync call; later calls return at once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Private; CreateAsync is the only path and passes in everything it has already opened.
    /// </summary>
    private CallRecording(CallRecordingOptions options, TranscriptionSession session, SessionRecorder? recorder,
        SessionOutput? output, CompositeUtteranceAudioSink? workAudio, string? workAudioPath, TimeProvider timeProvider,
        ILogger logger)
    {
        _options = options;
        _session = session;
        _recorder = recorder;
        _output = output;
        _workAudio = workAudio;
        _workAudioPath = workAudioPath;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Номер сессии в хранилище; null — запись без хранилища.</summary>
    public long? SessionId => _recorder?.SessionId;

    /// <summary>Строки говорящих сессии по каналам (пусто без хранилища).</summary>
    public IReadOnlyDictionary<AudioChannelKind, long> SpeakerIds =>
        _recorder?.SpeakerIds ?? new Dictionary<AudioChannelKind, long>();

    /// <summary>Каталог файлов транскрипта; null — файлы не пишутся.</summary>
    public string? OutputDirectory => _output?.DirectoryPath;

    /// <summary>
    /// Завершается, когда все события сессии разобраны: запись остановлена или конвейер
    /// отказал. Не бросает.
    /// </summary>
    public Task Completion => _pumped.Task;

    /// <summary>
    /// Открывает сессию в хранилище (если оно задано), файлы транскрипта (если задан каталог) и
    /// рабочий звук разметки; сама запись начинается в <see cref="StartAsync"/>.
    /// </summary>
    public static async Task<CallRecording> CreateAsync(ISpeechEngine engine, IReadOnlyList<IAudioSource> sources,
        CallRecordingOptions options, TimeProvider timeProvider, ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        // Runs before the try, so a rejection leaves no store session or files to clean up.
        TranscriptionSession.ValidateSources(sources);
        var logger = loggerFactory.CreateLogger<CallRecording>();

        // Declared outside the try so that the catch can close whatever was opened before a
        // failure.
        SessionRecorder? recorder = null;
        SessionOutput? output = null;
        CompositeUtteranceAudioSink? workAudio = null;
        try
        {
            // Checked only on the path without a store, where the work audio goes next to the
            // transcript.
            bool capture = options.Diarization == DiarizationMode.Capture;
            string? workAudioPath = null;
            var sinks = new List<IUtteranceAudioSink>();
            if (options.Store is { } store)
            {
                recorder = await store.BeginSessionAsync(options.Info, new SessionRecordingOptions
                {
                    SaveAudio = options.Audio.StoreAudio,
                    Diarization = options.Diarization,
                    MicDiarization = options.MicDiarization,
                }, cancellationToken).ConfigureAwait(false);
                // Each diarization path the recorder reports gets its own writer for that channel.
                if (recorder.DiarizationAudioPath is { } loopbackPath)
                    sinks.Add(new DiarizationAudioWriter(loopbackPath, AudioChannelKind.Loopback));
                if (recorder.MicDiarizationAudioPath is { } micPath)
                    sinks.Add(new DiarizationAudioWriter(micPath, AudioChannelKind.Microphone));
                // Only the loopback path becomes the work-audio path reported in the outcome, even
                // when a microphone path also exists.
                workAudioPath = recorder.DiarizationAudioPath;
                // Имя говорящего у микрофона — в строку говорящего сессии (правка пользователя во время
                // записи хранилищем запрещена, поэтому пишется соединением самой записи).
                if (options.MicrophoneSpeakerName is { } meName
                    && TranscriptEditRules.TryNormalizeSpeakerName(meName, out string? normalized, out _)
                    && recorder.SpeakerIds.TryGetValue(AudioChannelKind.Microphone, out long meSpeaker))
                {
                    // Runs only if the name normalizes and the session has a microphone speaker
                    // row; otherwise the name is skipped without any error.
                    using var command = recorder.Connection.CreateCommand();
                    command.CommandText = "UPDATE speakers SET display_name = $name WHERE id = $id";
                    command.Parameters.AddWithValue("$name", normalized);
                    command.Parameters.AddWithValue("$id", meSpeaker);
                    command.ExecuteNonQuery();
                }
            }

            // Transcript files are written only when OutputRoot is not blank.
            if (!string.IsNullOrWhiteSpace(options.OutputRoot))
            {
                output = await SessionOutput.CreateAsync(options.OutputRoot, options.Info, cancellationToken)
                    .ConfigureAwait(false);
                // Failures are only logged; creation goes on with whatever the output managed to
                // open.
                foreach (string failure in output.Failures)
                    logger.LogWarning("Файлы транскрипта: {Failure}", failure);
                // Без хранилища рабочий звук разметки лежит рядом с транскриптом.
                if (recorder is null && capture && output.Failures.Count == 0)
                {
                    // Reached only with no store, capture mode on and no output failures.
                    workAudioPath = Path.Combine(output.DirectoryPath, DiarizationAudioWriter.FileName);
                    sinks.Add(new DiarizationAudioWriter(workAudioPath, AudioChannelKind.Loopback));
                }
            }

            // The composite is created only when at least one writer exists; otherwise the
            // pipeline keeps the UtteranceAudio already set in the options.
            if (sinks.Count > 0) workAudio = new CompositeUtteranceAudioSink(sinks);
            // A copy of the options' pipeline with overrides: the stored-audio directory comes
            // from the recorder (null without a store), and the dump goes to an audio-dump
            // subfolder only when AudioDump is set and an output exists.
            var pipeline = options.Pipeline with
            {
                StoredAudioDirectory = recorder?.AudioDirectory,
                AudioDumpDirectory = options.AudioDump && output is not null
                    ? Path.Combine(output.DirectoryPath, "audio-dump")
                    : options.Pipeline.AudioDumpDirectory,
                UtteranceAudio = workAudio ?? options.Pipeline.UtteranceAudio,
            };
            var session = new TranscriptionSession(engine, sources, pipeline, timeProvider, loggerFactory);
            return new CallRecording(options, session, recorder, output, workAudio, workAudioPath, timeProvider, logger);
        }
        catch
        {
            // Closes in the reverse order of opening, then rethrows the original exception.
            workAudio?.Dispose();
            if (output is not null) await output.DisposeAsync().ConfigureAwait(false);
            if (recorder is not null) await recorder.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Добавляет наблюдателя; добавлять до <see cref="StartAsync"/>.</summary>
    public void AddObserver(IRecordingObserver observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        // Locked because Observers() copies the list under the same lock from the pump's thread.
        lock (_gate) _observers.Add(observer);
    }

    /// <summary>Потокобезопасный снимок метрик сессии: уровни и позиции каналов, задержки.</summary>
    public SessionMetrics GetMetrics() => _session.GetMetrics();

    /// <summary>Запускает запись: разбор событий сессии и захват источников.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Uses CancellationToken.None, so cancelling the start token does not cut off the event
        // stream that the pump reads.
        var events = _session.ReadEventsAsync(CancellationToken.None);
        // Предупреждения, известные до начала записи, идут первыми событиями (до разбора событий сессии:
        // запись в хранилище последовательная).
        foreach (PipelineWarning warning in _options.StartupWarnings)
            await HandleAsync(warning).ConfigureAwait(false);
        // Stored under _gate because CompleteCoreAsync and DisposeAsync read it under the same
        // lock.
        lock (_gate) _pump = PumpAsync(events);

        try
        {
            // The wait after this ends when Running has been handled or the pump has finished, so
            // a session that ends before Running still lets start return.
            await _session.StartAsync(cancellationToken).ConfigureAwait(false);
            // Наблюдатели узнают о рабочем состоянии раньше, чем старт вернётся.
            await Task.WhenAny(_running.Task, _pumped.Task).ConfigureAwait(false);
        }
        catch
        {
            // Recorded for the outcome; the pump already started keeps running, so Completion
            // still finishes.
            _startFailed = true;
            throw;
        }
    }

    /// <summary>Останавливает захват и дожидается распознавания накопленного звука.</summary>
    public Task StopAsync(CancellationToken cancellationToken) => _session.StopAsync(cancellationToken);

    /// <summary>
    /// Завершает запись: дожидается разбора событий, закрывает рабочий звук и файлы, записывает
    /// итог сессии в хранилище. <paramref name="onSlow"/> вызывается один раз, если сохранение
    /// идёт дольше <see cref="SlowSaveAfter"/>. Повторный вызов возвращает тот же итог.
    /// </summary>
    public Task<RecordingOutcome> CompleteAsync(Action? onSlow = null)
    {
        // The first call creates the task and later calls get the same one, so an onSlow passed to
        // a later call is ignored.
        lock (_gate) return _complete ??= CompleteCoreAsync(onSlow);
    }

    private async Task<RecordingOutcome> CompleteCoreAsync(Action? onSlow)
    {
        Task? pump;
        lock (_gate) pump = _pump;
        // There is no pump, so the session is stopped here and _pumped is set by hand; otherwise
        // Completion would never finish.
        if (pump is null)
        {
            // Запись не запускалась: сессии нечего разбирать.
            await _session.StopAsync(CancellationToken.None).ConfigureAwait(false);
            _pumped.TrySetResult();
        }

        // Started before the timer, so saving is not held up by the slow check.
        var work = FinishAsync(pump);
        if (onSlow is not null)
        {
            // Uses the injected clock. If saving takes 5 s, the 3 s delay wins and onSlow runs
            // once, and the result is still awaited below; if saving ends first, onSlow is never
            // called.
            var first = await Task.WhenAny(work, Task.Delay(SlowSaveAfter, _timeProvider)).ConfigureAwait(false);
            if (first != work) onSlow();
        }

        return await work.ConfigureAwait(false);
    }

    private async Task<RecordingOutcome> FinishAsync(Task? pump)
    {
        // PumpAsync catches all exceptions, so this await only orders things: every event is
        // written before the summary.
        if (pump is not null) await pump.ConfigureAwait(false);
        // The session's failure is turned into a fault reason, but a reason already taken from a
        // Faulted event is kept.
        try { await _session.Completion.ConfigureAwait(false); }
        catch (Exception error)
        {
            _faultReason ??= error.Message;
            _logger.LogWarning("Сессия записи завершилась сбоем ({ErrorType})", error.GetType().Name);
        }

        var metrics = _session.GetMetrics();
        // The longest channel position. For example, microphone at 5:10 and loopback at 5:12 gives
        // 5:12; with no channels the value is zero.
        TimeSpan timeline = metrics.Channels.Count == 0 ? TimeSpan.Zero : metrics.Channels.Max(channel => channel.Position);
        // The writers are closed before the outcome is built and before the guard call below that
        // takes their path.
        CloseWorkAudio();

        RecorderCompletion? completion = null;
        string? completionFailure = null;
        if (_recorder is not null)
        {
            try
            {
                completion = await _recorder.CompleteAsync(timeline, CancellationToken.None).ConfigureAwait(false);
                // Problems are joined into one message; for example, "a" and "b" become "a; b".
                if (completion.Problems.Count > 0) completionFailure = string.Join("; ", completion.Problems);
            }
            catch (Exception error) when (error is SessionStoreException or InvalidOperationException or ObjectDisposedException)
            {
                completionFailure = error.Message;
                _logger.LogError("Итог сессии #{SessionId} не записан ({ErrorType})", _recorder.SessionId, error.GetType().Name);
            }
        }

        // The transcript files are closed only after the store summary has been attempted.
        if (_output is not null) await _output.DisposeAsync().ConfigureAwait(false);
        // Called only when no store exists, a work-audio path was set and a guard callback is
        // configured; it receives the path and null.
        var guard = _workAudioPath is not null && _recorder is null && _options.GuardWorkAudio is { } guardWorkAudio
            ? guardWorkAudio(_workAudioPath, null)
            : null;
        return new RecordingOutcome(
            _recorder?.SessionId, completion, completionFailure, _storeBroken, _startFailed, _session.State,
            _faultReason, metrics, timeline, Interlocked.Read(ref _meUtterances), Interlocked.Read(ref _remoteUtterances),
            _output?.DirectoryPath, _output?.Failures.ToArray() ?? [], _workAudioPath, guard);
    }

    private async Task PumpAsync(IAsyncEnumerable<TranscriptEvent> events)
    {
        try
        {
            // An exception thrown by HandleAsync also lands in the catch below and ends pumping
            // for the remaining events.
            await foreach (TranscriptEvent transcriptEvent in events.ConfigureAwait(false))
                await HandleAsync(transcriptEvent).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _logger.LogError("Разбор событий записи прерван ({ErrorType})", error.GetType().Name);
        }
        finally
        {
            // Each observer's OnCompleted runs in isolation, so one that throws does not stop the
            // others or the signal below.
            foreach (var observer in Observers())
            {
                try { observer.OnCompleted(); }
                catch (Exception error)
                {
                    _logger.LogError("Наблюдатель записи не принял завершение ({ErrorType})", error.GetType().Name);
                }
            }

            _pumped.TrySetResult();
        }
    }

    /// <summary>Одно событие сессии: в хранилище, в файлы транскрипта, наблюдателям.</summary>
    private async Task HandleAsync(TranscriptEvent transcriptEvent)
    {
        // The first matching case wins: utterances from the microphone count as "me", and
        // utterances from any other channel count as remote.
        switch (transcriptEvent)
        {
            case UtteranceRecognized { Utterance.Channel: AudioChannelKind.Microphone }:
                Interlocked.Increment(ref _meUtterances);
                break;
            case UtteranceRecognized:
                Interlocked.Increment(ref _remoteUtterances);
                break;
            case SessionStateChanged { State: SessionState.Faulted } faulted:
                _faultReason = faulted.Reason;
                break;
        }

        // Store writes stop for good after the store breaks, but file writes and notices go on.
        if (_recorder is not null && !_storeBroken)
        {
            try
            {
                // Uses CancellationToken.None so that a write already in progress is not cut
                // short.
                var written = await _recorder.WriteAsync(transcriptEvent, CancellationToken.None).ConfigureAwait(false);
                // The && binds after the pattern: a notice goes out only for Failed or Recovered
                // and only when a message is present.
                if (written.State is RecorderWriteState.Failed or RecorderWriteState.Recovered && written.Message is { } message)
                {
                    Notify(new StorageNotice(written.State == RecorderWriteState.Failed
                        ? StorageNoticeKind.WriteFailed : StorageNoticeKind.Recovered, message, written.PendingEvents));
                }
            }
            catch (Exception error) when (error is InvalidOperationException or ObjectDisposedException)
            {
                // Other exception types are not caught here; they reach PumpAsync, which logs them
                // and stops pumping.
                _storeBroken = true;
                _logger.LogError("Запись событий в хранилище прекращена ({ErrorType})", error.GetType().Name);
                Notify(new StorageNotice(StorageNoticeKind.Broken, error.Message, _recorder.PendingEvents));
            }
        }

        // A non-null result is a failure text and is forwarded as an OutputNotice; the write
        // happens whatever the store's state.
        if (_output is not null && await _output.WriteAsync(transcriptEvent, CancellationToken.None).ConfigureAwait(false) is { } failure)
            Notify(new OutputNotice(failure));

        // Every event reaches the observers only after the store and file writes.
        Notify(new TranscriptNotice(transcriptEvent));
        // Released after the observers have been told, so StartAsync returns only after they have
        // seen Running.
        if (transcriptEvent is SessionStateChanged { State: SessionState.Running })
            _running.TrySetResult();
    }

    /// <summary>
    /// Each observer is called in isolation; an exception is logged and the rest are still
    /// notified.
    /// </summary>
    private void Notify(RecordingNotice notice)
    {
        foreach (var observer in Observers())
        {
            try { observer.OnNotice(notice); }
            catch (Exception error)
            {
                _logger.LogError("Наблюдатель записи не принял уведомление ({ErrorType})", error.GetType().Name);
            }
        }
    }

    private IRecordingObserver[] Observers()
    {
        // A copy made under the lock lets notifying run outside it while AddObserver may change
        // the list.
        lock (_gate) return [.. _observers];
    }

    /// <summary>
    /// Called from both FinishAsync and DisposeAsync. Only file-access errors are swallowed;
    /// anything else propagates.
    /// </summary>
    private void CloseWorkAudio()
    {
        try { _workAudio?.Dispose(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Рабочий звук разметки не закрыт ({ErrorType})", error.GetType().Name);
        }
    }

    /// <summary>Прерывает запись, если она идёт, и закрывает хранилище сессии и файлы.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The order is session, then pump, work audio, files and recorder; the recorder is closed
        // last because the pump may write to it until it has been awaited.
        await _session.DisposeAsync().ConfigureAwait(false);
        Task? pump;
        lock (_gate) pump = _pump;
        if (pump is not null) await pump.ConfigureAwait(false);
        CloseWorkAudio();
        if (_output is not null) await _output.DisposeAsync().ConfigureAwait(false);
        if (_recorder is not null) await _recorder.DisposeAsync().ConfigureAwait(false);
    }
}
