/*
 * Re-runs speech recognition over the stored audio of a finished session, one WAV per selected
 * channel, and then writes the new utterances back to the session store. RetranscribeAsync checks
 * the session and resolves the files before any decoding starts. It then feeds each file chunk by
 * chunk through a voice activity segmenter whose callback recognizes each segment and collects it
 * as an utterance. Next it optionally clusters each channel's utterances into speakers and maps
 * those clusters to the session's participants. Last, it replaces the stored utterances and
 * rescans overlap moments. Progress, the ETA and the RTF all come from one start timestamp taken
 * from the injected TimeProvider.
 */
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using torraVik.Core.Speech;
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Transcription.Retranscription;

public sealed class RetranscriptionRunner : IRetranscriptionRunner
{
    /// <summary>
    /// Holds the session read before the run, receives the atomic utterance replacement, and
    /// receives the per-channel overlap rescans afterwards.
    /// </summary>
    private readonly SessionStore _store;
    private readonly ISpeechEngine _speechEngine;
    private readonly ILogger<RetranscriptionRunner> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Both diarizers are optional. The directly injected one wins; with neither, clustering is
    /// skipped and every utterance keeps cluster 0.
    /// </summary>
    private readonly Diarization.ISpeakerDiarizer? _diarizer;
    private readonly Diarization.SessionDiarizer? _sessionDiarizer;

    /// <summary>
    /// Set after clustering and before the database write, so a caller can still read the latest
    /// run's utterances if the store call fails. Only the out-of-memory path resets these two to
    /// empty.
    /// </summary>
    public IReadOnlyList<RetranscribedUtterance> LastUtterances { get; private set; } = Array.Empty<RetranscribedUtterance>();
    public IReadOnlyList<SpeakerMappingResult> LastSpeakerMappings { get; private set; } = Array.Empty<SpeakerMappingResult>();

    public RetranscriptionRunner(
        SessionStore store,
        ISpeechEngine speechEngine,
        ILoggerFactory loggerFactory,
        TimeProvider? timeProvider = null,
        Diarization.ISpeakerDiarizer? diarizer = null,
        Diarization.SessionDiarizer? sessionDiarizer = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(speechEngine);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        _store = store;
        _speechEngine = speechEngine;
        _logger = loggerFactory.CreateLogger<RetranscriptionRunner>();
        // Falls back to the system clock; a test clock here controls progress throttling, the ETA
        // and the reported elapsed time.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _diarizer = diarizer;
        _sessionDiarizer = sessionDiarizer;
    }

    public async Task<RetranscriptionResult> RetranscribeAsync(
        long sessionId,
        RetranscriptionOptions options,
        IProgress<RetranscriptionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A token that is already cancelled throws here, before any progress beyond the Validating
        // report; the same goes for the validation errors below, which sit outside the try block
        // and so never report the Failed stage.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new RetranscriptionProgress(RetranscriptionStage.Validating, null, TimeSpan.Zero, TimeSpan.Zero, 0, null));

        _logger.LogInformation("Запуск повторной транскрибации сессии #{SessionId}, целевые каналы: {Channel}", sessionId, options.TargetChannel);

        var session = await _store.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            _logger.LogWarning("Сессия #{SessionId} не найдена в хранилище", sessionId);
            throw new RetranscriptionException(RetranscriptionErrorCode.SessionNotFound, $"Сессия #{sessionId} не найдена в хранилище.");
        }

        // Both the stored state and the live recording flag are checked, so a session counts as
        // active if either one says so.
        if (session.Summary.State is StoredSessionState.Recording || session.Summary.IsRecordingNow)
        {
            _logger.LogWarning("Сессия #{SessionId} сейчас записывается (активна)", sessionId);
            throw new RetranscriptionException(RetranscriptionErrorCode.SessionIsActive, $"Сессия #{sessionId} находится в активном состоянии записи. Повторная транскрибация возможна только для завершённых созвонов.");
        }

        // Данные для целевых каналов
        var channels = GetChannels(options.TargetChannel);
        var resolvedFiles = new List<(AudioChannelKind Channel, string FilePath)>();

