/*
 * Runs speaker diarization for one audio channel of a stored session and writes the result back
 * through SessionStore. Each run first claims the session in the store, then loads audio: either
 * the working file or slices of stored audio cut around the claimed utterances. The engine's
 * segments are matched to utterances, optionally refined with utterance embeddings, and checked
 * for overlapping speech before everything is applied in one store call; working audio is erased
 * only after that. The overlap scan follows the same claim, load and engine steps, but maps
 * segments onto the speakers already stored. GuardedAsync releases any claim whose work throws,
 * and ProcessChannelAsync turns diarization failures into a Failed outcome instead of an
 * exception.
 */
using System.Diagnostics;
using System.IO;
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Diarization;

/// <summary>
/// Keeps no per-call state: every field is read-only and set in the constructor, and each call
/// carries its own claim, options and timing.
/// </summary>
public sealed class SessionDiarizer
{
    private readonly SessionStore _store;
    private readonly ISpeakerDiarizer _diarizer;
    /// <summary>
    /// Optional; when it is null, ComputeAsync skips refinement and results carry a null
    /// Refinement.
    /// </summary>
    private readonly IUtteranceEmbedder? _embedder;
    private readonly ILogger<SessionDiarizer> _logger;

    /// <summary>
    /// The store, engine and logger factory are required, and a null for any of them throws here;
    /// the embedder may be null because it only switches refinement off.
    /// </summary>
    public SessionDiarizer(
        SessionStore store, ISpeakerDiarizer diarizer, ILoggerFactory loggerFactory,
        IUtteranceEmbedder? embedder = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(diarizer);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        _store = store;
        _diarizer = diarizer;
        _embedder = embedder;
        _logger = loggerFactory.CreateLogger<SessionDiarizer>();
    }

    /// <summary>
    /// This is the same engine RunEngineAsync calls, and its model ids go into every apply request.
    /// </summary>
    public ISpeakerDiarizer Diarizer => _diarizer;

    /// <summary>
    /// Loopback overload: it runs the full pipeline on the Loopback channel.
    /// </summary>
    public Task<DiarizationResult> DiarizeAsync(
        long sessionId, DiarizationOptions options,
        IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken) =>
        DiarizeAsync(sessionId, AudioChannelKind.Loopback, options, progress, cancellationToken);

