/*
 * Processes disputed overlap moments from two sources: a stored session, and a working audio file
 * with its diarization result. For a session, the code claims the moments in the store, opens
 * audio once per channel that has moments, and builds speaker centroids from that channel's
 * utterances. It then processes the moments in order inside one shared speech session and always
 * releases the claim afterwards. The working-file path builds centroids from cluster assignments
 * and utterance spans, then runs the same loop through ProcessWorkingMomentAsync. In both paths,
 * cancellation ends the batch as Interrupted and out-of-memory as OutOfMemory, and the results
 * gathered so far are still returned.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps;

/// <summary>
/// Общий обработчик спорных моментов для записанного разговора и рабочего файла.
/// </summary>
public sealed partial class OverlapProcessor {
  /// <summary>
  /// Supplies the Embedder used for centroids and the Speech engine whose session spans a whole
  /// run; each per-moment runner also receives it.
  /// </summary>
  private readonly OverlapEngines _engines;
  private readonly ILogger<OverlapProcessor> _logger;
  /// <summary>
  /// Each constructor sets at most one of the two audio factories. When both are null,
  /// OpenAudioForChannel falls back to the channel file paths recorded in the claim.
  /// </summary>
  private readonly Func<OverlapClaim, IOverlapAudio>? _legacyOpenAudio;
  private readonly Func<OverlapClaim, AudioChannelKind, IOverlapAudio>? _openAudioChannel;
  /// <summary>
  /// Passed unchanged to OverlapVoiceWriter.Create for both voice files that WriteVoice writes.
  /// </summary>
  private readonly Func<string, Stream> _openVoiceStream;
  /// <summary>
  /// Falls back to OverlapRules.Default when a constructor receives null. The same rules reach
  /// centroid preparation and every moment runner.
  /// </summary>
  private readonly OverlapRules _rules;
  private const long NoGroup = -1L;

  /// <summary>
  /// События обработки для зрителя.
  /// </summary>
  internal Action<int, TimeSpan>? CentroidsReady { get; init; }
  internal Action<OverlapMomentResult>? MomentFinished { get; init; }

  /// <summary>
  /// Production entry point: with no factories, audio is read from the claim's files on disk.
  /// </summary>
  public OverlapProcessor(OverlapEngines engines, ILoggerFactory loggerFactory)
      : this(engines, loggerFactory, openAudio: null, openVoiceStream: null, rules: null) {
  }

  // Тестовый шов: заменить поиск по путям фабрикой звука.
  internal OverlapProcessor(
      OverlapEngines engines,
      ILoggerFactory loggerFactory,
      Func<OverlapClaim, IOverlapAudio>? openAudio,
      Func<string, Stream>? openVoiceStream = null,
      OverlapRules? rules = null) {
    // Legacy seam: sets only the single-audio factory. That factory is consulted only for the
    // Loopback channel, so Microphone still comes from disk.
    ArgumentNullException.ThrowIfNull(engines);
    ArgumentNullException.ThrowIfNull(loggerFactory);
    _engines = engines;
    _logger = loggerFactory.CreateLogger<OverlapProcessor>();
    _legacyOpenAudio = openAudio;
    _openAudioChannel = null;
    _openVoiceStream = openVoiceStream!;
    _rules = rules ?? OverlapRules.Default;
  }

  // Канальный шов: каждый канал получает свой звук.
  internal OverlapProcessor(
      OverlapEngines engines,
      ILoggerFactory loggerFactory,
      Func<OverlapClaim, AudioChannelKind, IOverlapAudio>? openAudioChannel,
      Func<string, Stream> openVoiceStream,
      OverlapRules? rules) {
    // Channel seam: sets only the per-channel factory. It takes priority over every other way of
    // opening audio.
    ArgumentNullException.ThrowIfNull(engines);
    ArgumentNullException.ThrowIfNull(loggerFactory);
    _engines = engines;
    _logger = loggerFactory.CreateLogger<OverlapProcessor>();
    _legacyOpenAudio = null;
    _openAudioChannel = openAudioChannel;
    _openVoiceStream = openVoiceStream;
    _rules = rules ?? OverlapRules.Default;
  }

  // Разговор

  /// <summary>
  /// Обработать спорные моменты сессии: автоматически после финального прохода
  /// или по пользовательскому запуску.
  /// </summary>
  public Task<OverlapBatchResult> ProcessSessionAsync(
      SessionStore store,
      long sessionId,
      IReadOnlyList<long>? momentIds = null,
      OverlapRunOptions? options = null,
      IProgress<OverlapProgress>? progress = null,
      CancellationToken cancellationToken = default)
    => ProcessStoredAsync(store, sessionId, momentIds, options ?? new OverlapRunOptions(), progress, cancellationToken);

  /// <summary>
  /// Claims the moments, runs them and always releases the claim. If cancellation hits during the
  /// claim itself, the method returns Interrupted with no results and does not call release,
  /// because nothing was claimed.
  /// </summary>
  public async Task<OverlapBatchResult> ProcessStoredAsync(
      SessionStore store,
      long sessionId,
      IReadOnlyList<long>? momentIds,
      OverlapRunOptions options,
      IProgress<OverlapProgress>? progress,
      CancellationToken cancellationToken) {
    ArgumentNullException.ThrowIfNull(store);
    ArgumentNullException.ThrowIfNull(options);
    var started = Stopwatch.GetTimestamp();
    OverlapClaim claim;
    try {
      claim = await store.ClaimOverlapProcessingAsync(sessionId, momentIds, cancellationToken).ConfigureAwait(false);
    } catch (OperationCanceledException) {
      return Finish(OverlapBatchOutcome.Interrupted, [], TimeSpan.Zero, 0, started);
    }
    try {
      return await RunClaimedAsync(store, claim, options, progress, started, cancellationToken)
          .ConfigureAwait(false);
    } finally {
      // Runs on success, on early stop and on exceptions. ReleaseAsync uses
      // CancellationToken.None, so a cancelled run still releases its ownership.
      await ReleaseAsync(store, claim).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Builds one ChannelContext per channel, then walks claim.Moments in their given order.
  /// Cancellation and out-of-memory are turned into batch outcomes here, and every opened channel
  /// audio is disposed at the end.
  /// </summary>
  private async Task<OverlapBatchResult> RunClaimedAsync(
      SessionStore store,
      OverlapClaim claim,
      OverlapRunOptions options,
      IProgress<OverlapProgress>? progress,
      long started,
      CancellationToken cancellationToken) {
    var results = new List<OverlapMomentResult>(claim.Moments.Count);
    var total = claim.Moments.Count;
    Report(progress, new OverlapProgress(OverlapPhase.Preparing, null, 0, total));
    _logger.LogInformation(
        "Обработка спорных моментов сессии #{SessionId}: моментов {Moments}, автоматическая {Automatic}",
        claim.SessionId, total, options.Automatic);
    // An empty claim completes at once: no audio is opened, no centroids are built, no speech
    // session is acquired, and CentroidsReady is not raised.
    if (total == 0) {
      return Finish(OverlapBatchOutcome.Completed, results, TimeSpan.Zero, 0, started);
    }
    // Центроиды считают из звука каждого канала, который запуску понадобился, —
    // только для каналов с моментами.
    Dictionary<AudioChannelKind, ChannelContext> contexts = [];
    TimeSpan centroidsDuration = TimeSpan.Zero;
    var totalSpeakers = 0;
    try {
      // Distinct channels mean each audio is opened, and its centroids computed, only once. For
      // example, moments on Microphone, Loopback and Loopback give two contexts.
      var channels = claim.Moments.Select(m => m.Channel).Distinct().ToList();
      foreach (var channel in channels) {
        var (audio, failure) = OpenAudioForChannel(claim, channel);
        OverlapCentroidSet centroids;
        // A channel whose audio failed gets an empty centroid set. Its failure is kept in the
        // context and handed to every moment on that channel.
        if (audio != null && failure == null) {
          // Reported once for each channel whose audio opened, so a two-channel run reports the
          // Centroids phase twice.
          Report(progress, new OverlapProgress(OverlapPhase.Centroids, null, 0, total));
          var cStarted = Stopwatch.GetTimestamp();
          var utterances = claim.Utterances
              .Where(u => u.Channel == channel)
              .ToList();
          // Only utterances of this channel feed the centroids; each becomes an OverlapSpeech with
          // its sequence, bounds in milliseconds and speaker id.
          centroids = await OverlapCentroids
              .PrepareAsync([.. utterances.Select(u => new OverlapSpeech(u.Sequence, u.StartMs, u.EndMs, u.SpeakerId))], audio,
                  _engines.Embedder, _rules, _logger, cancellationToken)
              .ConfigureAwait(false);
          // Times and speaker counts add up across channels. For example, Microphone with 3 groups
          // in 1.2 s plus Loopback with 2 groups in 0.8 s gives 5 speakers and 2 s.
          var cDuration = WholeMilliseconds(Stopwatch.GetElapsedTime(cStarted));
          centroidsDuration += cDuration;
          totalSpeakers += centroids.Groups.Count;
        } else {
          centroids = new OverlapCentroidSet(
              new Dictionary<long, OverlapCentroid>(), new Dictionary<long, float[]>(), 0);
        }
        // Storing the context makes the finally block dispose this channel's audio even if a later
        // channel throws.
        contexts[channel] = new ChannelContext {
          Channel = channel,
          Audio = audio,
          Failure = failure,
          Centroids = centroids
        };
      }
      // Raised once, after all channels are prepared, with the summed totals; Notify contains any
      // exception the handler throws.
      void NotifyCentroidsReady() => CentroidsReady?.Invoke(totalSpeakers, centroidsDuration);
      Notify(NotifyCentroidsReady);

    // ToDictionary throws on a duplicate utterance sequence. Each moment's main utterance is then
    // looked up here by the moment's Sequence.
    var bySequence = claim.Utterances.ToDictionary(item => item.Sequence);
    // Одна сессия распознавания на все моменты запуска.
    using var session = _engines.Speech.AcquireSession();
    for (var index = 0; index < total; index++) {
      // Checked before each moment. The throw is caught below and turns into Interrupted, keeping
      // the results of moments already finished.
      cancellationToken.ThrowIfCancellationRequested();
      var moment = claim.Moments[index];
      Report(progress, new OverlapProgress(OverlapPhase.Moment, moment.MomentId, index, total));
      // Always present, because the contexts were built from exactly the channels of these
      // moments.
      var ctx = contexts[moment.Channel];
      // Returns an optional result, which is recorded when not null, and an optional stop outcome
      // that ends the whole batch.
      var (result, stop) = await ProcessMomentAsync(
              store, claim, moment, bySequence[moment.Sequence], ctx.Audio, ctx.Centroids,
              options, ctx.Failure, cancellationToken)
          .ConfigureAwait(false);
      if (result is not null) {
        results.Add(result);
      }
      // An early stop returns at once with the results collected so far, including the result of
      // this moment if it had one.
      if (stop is { } stopOutcome) {
        return Finish(stopOutcome, results, centroidsDuration, totalSpeakers, started);
      }
    }
    // Final progress reports index equal to total with no moment id, marking the loop as done.
    Report(progress, new OverlapProgress(OverlapPhase.Moment, null, total, total));
    return Finish(OverlapBatchOutcome.Completed, results, centroidsDuration, totalSpeakers, started);
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      return Finish(OverlapBatchOutcome.Interrupted, results, centroidsDuration, totalSpeakers, started);
    } catch (Exception e) when (OverlapMomentRunner.IsOutOfMemory(e)) {
      _logger.LogError(e, "Обработка спорных моментов сессии #{SessionId}: нехватка памяти при подготовке", claim.SessionId);
      return Finish(OverlapBatchOutcome.OutOfMemory, results, centroidsDuration, totalSpeakers, started);
    } finally {
      // Disposes the audio of every prepared channel; contexts with no audio do nothing.
      foreach (var ctx in contexts.Values) {
        ctx.Dispose();
      }
    }
  }

  /// <summary>
  /// Открывает звук одного канала: через канальную фабрику, прежнюю фабрику звука
  /// собеседников или файл канала на диске.
  /// </summary>
  private (IOverlapAudio? Audio, OverlapFailure? Failure) OpenAudioForChannel(OverlapClaim claim, AudioChannelKind channel) {
    // Opening order: the per-channel factory first, then the legacy factory (Loopback only), then
    // the file on disk. A factory that returns null maps to AudioNotRetained.
    // OverlapAudioException maps to AudioUnreadable, and any other exception propagates.
    if (_openAudioChannel != null) {
      try {
        var opened = _openAudioChannel(claim, channel);
        return opened != null
            ? (opened, null)
            : (null, OverlapFailure.AudioNotRetained);
      } catch (OverlapAudioException e) {
        _logger.LogWarning(e, "Звук канала {Channel} сессии #{SessionId} не открылся",
            channel, claim.SessionId);
        return (null, OverlapFailure.AudioUnreadable);
      }
    }
    // Only reached when no per-channel factory exists. The Microphone channel skips the legacy
    // factory and goes to the disk path.
    if (channel == AudioChannelKind.Loopback && _legacyOpenAudio != null) {
      try {
        return (_legacyOpenAudio(claim), null);
      } catch (OverlapAudioException e) {
        _logger.LogWarning(e, "Звук собеседников сессии #{SessionId} не открылся", claim.SessionId);
        return (null, OverlapFailure.AudioUnreadable);
      }
    }
    // Microphone uses MicPath and MicDuration, which is nullable and treated as zero when missing.
    // Loopback uses LoopbackPath and LoopbackDuration as recorded.
    var path = channel == AudioChannelKind.Microphone ? claim.MicPath : claim.LoopbackPath;
    var duration = channel == AudioChannelKind.Microphone
        ? claim.MicDuration ?? TimeSpan.Zero
        : claim.LoopbackDuration;
    // A blank path or a missing file means the audio was not kept, which is distinct from a file
    // that exists but cannot be read.
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
      _logger.LogWarning("Звук канала {Channel} сессии #{SessionId} отсутствует на диске ({Path})",
          channel, claim.SessionId, path);
      return (null, OverlapFailure.AudioNotRetained);
    }
    try {
      return (StoredOverlapAudio.Open(path, duration), null);
    } catch (OverlapAudioException e) {
      _logger.LogWarning(e, "Звук канала {Channel} сессии #{SessionId} повреждён или не читается",
          channel, claim.SessionId);
      return (null, OverlapFailure.AudioUnreadable);
    }
  }

  /// <summary>
  /// Снимает владение. Сбой — только предупреждение: владельца снимет следующее
  /// открытие хранилища.
  /// </summary>
  private async Task ReleaseAsync(SessionStore store, OverlapClaim claim) {
    // Swallows every exception and only logs it, so a failing release never hides the run's result
    // or its exception.
    try {
      await store.ReleaseOverlapProcessingAsync(claim, CancellationToken.None).ConfigureAwait(false);
    } catch (Exception e) {
      _logger.LogWarning(e,
          "Не удалось освободить обработку сессии #{SessionId}: владельца снимет следующее открытие хранилища",
          claim.SessionId);
    }
  }

  /// <summary>
  /// Получатель событий — логика приложения: его сбой не должен оборвать обработку.
  /// </summary>
  private void Notify(Action action) {
    // Runs an application event handler and logs any exception it throws instead of letting it
    // stop processing.
    try {
      action();
    } catch (Exception e) {
      _logger.LogWarning(e, "Получатель событий обработки бросил исключение");
    }
  }

  /// <summary>
  /// Ignores a null progress and swallows every exception the receiver throws.
  /// </summary>
  private static void Report(IProgress<OverlapProgress>? progress, OverlapProgress value) {
    try {
      progress?.Report(value);
    } catch (Exception) {
      // Получатель прогресса — логика приложения: его сбой не должен оборвать обработку.
    }
  }

  /// <summary>
  /// Total time runs from the timestamp taken before the claim. The moments list is passed through
  /// as is, even when partial.
  /// </summary>
  private static OverlapBatchResult Finish(OverlapBatchOutcome outcome, List<OverlapMomentResult> moments, TimeSpan centroids, int speakers, long started) {
          return new OverlapBatchResult(
              outcome, moments, centroids, speakers, WholeMilliseconds(Stopwatch.GetElapsedTime(started)));
  }

  /// <summary>
  /// Truncates toward zero to whole milliseconds: 1234.9 ms becomes 1234 ms.
  /// </summary>
  private static TimeSpan WholeMilliseconds(TimeSpan value) => TimeSpan.FromMilliseconds((long)value.TotalMilliseconds);

  // Момент

  private Task<(OverlapMomentComputation? Computation, OverlapFailure? Failure)> ComputeAsync(
      OverlapClaim claim,
      OverlapClaimMoment moment,
      OverlapClaimUtterance main,
      IOverlapAudio audio,
      OverlapCentroidSet centroids,
      string? dumpDirectory,
      CancellationToken cancellationToken)
    => ComputeAsync(
        audio,
        () => BuildInput(moment, main, centroids),
        dumpDirectory,
        $"#{moment.MomentId} сессии #{claim.SessionId}",
        cancellationToken);

  /// <summary>
  /// Missing audio yields AudioUnreadable without building the input. A fresh runner is created for
  /// each moment. A stage failure reports its own Failure, other errors become Unexpected, and
  /// cancellation, store errors and out-of-memory propagate.
  /// </summary>
  private async Task<(OverlapMomentComputation? Computation, OverlapFailure? Failure)> ComputeAsync(
      IOverlapAudio? audio,
      Func<OverlapMomentInput> buildInput,
      string? dumpDirectory,
      string label,
      CancellationToken cancellationToken) {
    if (audio is null) {
      return (null, OverlapFailure.AudioUnreadable);
    }
    try {
      var runner = new OverlapMomentRunner(_engines, audio, _rules, _logger, dumpDirectory);
      // The input is built inside the try, so an exception while building it is also turned into a
      // failure for this moment.
      var computation = await runner.RunAsync(buildInput(), cancellationToken).ConfigureAwait(false);
      return (computation, null);
    } catch (OverlapMomentException e) {
      _logger.LogWarning(e.InnerException, "Момент {Label}: сбой этапа {Failure}", label, e.Failure);
      return (null, e.Failure);
    } catch (Exception e) when (e is not OperationCanceledException and not SessionStoreException
        && !OverlapMomentRunner.IsOutOfMemory(e)) {
      // Сбой вычисления одного момента не обрывает запуск.
      _logger.LogError(e, "Момент {Label}: непредвиденный сбой", label);
      return (null, OverlapFailure.Unexpected);
    }
  }

  /// <summary>
  /// Записывает склейку основного голоса и склейку второго голоса под следующим
  /// поколением; при сбое уже записанный файл стирается.
  /// </summary>
  private (WrittenVoice? Voice, OverlapFailure? Failure) WriteVoice(
      SessionStore store,
      OverlapClaim claim,
      OverlapClaimMoment moment,
      float[] secondStream,
      float[] mainStream
      ) {
    // Holds the main-voice path once that file is written, so a failure while writing the second
    // voice erases it.
    string? voicePath = null;
    try {
      // Both files are written under the next generation, for example 3 becomes 4. SuccessRecord
      // stores the same incremented value when a voice was written.
      var generation = moment.VoiceGeneration + 1;
      // The main-voice file is written first, with flag true; its writer is disposed before the
      // second-voice writer is created, with flag false.
      using (var mainWriter = OverlapVoiceWriter.Create(store.RootDirectory, claim.Uid, moment.Sequence, generation, _openVoiceStream, true)) {
        mainWriter.Write(mainStream);
        voicePath = mainWriter.RelativePath;
      }
      using var voiceWriter = OverlapVoiceWriter.Create(store.RootDirectory, claim.Uid, moment.Sequence, generation, _openVoiceStream, false);
      var (voiceBytes, duration) = voiceWriter.Write(secondStream);
      // The returned record describes only the second-voice file; the main-voice path is not
      // returned.
      return (new WrittenVoice(voiceWriter.RelativePath, voiceBytes, duration), null);
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      if (voicePath is not null) {
        store.EraseOverlapFiles(claim.SessionId, [voicePath]);
      }
      _logger.LogWarning(e, "Момент #{MomentId} сессии #{SessionId}: файл голоса не записан",
          moment.MomentId, claim.SessionId);
      return (null, OverlapFailure.VoiceNotWritten);
    } catch (Exception e) when (e is not OperationCanceledException && !OverlapMomentRunner.IsOutOfMemory(e)) {
      if (voicePath is not null) {
        store.EraseOverlapFiles(claim.SessionId, [voicePath]);
      }
      _logger.LogError(e, "Момент #{MomentId} сессии #{SessionId}: непредвиденный сбой записи файла голоса",
          moment.MomentId, claim.SessionId);
      return (null, OverlapFailure.Unexpected);
    }
  }

  /// <summary>
  /// Возвращает вклад реплики из центроида текущего голоса в центроид исходного.
  /// </summary>
  private static Dictionary<long, OverlapCentroid> RevertTransfer(
      IReadOnlyDictionary<long, OverlapCentroid> groups,
      long current,
      long original,
      float[] vector,
      long samples) {
    // Works on a copy of the dictionary and on copied Sum arrays, so the groups passed in are not
    // changed. For example, current Sum [10] with Weight 5 minus vector [1] times 2 samples gives
    // [8] and Weight 3. An original group that does not exist yet gets [2] and Weight 2.
    var values = new Dictionary<long, OverlapCentroid>(groups);
    if (values.TryGetValue(current, out var persistedCurrent)) {
      var sum = persistedCurrent.Sum.ToArray();
      // Both loops stop at the shorter of the two lengths, so a vector of a different size changes
      // only the overlapping dimensions.
      for (var i = 0; i < sum.Length && i < vector.Length; i++) {
        sum[i] -= (double)samples * vector[i];
      }
      var weight = persistedCurrent.Weight - samples;
      // A weight that drops to zero or below removes the current group entirely instead of keeping
      // an empty centroid.
      if (weight > 0) {
        values[current] = new OverlapCentroid(sum, weight);
      } else {
        values.Remove(current);
      }
    }
    var originalSum = values.TryGetValue(original, out var persistedOld)
        ? persistedOld.Sum.ToArray()
        : new double[vector.Length];
    for (var i = 0; i < originalSum.Length && i < vector.Length; i++) {
      originalSum[i] += (double)samples * vector[i];
    }
    values[original] = new OverlapCentroid(originalSum, (persistedOld?.Weight ?? 0) + samples);
    return values;
  }

  private OverlapResultRecord SuccessRecord(
      OverlapClaimMoment moment,
      OverlapClaimUtterance main,
      OverlapDecision decision,
      WrittenVoice? voice,
      OverlapMomentComputation computation,
      OverlapRunOptions options
      ) {
    // Set only when nothing is transferred now, the moment was earlier moved from some speaker,
    // and the main utterance's speaker was set automatically by overlap processing. The record
    // then asks to restore that move.
    var ambiguousAuto = decision.TransferGroup is null
        && moment.MovedFromSpeakerId is not null
        && main.Source == UtteranceSpeakerSource.OverlapAuto;
    // Voice bounds are filled only when a voice file was written. The original main text is kept
    // only when refinement changed state, taking Text first and RecognizedText if Text is null.
    return new(
          moment.MomentId,
          moment.Revision,
          MainSpeakerIdAtStart: main.SpeakerId,
          State: decision.Outcome,
          Failure: null,
          Text: decision.SecondText,
          VoiceStart: voice is not null ? computation.VoiceStart : null,
          VoiceEnd: voice is not null ? computation.VoiceEnd : null,
          SecondSpeakerId: decision.SecondGroup,
          TransferSpeakerId: decision.TransferGroup,
          RestoreFromAutoMove: ambiguousAuto,
          HintSpeakerId: decision.HintGroup,
          SameVoiceHint: decision.SameVoiceHint,
          VoiceRelativePath: voice?.RelativePath,
          VoiceBytes: voice?.Bytes,
          VoiceDuration: voice?.Duration,
          VoiceGeneration: voice is null ? moment.VoiceGeneration : moment.VoiceGeneration + 1,
          Automatic: options.Automatic,
          MainRefinedText: computation.RefinedMainText,
          MainRefinedState: computation.RefinementState,
          MainOriginalText: computation.RefinementState == OverlapRefinementState.None
              ? null
              : (main.Text ?? main.RecognizedText));
  }

  /// <summary>
  /// A failed moment keeps its voice generation unchanged and carries no text, speakers, voice or
  /// refinement.
  /// </summary>
  private static OverlapResultRecord FailedRecord(
      OverlapClaimMoment moment,
      OverlapClaimUtterance main,
      OverlapFailure failure,
      OverlapRunOptions options) =>
      new(
          moment.MomentId,
          moment.Revision,
          MainSpeakerIdAtStart: main.SpeakerId,
          State: OverlapMomentState.Failed,
          Failure: failure,
          Text: null,
          VoiceStart: null,
          VoiceEnd: null,
          SecondSpeakerId: null,
          TransferSpeakerId: null,
          RestoreFromAutoMove: false,
          HintSpeakerId: null,
          SameVoiceHint: false,
          VoiceRelativePath: null,
          VoiceBytes: null,
          VoiceDuration: null,
          VoiceGeneration: moment.VoiceGeneration,
          Automatic: options.Automatic,
          MainRefinedText: null,
          MainRefinedState: OverlapRefinementState.None,
          MainOriginalText: null);

  /// <summary>
  /// The speaker a transfer came from is reported only when the record actually transfers; voice
  /// bounds appear only when a voice was written.
  /// </summary>
  private static OverlapMomentDiagnostics Diagnostics(OverlapMomentComputation computation, WrittenVoice? voice, OverlapResultRecord record) {
          var d = computation.Decision;
          return new OverlapMomentDiagnostics(
              d.MainStream,
              d.MainOwn,
              d.MainBestOther,
              d.SecondBest,
              d.SecondGroup,
              record.TransferSpeakerId is not null ? record.MainSpeakerIdAtStart : null,
              d.TransferGroup,
              d.HintGroup,
              d.SecondText,
              voice is not null ? computation.VoiceStart : null,
              voice is not null ? computation.VoiceEnd : null);
  }

  /// <summary>
  /// A null path is a no-op, so callers can pass a path that was never written.
  /// </summary>
  private static void EraseWritten(SessionStore store, OverlapClaim claim, string? relativePath) {
    if (relativePath is not null) {
      store.EraseOverlapFiles(claim.SessionId, [relativePath]);
    }
  }

  // Рабочий файл

  /// <summary>
  /// Обработать спорные моменты рабочего файла: тот же конвейер, что у разговора,
  /// но границы реплик — из рабочего звука, а распознанные тексты передаёт
  /// вызывающий код.
  /// </summary>
  public async Task<OverlapBatchResult> ProcessWorkingAudioAsync(
      string iazdPath,
      DiarizationResult diarization,
      IReadOnlyDictionary<long, string> recognizedTexts,
      OverlapRunOptions options,
      IProgress<OverlapProgress>? progress,
      CancellationToken cancellationToken) {
    // A failure to open the audio is not fatal. Audio stays null, the spans are empty, and each
    // moment then reports an audio failure. This method owns the audio and disposes it.
    ArgumentException.ThrowIfNullOrEmpty(iazdPath);
    ArgumentNullException.ThrowIfNull(diarization);
    ArgumentNullException.ThrowIfNull(recognizedTexts);
    ArgumentNullException.ThrowIfNull(options);
    WorkingOverlapAudio? audio = null;
    try {
      audio = WorkingOverlapAudio.Open(iazdPath);
    } catch (OverlapAudioException e) {
      _logger.LogWarning(e, "Рабочий звук не открылся: моменты получат ошибку звука");
    }
    try {
      return await ProcessWorkingAsync(
              audio,
              audio?.Spans ?? new Dictionary<long, (long, long)>(),
              diarization,
              recognizedTexts,
              options,
              progress,
              cancellationToken)
          .ConfigureAwait(false);
    } finally {
      audio?.Dispose();
    }
  }

  /// <summary>
  /// Проход по моментам рабочего файла по той же схеме, что и у разговора.
  /// </summary>
  internal async Task<OverlapBatchResult> ProcessWorkingAsync(
      IOverlapAudio? audio,
      IReadOnlyDictionary<long, (long StartMs, long EndMs)> spans,
      DiarizationResult diarization,
      IReadOnlyDictionary<long, string> recognizedTexts,
      OverlapRunOptions options,
      IProgress<OverlapProgress>? progress,
      CancellationToken cancellationToken) {
    // Moments run ordered by overlap start sample, with ties broken by sequence; a null detection
    // list counts as empty.
    var started = Stopwatch.GetTimestamp();
    List<OverlapMomentResult> results = [];
    var moments = (diarization.OverlapDetections ?? Array.Empty<OverlapDetection>())
        .OrderBy(item => item.OverlapStartSample)
        .ThenBy(item => item.Sequence)
        .ToList();
    var total = moments.Count;
    Report(progress, new OverlapProgress(OverlapPhase.Preparing, null, 0, total));
    _logger.LogInformation("Обработка спорных моментов рабочего файла: моментов {Moments}", total);
    if (total == 0) {
      return Finish(OverlapBatchOutcome.Completed, results, TimeSpan.Zero, 0, started);
    }
    // Only assignments with a cluster are kept; ToDictionary throws if two assignments share a
    // sequence.
    var groupOf = diarization.Assignments
        .Where(item => item.Cluster is not null)
        .ToDictionary(item => item.Sequence, item => item.Cluster!.Value);
    TimeSpan centroidsDuration = TimeSpan.Zero;
    int speakers = 0;
    try {
      Report(progress, new OverlapProgress(OverlapPhase.Centroids, null, 0, total));
      var centroidsStarted = Stopwatch.GetTimestamp();
      // Centroid input uses only sequences that have both a cluster and a span, sorted by
      // sequence. Without audio, the centroid set is empty.
      var centroids = audio is null
          ? new OverlapCentroidSet(
              new Dictionary<long, OverlapCentroid>(), new Dictionary<long, float[]>(), 0)
          : await OverlapCentroids.PrepareAsync(
                  [.. groupOf
                      .Where(pair => spans.ContainsKey(pair.Key))
                      .OrderBy(pair => pair.Key)
                      .Select(pair => new OverlapSpeech(
                          pair.Key, spans[pair.Key].StartMs, spans[pair.Key].EndMs, pair.Value))],
                  audio,
                  _engines.Embedder,
                  _rules,
                  _logger,
                  cancellationToken)
              .ConfigureAwait(false);
      centroidsDuration = WholeMilliseconds(Stopwatch.GetElapsedTime(centroidsStarted));
      speakers = centroids.Groups.Count;
      // The lambda reads speakers and centroidsDuration, which are already set at this point.
      Notify(() => CentroidsReady?.Invoke(speakers, centroidsDuration));
      // One speech session covers every working-file moment and is disposed when the loop leaves
      // this block.
      using var session = _engines.Speech.AcquireSession();
      for (var index = 0; index < total; index++) {
        cancellationToken.ThrowIfCancellationRequested();
        var detection = moments[index];
        Report(progress, new OverlapProgress(OverlapPhase.Moment, detection.Sequence, index, total));
        // Returns the moment's result and a flag. When the flag is set, the batch ends as
        // OutOfMemory without adding that result.
        var (result, outOfMemory) = await ProcessWorkingMomentAsync(
                audio, spans, detection, groupOf, recognizedTexts, centroids, options, cancellationToken)
            .ConfigureAwait(false);
        if (outOfMemory) {
          return Finish(OverlapBatchOutcome.OutOfMemory, results, centroidsDuration, speakers, started);
        }
        results.Add(result);
      }
      Report(progress, new OverlapProgress(OverlapPhase.Moment, null, total, total));
      return Finish(OverlapBatchOutcome.Completed, results, centroidsDuration, speakers, started);
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      return Finish(OverlapBatchOutcome.Interrupted, results, centroidsDuration, speakers, started);
    } catch (Exception e) when (OverlapMomentRunner.IsOutOfMemory(e)) {
      _logger.LogError(e, "Обработка спорных моментов рабочего файла: нехватка памяти при подготовке");
      return Finish(OverlapBatchOutcome.OutOfMemory, results, centroidsDuration, speakers, started);
    }
  }

  /// <summary>
  /// Uses the detection sequence for both identifying fields and reports zero centroid time plus
  /// the time elapsed since started.
  /// </summary>
  private static OverlapMomentResult WorkingFailure(long sequence, OverlapFailure failure, long started) =>
      new(sequence, sequence, OverlapMomentState.Failed, failure, false, false, false, false,
          TimeSpan.Zero, WholeMilliseconds(Stopwatch.GetElapsedTime(started)), null);

  /// <param name="RelativePath">Путь файла второго голоса относительно хранилища.</param>
  /// <param name="Bytes">Размер записанного файла.</param>
  /// <param name="Duration">Длительность записанного звука.</param>
  private sealed record WrittenVoice(string RelativePath, long Bytes, TimeSpan Duration);

  /// <summary>
  /// Всё, что нужно одному каналу обработки: его звук, причина, по которой звука
  /// нет, и центроиды его голосов.
  /// </summary>
  private sealed class ChannelContext : IDisposable {
    /// <summary>
    /// Groups what one channel needs: its audio, the reason it has none, and its centroids.
    /// </summary>
    public required AudioChannelKind Channel { get; init; }
    public IOverlapAudio? Audio { get; init; }
    public OverlapFailure? Failure { get; init; }
    public required OverlapCentroidSet Centroids { get; init; }

    /// <summary>
    /// Disposes only the audio; a context whose audio failed to open has nothing to release.
    /// </summary>
    public void Dispose() => Audio?.Dispose();
  }
}