        foreach (var channel in channels)
        {
            // Every target file is resolved and checked to exist before any decoding starts, so a
            // missing second channel fails fast instead of after the first channel is recognized.
            var path = ResolveAudioPath(session, channel, options);
            if (!File.Exists(path))
            {
                _logger.LogWarning("Аудиофайл для канала {Channel} не найден: {Path}", channel, path);
                throw new RetranscriptionException(RetranscriptionErrorCode.AudioFileNotFound, $"Аудиофайл для канала {channel} не найден: {path}");
            }
            resolvedFiles.Add((channel, path));
        }

        // Рассчитываем суммарную длительность аудио для вычисления прогресса
        var totalAudioDuration = TimeSpan.Zero;
        // Opens each file once just to read its duration, so that progress percentages cover all
        // channels together from the start.
        foreach (var file in resolvedFiles)
        {
            using var tempReader = RetranscriptionAudioReader.Open(file.FilePath, 1920);
            totalAudioDuration += tempReader.TotalDuration;
        }

        _logger.LogInformation("Сессия #{SessionId}: суммарная длительность аудио {Duration:c} по {Count} каналу(ам)", sessionId, totalAudioDuration, resolvedFiles.Count);

        // The engine session is held until the method returns, which covers recognition,
        // diarization and the database write alike.
        using var _ = _speechEngine.AcquireSession();

        var elapsedTimestamp = _timeProvider.GetTimestamp();
        var utterances = new List<RetranscribedUtterance>();
        var processedTotal = TimeSpan.Zero;

        try
        {
            foreach (var file in resolvedFiles)
            {
                var channel = file.Channel;
                var filePath = file.FilePath;

                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogInformation("Начало распознавания канала {Channel} по файлу {Path}", channel, filePath);

                using var reader = RetranscriptionAudioReader.Open(filePath, 1920);
                using var vad = _speechEngine.CreateVoiceActivityDetector(new VadOptions());

                var channelUtterances = new List<RetranscribedUtterance>();

                // The callback runs synchronously for each segment the segmenter emits. It
                // recognizes the samples, drops segments whose trimmed text is empty, and keeps
                // the raw samples on the utterance for later diarization.
                var segmenter = new SpeechSegmenter(channel, vad, new VadOptions(), segment =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var rawText = _speechEngine.Recognizer.Recognize(segment.Samples).Text;
                    var text = rawText?.Trim();
                    if (string.IsNullOrEmpty(text))
                    {
                        return;
                    }

                    // Start and end come from absolute sample indices within the file. The end
                    // index is the start plus the segment length, so adjacent segments do not
                    // overlap.
                    var startMs = (long)AudioTimestamp.ToTime(segment.StartIndex).TotalMilliseconds;
                    var endMs = (long)AudioTimestamp.ToTime(segment.StartIndex + segment.Samples.Length).TotalMilliseconds;

                    channelUtterances.Add(new RetranscribedUtterance(channel, startMs, endMs, text, segment.Samples));
                });

                var buffer = new float[reader.ChunkSamples];
                var sampleOffset = 0L;
                var lastProgressReport = _timeProvider.GetUtcNow();

                progress?.Report(new RetranscriptionProgress(
                    RetranscriptionStage.DecodingAudio,
                    channel,
                    processedTotal,
                    totalAudioDuration,
                    CalculatePercent(processedTotal, totalAudioDuration),
                    CalculateEta(processedTotal, totalAudioDuration, elapsedTimestamp)));

                // Reads until ReadChunkAsync returns zero. The sample offset passed to the
                // segmenter is the running count of samples read so far in this file.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = await reader.ReadChunkAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // Конец файла
                        cancellationToken.ThrowIfCancellationRequested();
                        // Flush runs before this channel's utterances are copied into the shared
                        // list, so anything it reports through the callback is included. The
                        // channel's full file duration is then added to processedTotal, even
                        // though progress inside the loop was computed from samples.
                        segmenter.Flush();
                        utterances.AddRange(channelUtterances);
                        processedTotal += reader.TotalDuration;
                        _logger.LogInformation("Канал {Channel} успешно распознан: {Count} реплик", channel, channelUtterances.Count);
                        break;
                    }

                    segmenter.Samples(buffer.AsSpan(0, read), sampleOffset);
                    sampleOffset += read;