    public async Task<DiarizationResult> DiarizeAsync(
        long sessionId, AudioChannelKind channel, DiarizationOptions options,
        IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var effectiveOptions = options;
        // Lowers the threshold for the microphone only when the caller left it at exactly 0.9, the
        // value ProcessChannelAsync uses for loopback. For example, 0.9 becomes 0.8, while 0.85 is
        // kept. The `with` expression builds a new options record, so the caller's instance keeps
        // its value.
        if (channel is AudioChannelKind.Microphone && effectiveOptions.Threshold == 0.9f)
        {
            effectiveOptions = options with { Threshold = 0.8f };
        }
        // Validation runs on the effective options, so a substituted threshold is checked too.
        effectiveOptions.Validate();
        // A call that is already cancelled returns before it takes any claim, so there is nothing
        // to release.
        cancellationToken.ThrowIfCancellationRequested();

        var claim = await _store.ClaimDiarizationAsync(sessionId, channel, cancellationToken).ConfigureAwait(false);
        // Timing starts after the claim, so the reported total leaves out the time spent waiting
        // on the store for the claim.
        var started = Stopwatch.GetTimestamp();
        // When the store reports nothing to run, the method returns Skipped/NoRemoteSpeech without
        // GuardedAsync and without releasing anything. A microphone channel is still passed to
        // CollapseMicrophoneToMeAsync.
        if (claim.NothingToRun)
        {
            if (channel is AudioChannelKind.Microphone)
                await _store.CollapseMicrophoneToMeAsync(sessionId, cancellationToken).ConfigureAwait(false);
            return new DiarizationResult(
                claim.SessionId, DiarizationState.Skipped, DiarizationReason.NoRemoteSpeech,
                0, 0, 0, 0, TimeSpan.Zero, TimeSpan.Zero,
                Array.Empty<DiarizationAssignment>(), false, claim.Source);
        }

        // From this point the work holds a claim, so GuardedAsync releases it if RunClaimedAsync
        // throws.
        return await GuardedAsync(claim, () => RunClaimedAsync(claim, effectiveOptions, progress, started, cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Контракт для верхних слоёв: ошибка разметки превращается в <see cref="SessionDiarizerOutcome"/> со статусом
    /// <see cref="DiarizationState.Failed"/>, а код ошибки записывается в хранилище. <see cref="DiarizeAsync"/>
    /// сообщает об ошибках только исключениями.
    /// </summary>
    public Task<SessionDiarizerOutcome> ProcessSessionAsync(
        long sessionId, int? speakerCountHint = null, DiarizationApplyScope scope = DiarizationApplyScope.AllResetNames,
        CancellationToken ct = default) =>
        ProcessChannelAsync(sessionId, AudioChannelKind.Loopback, speakerCountHint, scope, ct);

    /// <summary>
    /// The per-channel thresholds are set directly here, so DiarizeAsync's microphone substitution
    /// never fires for these options. Only DiarizationException and InvalidDataException are turned
    /// into an outcome. Cancellation, store errors and any other exception still reach the caller.
    /// </summary>
    public async Task<SessionDiarizerOutcome> ProcessChannelAsync(
        long sessionId, AudioChannelKind channel, int? speakerCountHint = null,
        DiarizationApplyScope scope = DiarizationApplyScope.AllResetNames, CancellationToken ct = default)
    {
        var options = new DiarizationOptions
        {
            Threshold = channel is AudioChannelKind.Microphone ? 0.8f : 0.9f,
            SpeakerCount = speakerCountHint,
            ApplyScope = scope,
        };
        try
        {
            var result = await DiarizeAsync(sessionId, channel, options, progress: null, ct).ConfigureAwait(false);
            return new SessionDiarizerOutcome(
                sessionId, channel, result.State, result.Reason, result.Speakers, result.Input, result.Processing,
                result.AudioErased, Result: result);
        }
        catch (Exception ex) when (ex is DiarizationException or InvalidDataException)
        {
            // An InvalidDataException maps to AudioUnreadable, and a DiarizationException maps
            // through ReasonOf. Only AudioUnreadable produces "audio_corrupt"; AudioMissing and
            // EngineError both produce "engine_failed". Example: an AudioMissing exception gets
            // reason AudioMissing and code "engine_failed", and the store write below is skipped
            // for it.
            var reason = ex is DiarizationException dx ? ReasonOf(dx.Code) : DiarizationReason.AudioUnreadable;
            var errorCode = reason == DiarizationReason.AudioUnreadable ? "audio_corrupt" : "engine_failed";
            _logger.LogError(ex, "Ошибка диаризации канала {Channel} сессии #{SessionId}: {ErrorCode} ({Reason})", channel, sessionId, errorCode, reason);

            // Записываем ошибку в хранилище вместо проталкивания исключения в верхние слои.
            // Отсутствие звука уже записано при освобождении захвата.
            if (reason != DiarizationReason.AudioMissing)
            try
            {
                // Passing CancellationToken.None lets the Failed record be written even when ct
                // has been cancelled. A failing write is only logged, so the caller still gets a
                // Failed outcome.
                await _store.SetDiarizationStateAsync(
                        sessionId,
                        new DiarizationStateUpdate(DiarizationState.Failed, ErrorCode: errorCode,
                            ErrorMessage: ex.Message, Channel: channel),
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception storeEx)
            {
                _logger.LogWarning(storeEx,
                    "Не удалось записать статус Failed в хранилище для сессии #{SessionId}, канал {Channel}", sessionId, channel);
            }

            // A failed outcome carries zero speakers, zero durations and no Result.
            return new SessionDiarizerOutcome(
                sessionId, channel, DiarizationState.Failed, reason,
                0, TimeSpan.Zero, TimeSpan.Zero, false);
        }
    }

    /// <summary>
    /// Поиск спорных моментов (перекрытий речи) по хранимому звуку собеседников, уже размеченному диаризацией.
    /// Моменты ищутся по текущим говорящим сессии: поиск не меняет, кто говорил, а только находит места,
    /// где это стало неоднозначно. Захват берётся до тяжёлой работы, как и у <see cref="DiarizeAsync"/>.
    /// </summary>
    public Task<OverlapScanResult> ScanOverlapsAsync(
        long sessionId, DiarizationOptions options, IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken) =>
        ScanOverlapsAsync(sessionId, AudioChannelKind.Loopback, options, progress, cancellationToken);

    /// <summary>
    /// Applies the same threshold substitution and validation as DiarizeAsync. There is no
    /// nothing-to-run shortcut here: every claim goes through GuardedAsync.
    /// </summary>
    public async Task<OverlapScanResult> ScanOverlapsAsync(
        long sessionId,
        AudioChannelKind channel,
        DiarizationOptions options,
        IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        var effectiveOptions = options;
        if (channel is AudioChannelKind.Microphone && effectiveOptions.Threshold == 0.9f)
        {
            effectiveOptions = options with { Threshold = 0.8f };
        }
        effectiveOptions.Validate();
        cancellationToken.ThrowIfCancellationRequested();

        var claim = await _store.ClaimOverlapScanAsync(sessionId, channel, cancellationToken).ConfigureAwait(false);
        var started = Stopwatch.GetTimestamp();

        return await GuardedAsync(claim, async () =>
        {
            // Only the Reading and Applying phases are reported from here; any finer progress
            // comes from the engine through the same reporter.
            Report(progress, DiarizationPhase.Reading);
            // Поиск идёт по текущим говорящим сессии.
            var detections = await DetectForScanAsync(claim, effectiveOptions, progress, cancellationToken)
                .ConfigureAwait(false);

            Report(progress, DiarizationPhase.Applying);
            // The store returns the count of persisted detections, which is used for both the log
            // and the result.
            var persisted = await _store.ApplyOverlapScanAsync(claim, detections, cancellationToken).ConfigureAwait(false);
            // This total covers loading, the engine, detection and the store write.
            var total = WholeMilliseconds(Stopwatch.GetElapsedTime(started));
            _logger.LogInformation(
                "Поиск спорных моментов сессии #{SessionId} (канал {Channel}) выполнен за {ElapsedMs} мс: найдено {Found}",
                claim.SessionId, channel, total.TotalMilliseconds, persisted);
            return new OverlapScanResult(claim.SessionId, persisted, total);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Обёртка для захваченной работы: при отмене или непредвиденной ошибке захват освобождается в ждущее
    /// состояние, при <see cref="DiarizationException"/> — в состояние ошибки с причиной по её коду.
    /// Если сессии нет, освобождать нечего. Исключение в любом случае пробрасывается дальше.
    /// </summary>
    private async Task<T> GuardedAsync<T>(DiarizationClaim claim, Func<Task<T>> run)
    {
        // The catch order matters. Cancellation comes first, so cancelled work is always released
        // as Pending/Interrupted. DiarizationException releases as Failed. A missing session skips
        // release. Every other exception, including other store errors, falls through to Pending.
        try
        {
            return await run().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The release below runs after a yield, as a separate continuation of this catch
            // block.
            await Task.Yield();
            _logger.LogInformation("Разметка сессии #{SessionId} прервана отменой", claim.SessionId);
            // ReleaseAsync never throws, so the bare throw always rethrows the original
            // cancellation with its stack trace.
            await ReleaseAsync(claim, DiarizationState.Pending, DiarizationReason.Interrupted).ConfigureAwait(false);
            throw;
        }
        catch (DiarizationException ex)
        {
            // For AudioMissing this release is the only Failed record, because ProcessChannelAsync
            // skips its own store write for that reason.
            await ReleaseAsync(claim, DiarizationState.Failed, ReasonOf(ex.Code)).ConfigureAwait(false);
            throw;
        }
        catch (SessionStoreException sx) when (sx.Code == StoreErrorCode.SessionNotFound)
        {
            // нет сессии — нечего отпускать
            throw;
        }
        catch (Exception)
        {
            // This also catches the InvalidOperationException from DetectForScanAsync and any
            // InvalidDataException from loading, so those claims go back to Pending rather than
            // Failed.
            await ReleaseAsync(claim, DiarizationState.Pending, DiarizationReason.Interrupted).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The checks run in this order: an empty utterance list, then missing working audio, then
    /// computation and the short-microphone check. Only a run that passes all of them is applied
    /// and marked Completed.
    /// </summary>
    private async Task<DiarizationResult> RunClaimedAsync(
        DiarizationClaim claim, DiarizationOptions options, IProgress<DiarizationProgress>? progress,
        long started, CancellationToken cancellationToken)
    {
        Report(progress, DiarizationPhase.Reading);
        // With no claimed utterances, the run is recorded as skipped with zero input.
        // FinishSkippedAsync also erases working audio before the microphone is collapsed.
        if (claim.Utterances.Count == 0)
        {
            var empty = await FinishSkippedAsync(claim, DiarizationReason.NoRemoteSpeech, TimeSpan.Zero, started)
                .ConfigureAwait(false);
            if (claim.Channel is AudioChannelKind.Microphone)
                await _store.CollapseMicrophoneSpeakerToMeAsync(claim.SessionId, cancellationToken).ConfigureAwait(false);
            return empty;
        }

        // Рабочего звука нет при сохранённых репликах: это явная ошибка AudioMissing, а не пропуск.
        if (claim.Source == DiarizationSource.WorkingAudio && claim.AudioPath is null)
            throw new DiarizationException(
                DiarizationErrorCode.AudioMissing, claim.SessionId,
                "Звука собеседников для разметки нет: он стёрт, не записывался или удалён.");

        var computed = await ComputeAsync(claim, options, progress, cancellationToken).ConfigureAwait(false);
        // Microphone speech shorter than 3 seconds counts as a single speaker even when an
        // assignment exists. For example, 2.5 s on the microphone is skipped as SingleSpeaker,
        // while 2.5 s on loopback goes on to be applied.
        var channelTooShort = claim.Channel is AudioChannelKind.Microphone && computed.Speech.TotalSeconds < 3;
        if (computed.Assignment is null || channelTooShort)
        {
            var skipReason = channelTooShort
                ? DiarizationReason.SingleSpeaker
                : computed.Assignment is null ? computed.SkipReason : DiarizationReason.None;
            var skipped = await FinishSkippedAsync(claim, skipReason, computed.Speech, started).ConfigureAwait(false);
            if (claim.Channel is AudioChannelKind.Microphone)
                await _store.CollapseMicrophoneSpeakerToMeAsync(claim.SessionId, cancellationToken).ConfigureAwait(false);
            return skipped;
        }

        // The input duration is the loaded speech length, cut down to whole milliseconds. The
        // total is taken before the apply and erase steps, so it leaves their time out.
        var inputMs = WholeMilliseconds(computed.Speech);
        var totalMs = WholeMilliseconds(Stopwatch.GetElapsedTime(started));
        Report(progress, DiarizationPhase.Applying);

        // One request carries everything the store needs to commit the run: the final assignments,
        // the timings, the options, both engine model ids and the overlap detections.
        var applied = await _store.ApplyDiarizationAsync(
                claim, new DiarizationApplyRequest(
                    computed.Assignment.Assignments, inputMs, totalMs, options,
                    _diarizer.SegmentationModelId, _diarizer.EmbeddingModelId, computed.Overlaps), cancellationToken)
            .ConfigureAwait(false);

        // Звук собеседников стирается только после сохранения обновления: сессия при этом уже размечена.
        var erased = claim.Source == DiarizationSource.WorkingAudio &&
                     await _store.EraseDiarizationAudioAsync(claim).ConfigureAwait(false);

        // NamesEmptied counts the returned names whose UtterancesAfter is 0. Each refinement
        // figure reads as 0, or "нет" for the status, when no refinement ran.
        _logger.LogInformation(
            "Разметка сессии #{SessionId} выполнена за {ElapsedMs} мс: собеседников {Speakers}, назначено {Assigned}, якорей {Kept}, без звука {Unassigned}, имён сброшено {NamesReset}, ручных переносов сброшено {ManualReset}, звук стёрт: {Erased}, дооценка {RefinementStatus}: реплик с вектором {Embedded}, перенесено {Moved}, названных {Named}, без реплик {NamesEmptied}",
            claim.SessionId, totalMs.TotalMilliseconds, applied.Speakers, applied.Assigned, applied.Kept,
            applied.Unassigned, applied.NamesReset, applied.ManualReset, erased, computed.Refinement?.Status.ToString() ?? "нет",
            computed.Refinement?.Embedded ?? 0, computed.Refinement?.Moved ?? 0, applied.Names?.Count ?? 0,
            applied.Names?.Count(n => n.UtterancesAfter == 0) ?? 0);
        // A completed result reuses the store's counts and name list but keeps the computed
        // assignments and overlaps.
        return new DiarizationResult(
            claim.SessionId, DiarizationState.Completed, DiarizationReason.None,
            applied.Speakers, applied.Assigned, applied.Kept, applied.Unassigned,
            inputMs, totalMs, computed.Assignment.Assignments, erased, claim.Source,
            computed.Refinement, computed.Overlaps, applied.Names, applied.Recount, computed.OverlapTime);
    }

    /// <summary>Собранная для применения работа: либо причина пропуска без результата, либо разметка.</summary>
    private sealed record Computed(
        DiarizationReason SkipReason,
        TimeSpan Speech,
        SpeakerAssignmentResult? Assignment,
        DiarizationRefinement? Refinement = null,
        IReadOnlyList<OverlapDetection>? Overlaps = null,
        TimeSpan OverlapTime = default);

    /// <summary>
    /// Produces either a skip reason or an assignment; the store is never touched here, so the
    /// caller decides what to apply.
    /// </summary>
    private async Task<Computed> ComputeAsync(
        DiarizationClaim claim, DiarizationOptions options, IProgress<DiarizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        // StoredAudio claims are cut into slices around their utterances; the null-forgiving
        // operators assume the store fills in the path and duration for that source. Any other
        // source reads the working file at AudioPath. Both loaders are capped by options.MaxInput.
        var loaded = claim.Source == DiarizationSource.StoredAudio
            ? await StoredAudioSlices.LoadAsync(
                    claim.StoredAudioPath!, claim.StoredAudioDuration!.Value, claim.Utterances, options.MaxInput, claim.SessionId,
                    cancellationToken)
                .ConfigureAwait(false)
            : await DiarizationInput.LoadAsync(
                    claim.AudioPath, options.MaxInput, claim.SessionId, cancellationToken)
                .ConfigureAwait(false);
        // When the loader returns no input, its own skip reason and measured speech are passed on
        // unchanged.
        if (loaded.Input is not { } input)
            return new Computed(loaded.SkipReason, loaded.Speech, null);

        DiarizationDump.WriteInput(options.DiagnosticsDirectory, input);
        var segments = await RunEngineAsync(claim, input, options, progress, cancellationToken).ConfigureAwait(false);
        DiarizationDump.WriteSegments(options.DiagnosticsDirectory, segments);

        // Segments are assigned to the claim's utterance sequence numbers. A null result means no
        // speaker could be established, and it becomes NoSpeakers.
        var assignment = SpeakerAssigner.Assign(input, segments,
            [.. claim.Utterances.Select(u => u.Sequence)]);
        if (assignment is null)
            return new Computed(DiarizationReason.NoSpeakers, input.Speech, null);

        DiarizationRefinement? refinement = null;
        // Refinement replaces the assignment, so overlaps are detected against the refined
        // speakers.
        if (_embedder is not null)
        {
            var refined = await AssignmentRefinement.RefineAsync(
                    input, assignment, _embedder, options, progress, _logger,
                    claim.SessionId, cancellationToken)
                .ConfigureAwait(false);
            assignment = refined.Assignment;
            refinement = refined.Summary;
        }

        // This check runs after the engine and refinement, so a cancellation does not go on to
        // overlap detection.
        cancellationToken.ThrowIfCancellationRequested();

        var timingStart = Stopwatch.GetTimestamp();
        // On a microphone with fewer than 2 speakers, detections are discarded. The measured time
        // still includes the detection run.
        IReadOnlyList<OverlapDetection> overlaps = OverlapDetector.Detect(input, segments, assignment, OverlapRules.Default);
        if (claim.Channel is AudioChannelKind.Microphone && assignment.Speakers < 2)
            overlaps = Array.Empty<OverlapDetection>();
        var overlapTime = WholeMilliseconds(Stopwatch.GetElapsedTime(timingStart));
        // Sample counts are divided by 16000 per second. For example, 24000 overlapping samples
        // are logged as 1.5 s.
        _logger.LogInformation(
            "Обнаружение спорных моментов сессии #{SessionId}: найдено {Count}, перекрытие {OverlapSeconds:F1} с, за {ElapsedMs} мс",
            claim.SessionId, overlaps.Count, overlaps.Sum(d => d.OverlapSamples) / 16000d,
            (long)overlapTime.TotalMilliseconds);

        return new Computed(
            DiarizationReason.None, input.Speech, assignment, refinement, overlaps, overlapTime);
    }

    /// <summary>
    /// Поиск спорных моментов по хранимому звуку: разметка движка сопоставляется с текущими говорящими сессии
    /// (<see cref="OverlapScanMapping.FromCurrentSpeakers"/>), а не с новым назначением.
    /// </summary>
    private async Task<IReadOnlyList<OverlapDetection>> DetectForScanAsync(
        DiarizationClaim claim, DiarizationOptions options,
        IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken)
    {
        // A scan needs stored audio, its duration and the current speaker of each sequence.
        // Without them the InvalidOperationException is released by GuardedAsync as
        // Pending/Interrupted, not as Failed.
        if (claim.Source != DiarizationSource.StoredAudio || claim.StoredAudioPath is not { } path
                                                         || claim.StoredAudioDuration is not { } duration
                                                         || claim.SpeakerOfSequence is not { } speakerOfSequence)
            throw new InvalidOperationException("Захват поиска спорных моментов без хранимого звука или говорящих.");
        var loaded = await StoredAudioSlices.LoadAsync(
                path, duration, claim.Utterances, options.MaxInput, claim.SessionId, cancellationToken)
            .ConfigureAwait(false);
        // Unlike diarization, a scan with no usable input is an error, not a skip. The
        // AudioUnreadable code makes GuardedAsync release it as Failed, and the message tells the
        // TooLong case apart from the empty one.
        if (loaded.Input is not { } input)
            throw new DiarizationException(
                DiarizationErrorCode.AudioUnreadable,
                claim.SessionId,
                loaded.SkipReason == DiarizationReason.TooLong
                    ? $"Речь собеседников сессии #{claim.SessionId} длиннее допустимого для разметки предела ({options.MaxInput.TotalHours:F0} ч): спорные моменты не искались."
                    : $"В звуке собеседников сессии #{claim.SessionId} нет ни одной реплики: спорные моменты не искались.");

        DiarizationDump.WriteInput(options.DiagnosticsDirectory, input);
        var segments = await RunEngineAsync(claim, input, options, progress, cancellationToken)
            .ConfigureAwait(false);
        DiarizationDump.WriteSegments(options.DiagnosticsDirectory, segments);

        cancellationToken.ThrowIfCancellationRequested();
        var timingStart = Stopwatch.GetTimestamp();
        // The mapping comes from the stored speakers, so the engine's segments only locate
        // overlaps and never change who spoke.
        var mapping = OverlapScanMapping.FromCurrentSpeakers(input, speakerOfSequence);
        IReadOnlyList<OverlapDetection> overlaps = OverlapDetector.Detect(input, segments, mapping, OverlapRules.Default);
        // Uses the same microphone rule as ComputeAsync: with fewer than 2 current speakers no
        // detections are kept.
        if (claim.Channel is AudioChannelKind.Microphone && mapping.Speakers < 2)
            overlaps = Array.Empty<OverlapDetection>();
        var overlapTime = WholeMilliseconds(
            Stopwatch.GetElapsedTime(timingStart));
        _logger.LogInformation(
            "Обнаружение спорных моментов сессии #{SessionId} (поиск по текущим говорящим): найдено {Count}, перекрытие {OverlapSeconds:F1} с, за {ElapsedMs} мс",
            claim.SessionId, overlaps.Count, overlaps.Sum(d => d.OverlapSamples) / 16000d,
            (long)overlapTime.TotalMilliseconds);
        return overlaps;
    }

    /// <summary>
    /// Only SpeechEngineException is wrapped, as EngineFailed, which ReasonOf turns into
    /// EngineError. Cancellation and any other exception pass through unchanged.
    /// </summary>
    private async Task<IReadOnlyList<SpeakerSegment>> RunEngineAsync(
        DiarizationClaim claim, DiarizationInput input, DiarizationOptions options,
        IProgress<DiarizationProgress>? progress, CancellationToken cancellationToken)
    {
        try
        {
            return await _diarizer.DiarizeAsync(input.Samples, options, progress, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SpeechEngineException ex)
        {
            throw new DiarizationException(
                DiarizationErrorCode.EngineFailed, claim.SessionId, "Сбой движка разметки: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Records the skip, erases working audio and builds the Skipped result. It is used for every
    /// skip that happens while a claim is held.
    /// </summary>
    private async Task<DiarizationResult> FinishSkippedAsync(
        DiarizationClaim claim, DiarizationReason reason, TimeSpan? input, long started)
    {
        // A null input stays null in the store and becomes zero in the result.
        var inputMs = input is { } value ? WholeMilliseconds(value) : (TimeSpan?)null;
        // The release ignores cancellation, so a skip that was already decided is always recorded.
        var applied = await _store.ReleaseDiarizationAsync(
                claim, DiarizationState.Skipped, reason, inputMs, CancellationToken.None)
            .ConfigureAwait(false);
        // A false release means the session is gone or another process holds it. The
        // SessionNotFound error makes GuardedAsync rethrow it without trying another release.
        if (!applied)
            throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, _store.DatabasePath,
                $"Сессии #{claim.SessionId} нет в хранилище или её разметку ведёт другой процесс.");

        var erased = claim.Source == DiarizationSource.WorkingAudio &&
                     await _store.EraseDiarizationAudioAsync(claim).ConfigureAwait(false);
        var total = WholeMilliseconds(Stopwatch.GetElapsedTime(started));
        _logger.LogInformation(
            "Разметка сессии #{SessionId} пропущена: {Reason}, звук стёрт: {Erased}",
            claim.SessionId, reason, erased);
        return new DiarizationResult(
            claim.SessionId, DiarizationState.Skipped, reason, 0, 0, 0, 0,
            inputMs ?? TimeSpan.Zero, total, Array.Empty<DiarizationAssignment>(), erased, claim.Source);
    }

    /// <summary>
    /// Best-effort release: a store failure is only logged, so GuardedAsync rethrows the original
    /// exception rather than this one. No input duration is recorded.
    /// </summary>
    private async Task ReleaseAsync(DiarizationClaim claim, DiarizationState state, DiarizationReason reason)
    {
        try
        {
            await _store.ReleaseDiarizationAsync(claim, state, reason, null, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Не удалось освободить разметку сессии #{SessionId}: {State} ({Reason})",
                claim.SessionId, DiarizationRows.ToColumn(state), reason);
        }
    }

    /// <summary>
    /// Any code other than AudioMissing and AudioUnreadable, including EngineFailed, maps to
    /// EngineError.
    /// </summary>
    private static DiarizationReason ReasonOf(DiarizationErrorCode code) => code switch
    {
        DiarizationErrorCode.AudioMissing => DiarizationReason.AudioMissing,
        DiarizationErrorCode.AudioUnreadable => DiarizationReason.AudioUnreadable,
        _ => DiarizationReason.EngineError,
    };

    /// <summary>
    /// Reports only a phase change, with both counters set to zero.
    /// </summary>
    private static void Report(IProgress<DiarizationProgress>? progress, DiarizationPhase phase)
    {
        // Прогресс — вспомогательная информация: сбой его отображения не должен мешать работе и освобождению захвата.
        try { progress?.Report(new DiarizationProgress(phase, 0, 0)); } catch (Exception) { }
    }

    /// <summary>
    /// Drops the fractional milliseconds through the long cast. For example, 1234.9 ms becomes 1234
    /// ms.
    /// </summary>
    private static TimeSpan WholeMilliseconds(TimeSpan value) =>
        TimeSpan.FromMilliseconds((long)value.TotalMilliseconds);
}
