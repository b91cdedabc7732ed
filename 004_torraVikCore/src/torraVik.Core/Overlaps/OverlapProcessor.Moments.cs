/*
 * Processes one disputed overlap moment in two modes: a stored session moment, whose result is
 * saved through SessionStore, and a working-file moment, whose result is only reported. Both modes
 * build an OverlapMomentInput, run ComputeAsync and hand the result to Finished, which raises
 * MomentFinished before returning it. An out-of-memory exception during computation stops the
 * whole run instead of being recorded as a per-moment failure. In the stored mode, a voice file
 * written for the second stream is erased whenever its result cannot be saved or has gone stale.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using torraVik.Core.Diarization;
using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps;

/// <summary>
/// Обработка одного спорного момента: вход решения, вычисление и итог для зрителя.
/// </summary>
public sealed partial class OverlapProcessor {
  /// <summary>
  /// Audio is 16 kHz, so 1 ms is 16 samples; for example, a 2,500 ms utterance is 40,000 samples.
  /// </summary>
  private const int SamplesPerMillisecond = 16;

  /// <summary>
  /// Обрабатывает один момент записанного разговора и сохраняет его итог.
  /// Второе значение — исход, на котором запуск останавливается (<see langword="null"/> — идти дальше).
  /// </summary>
  private async Task<(OverlapMomentResult? Result, OverlapBatchOutcome? Stop)> ProcessMomentAsync(
      SessionStore store,
      OverlapClaim claim,
      OverlapClaimMoment moment,
      OverlapClaimUtterance main,
      IOverlapAudio? audio,
      OverlapCentroidSet centroids,
      OverlapRunOptions options,
      OverlapFailure? failure,
      CancellationToken cancellationToken) {
    // The elapsed time reported in the result is measured from here, so it includes computing,
    // writing the voice and saving.
    var started = Stopwatch.GetTimestamp();
    OverlapMomentComputation? computation = null;
    WrittenVoice? voice = null;
    // A failure passed in, or no retained audio, skips computation and goes straight to a failed
    // record.
    if (failure is null && audio is not null) {
      try {
        (computation, failure) = await ComputeAsync(
                claim, moment, main, audio, centroids, options.DiagnosticsDirectory, cancellationToken)
            .ConfigureAwait(false);
      } catch (Exception e) when (OverlapMomentRunner.IsOutOfMemory(e)) {
        _logger.LogError(e, "Момент #{MomentId} сессии #{SessionId}: нехватка памяти", moment.MomentId, claim.SessionId);
        // Out of memory ends the run with OutOfMemory before any voice file is written, so there
        // is nothing to erase.
        return (null, OverlapBatchOutcome.OutOfMemory);
      }
      // Файл голоса пишется, когда во втором потоке есть речь.
      if (computation is { Decision.Outcome: OverlapMomentState.Done or OverlapMomentState.Unintelligible }) {
        (voice, failure) = WriteVoice(store, claim, moment, computation.SecondStream, computation.MainStream);
      }
    }
    // A record counts as a success only when a computation exists and neither ComputeAsync nor
    // WriteVoice reported a failure. With no computation and no failure, for example when audio is
    // null, the record falls back to AudioUnreadable.
    var record = computation is not null && failure is null
        ? SuccessRecord(moment, main, computation.Decision, voice, computation, options)
        : FailedRecord(moment, main, failure ?? OverlapFailure.AudioUnreadable, options);
    bool saved;
    try {
      saved = await store.SaveOverlapResultAsync(claim, record, cancellationToken).ConfigureAwait(false);
    } catch (SessionStoreException e) when (e.Code == StoreErrorCode.SessionNotFound) {
      // The session was deleted mid-run, so the voice file goes too, and the batch stops with
      // SessionGone.
      EraseWritten(store, claim, voice?.RelativePath);
      _logger.LogWarning("Сессия #{SessionId} удалена во время обработки спорных моментов", claim.SessionId);
      return (null, OverlapBatchOutcome.SessionGone);
    } catch {
      // Any other save error also erases the voice file before rethrowing, so a file never
      // outlives a failed save.
      EraseWritten(store, claim, voice?.RelativePath);
      throw;
    }
    if (!saved) {
      // Момент изменили, пока он обрабатывался: итог устарел, его файл не нужен.
      EraseWritten(store, claim, voice?.RelativePath);
      // No result and no stop: the batch carries on with the next moment.
      return (null, null);
    }
    // AutoMoved and Hint come from the saved record, not from the decision. Audio time is zero
    // when nothing was computed, and diagnostics are built only when requested and a computation
    // exists.
    return (Finished(new OverlapMomentResult(
        moment.MomentId,
        moment.Sequence,
        record.State,
        record.Failure,
        AutoMoved: record.TransferSpeakerId is not null,
        Hint: record.HintSpeakerId is not null,
        SameVoiceHint: record.SameVoiceHint,
        KeptUserEdit: record.MainRefinedState == OverlapRefinementState.Suggested,
        computation?.Audio ?? TimeSpan.Zero,
        WholeMilliseconds(Stopwatch.GetElapsedTime(started)),
        options.CollectDiagnostics && computation is not null ? Diagnostics(computation, voice, record) : null)), null);
  }

  /// <summary>
  /// Вход решения по моменту разговора. Если основную реплику уже перенесла прошлая автопроверка,
  /// её вклад возвращается в центроид прежнего говорящего, и решение принимается заново от него.
  /// </summary>
  private static OverlapMomentInput BuildInput(
      OverlapClaimMoment moment,
      OverlapClaimUtterance main,
      OverlapCentroidSet centroids) {
    // For example, an utterance from 1,000 to 3,000 ms gives 32,000 samples, which are passed to
    // RevertTransfer along with the vector.
    var samples = (main.EndMs - main.StartMs) * SamplesPerMillisecond;
    var vector = centroids.Vectors.GetValueOrDefault(main.Sequence);
    var ownGroup = main.SpeakerId;
    var groups = centroids.Groups;
    // Only an automatic move with a recorded original speaker is undone. Without a vector the
    // groups stay as they are, but the decision is still made from the original speaker.
    if (moment.MovedFromSpeakerId is { } original && main.Source == UtteranceSpeakerSource.OverlapAuto) {
      if (vector is not null) {
        groups = RevertTransfer(groups, main.SpeakerId, original, vector, samples);
      }
      ownGroup = original;
    }
    return new OverlapMomentInput(
        main.Sequence,
        main.StartMs,
        main.EndMs,
        moment.OverlapStartMs,
        moment.OverlapMs,
        main.Text ?? main.RecognizedText,
        ownGroup,
        samples,
        vector,
        MainMovedManually: main.Source == UtteranceSpeakerSource.Manual,
        groups,
        HasManualEdits: main.EditedAtMs is not null);
  }

  /// <summary>
  /// Обрабатывает один момент рабочего файла: хранилища нет, итог только сообщается.
  /// Второе значение — нехватка памяти, после которой запуск останавливается.
  /// </summary>
  private async Task<(OverlapMomentResult Result, bool OutOfMemory)> ProcessWorkingMomentAsync(
      IOverlapAudio? audio,
      IReadOnlyDictionary<long, (long StartMs, long EndMs)> spans,
      OverlapDetection detection,
      IReadOnlyDictionary<long, int> groupOf,
      IReadOnlyDictionary<long, string> recognizedTexts,
      OverlapCentroidSet centroids,
      OverlapRunOptions options,
      CancellationToken cancellationToken) {
    var started = Stopwatch.GetTimestamp();
    var sequence = detection.Sequence;
    // A detection whose sequence has no span in the working audio fails as AudioUnreadable without
    // any computation.
    if (!spans.TryGetValue(sequence, out var span)) {
      _logger.LogWarning("Момент рабочего файла (реплика {Sequence}): реплики нет в рабочем звуке", sequence);
      return (Finished(WorkingFailure(sequence, OverlapFailure.AudioUnreadable, started)), false);
    }
    var ownGroup = groupOf.TryGetValue(sequence, out var group) ? group : NoGroup;
    // Sample offsets become milliseconds by integer division, so both 8,000 and 8,015 give 500 ms,
    // and a negative start is clamped to 0.
    var input = new OverlapMomentInput(
        sequence,
        span.StartMs,
        span.EndMs,
        Math.Max(0L, detection.OverlapStartSample / SamplesPerMillisecond),
        detection.OverlapSamples / SamplesPerMillisecond,
        recognizedTexts.GetValueOrDefault(sequence) ?? string.Empty,
        ownGroup,
        (span.EndMs - span.StartMs) * SamplesPerMillisecond,
        centroids.Vectors.GetValueOrDefault(sequence),
        MainMovedManually: false,
        centroids.Groups);
    OverlapMomentComputation? computation;
    OverlapFailure? failure;
    try {
      (computation, failure) = await ComputeAsync(
              audio, () => input, options.DiagnosticsDirectory, $"рабочего файла (реплика {sequence})", cancellationToken)
          .ConfigureAwait(false);
    } catch (Exception e) when (OverlapMomentRunner.IsOutOfMemory(e)) {
      // Unlike the stored mode, the failure here is not passed through Finished, so no
      // MomentFinished is raised; the true flag stops the run.
      _logger.LogError(e, "Момент рабочего файла (реплика {Sequence}): нехватка памяти", sequence);
      return (WorkingFailure(sequence, OverlapFailure.Unexpected, started), true);
    }
    if (computation is null) {
      // No computation means failure; when no reason was given, it is reported as Unexpected.
      return (Finished(WorkingFailure(sequence, failure ?? OverlapFailure.Unexpected, started)), false);
    }
    var decision = computation.Decision;
    // The original group appears in the diagnostics only when a transfer was decided.
    var diagnostics = options.CollectDiagnostics
        ? new OverlapMomentDiagnostics(
            decision.MainStream,
            decision.MainOwn,
            decision.MainBestOther,
            decision.SecondBest,
            decision.SecondGroup,
            decision.TransferGroup is not null ? ownGroup : null,
            decision.TransferGroup,
            decision.HintGroup,
            decision.SecondText,
            computation.VoiceStart,
            computation.VoiceEnd)
        : null;
    // The sequence fills both the moment id and the sequence, and the failure is always null on
    // this path.
    return (Finished(new OverlapMomentResult(
        sequence,
        sequence,
        decision.Outcome,
        null,
        AutoMoved: decision.TransferGroup is not null,
        Hint: decision.HintGroup is not null,
        SameVoiceHint: decision.SameVoiceHint,
        KeptUserEdit: false,
        computation.Audio,
        WholeMilliseconds(Stopwatch.GetElapsedTime(started)),
        diagnostics)), false);
  }

  /// <summary>Сообщает зрителю итог момента и возвращает его.</summary>
  private OverlapMomentResult Finished(OverlapMomentResult result) {
    // The result is returned whether or not anyone is subscribed to MomentFinished.
    Notify(() => MomentFinished?.Invoke(result));
    return result;
  }
}