                    // TimeSpan.TicksPerSecond / 16000 is 625 ticks per sample, so 16000 samples
                    // read gives 10,000,000 ticks, which is one second.
                    var processedSinceChannel = TimeSpan.FromTicks(sampleOffset * (TimeSpan.TicksPerSecond / 16000));
                    var currentProcessedTotal = processedTotal + processedSinceChannel;
                    
                    var now = _timeProvider.GetUtcNow();
                    // Progress is throttled to at most one report per 500 ms of provider time. The
                    // stage shows RecognizingSpeech only after the first non-empty utterance of
                    // this channel.
                    if (now - lastProgressReport >= TimeSpan.FromMilliseconds(500))
                    {
                        lastProgressReport = now;
                        var percent = CalculatePercent(currentProcessedTotal, totalAudioDuration);
                        var eta = CalculateEta(currentProcessedTotal, totalAudioDuration, elapsedTimestamp);
                        var stage = channelUtterances.Count > 0 ? RetranscriptionStage.RecognizingSpeech : RetranscriptionStage.DecodingAudio;
                        progress?.Report(new RetranscriptionProgress(stage, channel, currentProcessedTotal, totalAudioDuration, percent, eta));
                    }
                }
            }

            // Clustering and matching run per channel over the combined utterance list, in the
            // same channel order as GetChannels.
            cancellationToken.ThrowIfCancellationRequested();

            // 2. & 3. Диаризация
            var finalMappings = new List<SpeakerMappingResult>();
            var finalizedUtterances = new List<RetranscribedUtterance>();
            var allOverlaps = new List<(AudioChannelKind Channel, IReadOnlyList<OverlapDetection> Detections)>();
            var diarizer = _diarizer ?? _sessionDiarizer?.Diarizer;

            foreach (var channel in channels)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var channelUtterances = utterances.Where(u => u.Channel == channel).ToList();

                // Суммарная длительность звука этого канала
                var totalDurMs = channelUtterances.Sum(u => Math.Max(0, u.EndMs - u.StartMs));

                // With auto-diarization off, every utterance gets cluster 0, the default mapping
                // receives the channel's summed speech time, and no overlaps are collected for the
                // channel.
                if (!options.AutoDiarize)
                {
                    _logger.LogInformation("Канал {Channel}: авто-диаризация отключена (AutoDiarize = false), назначение дефолтных спикеров", channel);

                    var mappings = SpeakerMapping.CreateDefaultMapping(channel, session.Speakers, totalDurMs);
                    finalMappings.AddRange(mappings);
                    finalizedUtterances.AddRange(channelUtterances.Select(u => u with { Cluster = 0 }));
                    continue;
                }

                progress?.Report(new RetranscriptionProgress(RetranscriptionStage.ClusteringSpeakers, channel, totalAudioDuration, totalAudioDuration, CalculatePercent(processedTotal, totalAudioDuration), CalculateEta(processedTotal, totalAudioDuration, elapsedTimestamp)));

                var channelWithClusters = new List<(RetranscribedUtterance Utterance, int ClusterValue)>();

                // Кластеризация только при наличии диаризатора
                if (diarizer is not null && channelUtterances.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    _logger.LogInformation("Канал {Channel}: кластеризация {Count} реплик через диаризатор", channel, channelUtterances.Count);

                    // Формируем DiarizationAudioBlock из накопленных блоков в RetranscribedUtterance.AudioSamples
                    var diarizationOptions = new Diarization.DiarizationOptions();
                    // An explicit threshold in the options applies to any channel. Without one,
                    // only the microphone channel overrides the default options, with 0.8.
                    if (options.DiarizationThreshold is not null)
                    {
                        diarizationOptions = diarizationOptions with { Threshold = options.DiarizationThreshold.Value };
                    }
                    else if (channel == AudioChannelKind.Microphone)
                    {
                        diarizationOptions = diarizationOptions with { Threshold = 0.8f };
                    }

                    var allBlocks = new List<Diarization.DiarizationAudioBlock>(channelUtterances.Count);
                    long cumulativeSampleOffset = 0;
                    // Blocks are laid out back to back in a logical sample timeline. If samples
                    // are missing, the length comes from the timestamps at 16000 per second: 1500
                    // ms gives 24000 samples.
                    for (int i = 0; i < channelUtterances.Count; i++)
                    {
                        var u = channelUtterances[i];
                        int samples = u.AudioSamples?.Length ?? (int)((u.EndMs - u.StartMs) * 16000L / 1000L);

                        allBlocks.Add(new Diarization.DiarizationAudioBlock(
                            Sequence: i,
                            StartSample: cumulativeSampleOffset,
                            Samples: samples,
                            DataOffset: 0));

                        cumulativeSampleOffset += samples;
                    }

                    // The render buffer is a separate layout from the blocks. Each block after the
                    // first starts 8000 samples past the previous one's end, and the gap stays
                    // zero. For blocks of 16000 and 24000 samples, StartSample is 0 and 16000,
                    // while the render starts are 0 and 24000.
                    var diarizationSamples = new float[Diarization.DiarizationInput.InputLength(cumulativeSampleOffset, allBlocks.Count)];
                    var renderBlockStarts = new int[allBlocks.Count];
                    int currentRenderOffset = 0;

                    for (int i = 0; i < allBlocks.Count; i++)
                    {
                        if (i > 0) currentRenderOffset += 8000;
                        renderBlockStarts[i] = currentRenderOffset;

                        var sourceSamples = channelUtterances[i].AudioSamples;
                        if (sourceSamples is not null)
                        {
                            // The copy is capped at the block length. An utterance without samples
                            // leaves its block region zero-filled.
                            Array.Copy(sourceSamples, 0, diarizationSamples, currentRenderOffset, Math.Min(sourceSamples.Length, allBlocks[i].Samples));
                        }

                        currentRenderOffset += allBlocks[i].Samples;
                    }

                    var diarizationInput = new Diarization.DiarizationInput(diarizationSamples, allBlocks, renderBlockStarts, cumulativeSampleOffset);

                    var segments = await diarizer.DiarizeAsync(diarizationInput.Samples, diarizationOptions, null, cancellationToken).ConfigureAwait(false);

                    // Назначаем кластеры сегментам Речи (SpeakerAssigner)
                    var assignment = Diarization.SpeakerAssigner.Assign(diarizationInput, segments, null);
                    if (assignment is not null)
                    {
                        // Обнаруживаем перекрытия речи (OverlapDetector)
                        var overlaps = OverlapDetector.DetectOverlaps(diarizationInput, segments, assignment, OverlapRules.Default);
                        // Microphone overlaps are discarded when the assignment found fewer than
                        // two speakers. Only channels with remaining detections are queued for the
                        // rescan after the database write.
                        if (channel == AudioChannelKind.Microphone && assignment.Speakers < 2)
                        {
                            overlaps = [];
                        }

                        if (overlaps.Count > 0)
                        {
                            allOverlaps.Add((channel, overlaps));
                        }
                    }

                    for (int i = 0; i < channelUtterances.Count; i++)
                    {
                        // Assignments are matched to utterances by index, which lines up with the
                        // block Sequence. A null assignment, a missing index or a null cluster
                        // each fall back to cluster 0.
                        var assignedCluster = (assignment is not null && i < assignment.Assignments.Count)
                            ? assignment.Assignments[i].Cluster ?? 0
                            : 0;

                        channelWithClusters.Add((channelUtterances[i] with { Cluster = assignedCluster }, assignedCluster));
                    }
                }
                else
                {
                    for (int i = 0; i < channelUtterances.Count; i++)
                    {
                        channelWithClusters.Add((channelUtterances[i] with { Cluster = 0 }, 0));
                    }
                }

                finalizedUtterances.AddRange(channelWithClusters.Select(cu => cu.Utterance));

                // 3. Сопоставление
                progress?.Report(new RetranscriptionProgress(RetranscriptionStage.MatchingSpeakers, channel, totalAudioDuration, totalAudioDuration, CalculatePercent(processedTotal, totalAudioDuration), CalculateEta(processedTotal, totalAudioDuration, elapsedTimestamp)));

                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogInformation("Канал {Channel}: сопоставление участников по большинству времени речи", channel);

                // Clusters are mapped to participants using the session's existing speakers and
                // stored utterances together with the new clustered utterances.
                var mappingsChannel = SpeakerMapping.MapSpeakers(
                    channel,
                    session.Speakers,
                    session.Utterances,
                    channelWithClusters);

                finalMappings.AddRange(mappingsChannel);
            }

            // The finalized list carries cluster values. The raw recognition list is used only if
            // no utterance was finalized.
            LastUtterances = finalizedUtterances.Count > 0 ? finalizedUtterances : utterances;
            LastSpeakerMappings = finalMappings;

            // 4. Атомарная замена данных в БД
            progress?.Report(new RetranscriptionProgress(RetranscriptionStage.ReplacingDatabaseRecords, null, totalAudioDuration, totalAudioDuration, CalculatePercent(processedTotal, totalAudioDuration), CalculateEta(processedTotal, totalAudioDuration, elapsedTimestamp)));

            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogInformation("Сессия #{SessionId}: замена записей в БД (ReplaceUtterancesAtomicAsync)", sessionId);

            // The replacement covers only the target channel selection. It returns the stale
            // separated-voice files it deleted; only their count is used here.
            var staleFiles = await _store.ReplaceUtterancesAtomicAsync(
                sessionId,
                LastUtterances,
                LastSpeakerMappings,
                options.TargetChannel,
                cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Сессия #{SessionId}: замена в БД выполнена, стёрто {Count} файлов устаревших отделённых голосов", sessionId, staleFiles.Count);

            var totalOverlaps = 0;
            if (allOverlaps.Count > 0)
            {
                // Overlap moments are rescanned per channel only after the replacement succeeds,
                // and their counts are summed into the result.
                foreach (var overlapEntry in allOverlaps)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var count = await _store.RescanOverlapMomentsAsync(sessionId, overlapEntry.Channel, overlapEntry.Detections, cancellationToken).ConfigureAwait(false);
                    totalOverlaps += count;
                }
                _logger.LogInformation("Сессия #{SessionId}: обнаружено {Count} новых спорных моментов", sessionId, totalOverlaps);
            }

            // 5. Завершаем
            var elapsed = _timeProvider.GetElapsedTime(elapsedTimestamp);
            // RTF is processing time over audio time; 90 s spent on 300 s of audio gives 0.3. Zero
            // audio gives 0.
            var rtf = totalAudioDuration.TotalSeconds > 0
                ? elapsed.TotalSeconds / totalAudioDuration.TotalSeconds
                : 0.0;

            // Uses the mapping count when there is one, otherwise the number of distinct channels
            // that produced utterances, and zero for no utterances.
            var participantsCount = finalMappings.Count > 0
                ? finalMappings.Count
                : utterances.Count == 0 ? 0 : utterances.Select(u => u.Channel).Distinct().Count();

            progress?.Report(new RetranscriptionProgress(RetranscriptionStage.Completed, null, totalAudioDuration, totalAudioDuration, 100, TimeSpan.Zero));

            _logger.LogInformation(
                "Повторная транскрибация сессии #{SessionId} завершена: {Utterances} реплик, {Speakers} говорящих, RTF = {Rtf:F3}",
                sessionId,
                utterances.Count,
                participantsCount,
                rtf);

            return new RetranscriptionResult(
                sessionId,
                options.TargetChannel,
                utterances.Count,
                participantsCount,
                totalOverlaps,
                totalAudioDuration,
                elapsed,
                rtf);
        }
        catch (Exception ex) when (IsOutOfMemory(ex))
        {
            _logger.LogError(ex, "Нехватка памяти при выполнении повторной транскрибации сессии #{SessionId}", sessionId);
            utterances.Clear();
            LastUtterances = Array.Empty<RetranscribedUtterance>();
            LastSpeakerMappings = Array.Empty<SpeakerMappingResult>();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            progress?.Report(new RetranscriptionProgress(RetranscriptionStage.Failed, null, TimeSpan.Zero, totalAudioDuration, 0, null));
            throw new RetranscriptionException(RetranscriptionErrorCode.OutOfMemory, "Недостаточно оперативной памяти для выполнения повторной транскрибации.", ex);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Повторная транскрибация сессии #{SessionId} отменена", sessionId);
            progress?.Report(new RetranscriptionProgress(RetranscriptionStage.Cancelled, null, TimeSpan.Zero, totalAudioDuration, 0, null));
            throw;
        }
        catch (RetranscriptionException)
        {
            progress?.Report(new RetranscriptionProgress(RetranscriptionStage.Failed, null, TimeSpan.Zero, totalAudioDuration, 0, null));
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка повторной транскрибации сессии #{SessionId}", sessionId);
            progress?.Report(new RetranscriptionProgress(RetranscriptionStage.Failed, null, TimeSpan.Zero, totalAudioDuration, 0, null));
            throw new RetranscriptionException(RetranscriptionErrorCode.Unexpected, $"Сбой повторной транскрибации сессии #{sessionId}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Unknown enum values fall back to both channels, the same as Both, in
    /// microphone-then-loopback order.
    /// </summary>
    private static List<AudioChannelKind> GetChannels(RetranscriptionTargetChannel targetChannel) => targetChannel switch
    {
        RetranscriptionTargetChannel.Microphone => [AudioChannelKind.Microphone],
        RetranscriptionTargetChannel.Loopback => [AudioChannelKind.Loopback],
        RetranscriptionTargetChannel.Both => [AudioChannelKind.Microphone, AudioChannelKind.Loopback],
        _ => [AudioChannelKind.Microphone, AudioChannelKind.Loopback]
    };

    /// <summary>
    /// Разрешает путь к WAV-файлу канала: сначала переопределение из настроек <see cref="RetranscriptionOptions"/>,
    /// затем — запись сессии из БД. Если файла канала нет ни в настройках, ни в БД,
    /// выбрасывается <see cref="RetranscriptionException"/>.
    /// </summary>
    private static string? ResolveAudioPath(StoredSession session, AudioChannelKind channel, RetranscriptionOptions options)
    {
        // Приоритет ручного переопределения из настроек Settings
        if (channel == AudioChannelKind.Microphone && !string.IsNullOrWhiteSpace(options.CustomMicAudioPath))
        {
            return options.CustomMicAudioPath;
        }

        if (channel == AudioChannelKind.Loopback && !string.IsNullOrWhiteSpace(options.CustomLoopbackAudioPath))
        {
            return options.CustomLoopbackAudioPath;
        }

        // Only the first stored audio record for the channel is considered. It must be flagged as
        // existing and have a non-blank path.
        var stored = session.Audio.FirstOrDefault(a => a.Channel == channel);
        if (stored is null || !stored.Exists || string.IsNullOrWhiteSpace(stored.FullPath))
        {
            var channelStr = channel == AudioChannelKind.Microphone ? "микрофона" : "собеседников";
            throw new RetranscriptionException(RetranscriptionErrorCode.AudioFileNotFound, $"Аудиофайл для канала {channelStr} не найден (сессия #{session.Id}).");
        }

        return stored.FullPath;
    }

    /// <summary>
    /// Zero total audio counts as complete. Otherwise, 45 s of 180 s gives 25, clamped to 0–100.
    /// </summary>
    private static double CalculatePercent(TimeSpan processed, TimeSpan total)
    {
        if (total.TotalSeconds <= 0)
        {
            return 100.0;
        }

        return Math.Clamp(processed.TotalSeconds / total.TotalSeconds * 100.0, 0.0, 100.0);
    }

    private TimeSpan? CalculateEta(TimeSpan processed, TimeSpan total, long startTimestamp)
    {
        // No estimate is given before half a second of audio is processed or once nothing remains.
        if (processed.TotalSeconds < 0.5 || total <= processed)
        {
            return null;
        }

        // Projects the rate seen so far onto the remaining audio. 60 s processed in 30 s gives a
        // rate of 0.5, so with 300 s in total the remaining 240 s give an ETA of 120 s.
        var elapsed = _timeProvider.GetElapsedTime(startTimestamp);
        var rtf = elapsed.TotalSeconds / processed.TotalSeconds;
        var remainingAudio = Math.Max(0, (total - processed).TotalSeconds);
        return TimeSpan.FromSeconds(remainingAudio * rtf);
    }

    private static bool IsOutOfMemory(Exception ex)
    {
        // Recurses down the InnerException chain, so any wrapped OutOfMemoryException or
        // out-of-memory speech engine error at any depth matches.
        if (ex is OutOfMemoryException)
        {
            return true;
        }

        if (ex is Speech.SpeechEngineException sex && sex.IsOutOfMemory)
        {
            return true;
        }

        if (ex.InnerException is not null && IsOutOfMemory(ex.InnerException))
        {
            return true;
        }

        return false;
    }
}
