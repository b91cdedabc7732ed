/*
 * Moves one channel's audio from capture to speech segmentation. The capture side (TryWriteAudio,
 * WriteAudioAsync) and the session timer (OnTimerTick) put audio and idle items into a bounded
 * queue. RunAsync, started by Start, is the only reader and feeds each item to ChannelTimeline,
 * which calls back into this class as its ITimelineSink. Those callbacks pass samples and silence
 * to the optional dump, to the optional stored-audio writer and to SpeechSegmenter. After each
 * item, counters owned by the timeline and the segmenter are copied into Volatile fields, so
 * Snapshot can be read from another thread. CompleteQueue lets the loop finish once the queue is
 * drained, and Dispose releases the VAD and finishes both writers.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using torraVik.Core.Audio;
using torraVik.Core.Speech;

namespace torraVik.Core.Transcription;

/// <summary>
/// Воркер одного канала: очередь захвата → шкала канала → сегментатор (VAD).
/// Consumer — единственный writer своих счётчиков: состояние (таймлайн, сегментатор) трогается
/// только из него; наружу ходят потокобезопасные снимки (Volatile.Write после каждого пакета).
/// </summary>
internal sealed class ChannelWorker : IAudioSink, ITimelineSink, IDisposable
{
    /// <summary>
    /// Floor for the reported level, used for inserted silence, for empty input and for any RMS
    /// below 1e-6, so the published level never drops under −120 dBFS.
    /// </summary>
    private const double SilenceDbfs = -120;
    /// <summary>
    /// Caps how many idle items the timer may have in the queue before the consumer processes them.
    /// </summary>
    private const int MaxPendingIdle = 4;

    private readonly ISessionHost _host;
    private readonly TimeProvider _timeProvider;
    private readonly IVoiceActivityDetector _vad;
    private readonly Channel<CaptureQueueItem> _queue;
    private readonly PacketBufferPool _buffers;
    private readonly ChannelTimeline _timeline;
    private readonly SpeechSegmenter _segmenter;
    private readonly bool _live;
    /// <summary>
    /// Both writers are set to null once disabled or finished, so later sink calls skip them.
    /// </summary>
    private ChannelAudioDump? _dump;
    private OggOpusWriter? _stored;
    private readonly List<SpeechSegment> _pendingSegments = new();

    // Время прихода последнего пакета: пишет поток захвата, читает таймер — обе стороны Volatile.
    private long _lastArrival100ns;

    // Снимки для метрик (Volatile.Write — их читает поток опроса).
    private long _position, _silenceInserted, _corrections, _segmentsProduced, _forcedSplits;
    private int _discontinuities;
    /// <summary>
    /// _dropped is incremented with Interlocked from the capture side; _reportedDropped holds the
    /// total already covered by a warning the host accepted.
    /// </summary>
    private long _dropped, _reportedDropped;
    /// <summary>
    /// Idle items queued but not yet processed: the timer increments it, and the consumer, or a
    /// failed write, decrements it.
    /// </summary>
    private int _idlePending;
    private int _completed;   // happens-only-once
    private AudioSourceStatus _status = new(AudioSourceState.Starting);
    private double _rmsDbfs = SilenceDbfs;

    /// <summary>Завершение consumer-задачи канала.</summary>
    public Task Finished { get; private set; } = Task.CompletedTask;

    public ChannelWorker(AudioChannelKind channel,
        AudioSourceTiming timing,
        ISessionHost host,
        IVoiceActivityDetector vad,
        TranscriptionSessionOptions options,
        TimeProvider timeProvider,
        long origin100ns,
        ChannelAudioDump? dump,
        OggOpusWriter? storedAudio = null)
    {
        Channel = channel;
        _live = timing == AudioSourceTiming.Live;
        _host = host;
        _vad = vad;
        _timeProvider = timeProvider;
        _dump = dump;
        _stored = storedAudio;
        // Until the first packet arrives, the idle timer measures from the session origin.
        _lastArrival100ns = origin100ns;
        _buffers = new PacketBufferPool(options.Queues.CaptureQueueCapacity + 8);
        // One consumer reads, while the capture side and the timer both write, so SingleWriter is
        // off. With FullMode Wait, TryWrite returns false on a full queue and WriteAsync waits for
        // space. Turning off synchronous continuations keeps the consumer's continuation off the
        // writer's thread.
        _queue = System.Threading.Channels.Channel.CreateBounded<CaptureQueueItem>(new BoundedChannelOptions(options.Queues.CaptureQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        PrefillQueue(_queue, options.Queues.CaptureQueueCapacity);
        _segmenter = new SpeechSegmenter(channel, vad, options.Vad, OnSegment);
        // The worker passes itself as the sink, so every timeline decision comes back through the
        // ITimelineSink methods below; timeline warnings are tagged with this channel.
        _timeline = new ChannelTimeline(origin100ns, options.Timeline, this,
            (code, message) => host.PublishWarning(code, channel, message));
    }

    public AudioChannelKind Channel { get; }

    /// <summary>Живые каналы отдают сегмент в сессию сразу; офлайн — складывают, и consumer
    /// отдаёт их асинхронно после каждого пакета.</summary>
    private void OnSegment(SpeechSegment segment)
    {
        // The callback runs inside the segmenter on the consumer loop, so the offline branch only
        // collects; FlushSegmentsAsync then awaits delivery before the next item is read.
        if (_live)
        {
            _host.EnqueueSegment(segment);
        }
        else
        {
            _pendingSegments.Add(segment);
        }
    }

    /// <summary>
    /// Task.Run gets CancellationToken.None so the loop always starts; it observes abort itself and
    /// still ends through its own catch and drain.
    /// </summary>
    public void Start(CancellationToken abort)
        => Finished = Task.Run(() => RunAsync(abort), CancellationToken.None);

    /// <summary>Capture-поток больше не пишет: consumer дочитывает очередь и замолкает.</summary>
    public void CompleteQueue() => _queue.Writer.TryComplete();

    // --- сторона плеч (capture / таймер) ----------------------------------

    /// <summary>
    /// Синхронный приём пакета на потоке захвата; при неудаче пакет считается отброшенным.
    /// </summary>
    public bool TryWriteAudio(ReadOnlySpan<float> samples, long timestamp100ns, AudioPacketFlags flags)
    {
        try
        {
            // Rejected input returns false without being counted as a drop.
            if (!_host.AcceptsAudio)
            {
                return false;
            }

            // Arrival is stamped before queuing, even if the write then fails, so OnTimerTick
            // treats the capture side as active.
            Volatile.Write(ref _lastArrival100ns, AudioTimestamp.Now(_timeProvider));
            var buffer = _buffers.Rent(samples.Length);
            samples.CopyTo(buffer);
            // TryWrite never waits: on a full or completed queue it fails, and the rented buffer
            // goes back to the pool.
            if (_queue.Writer.TryWrite(new CaptureQueueItem(CaptureItemKind.Audio, buffer, samples.Length,
                    timestamp100ns, flags)))
            {
                return true;
            }

            _buffers.Return(buffer);
        }
        catch (Exception)
        {
            // Поток захвата не должен падать: пакет учитывается как отброшенный.
        }

        // Reached when the host or the queue rejects the packet, or on any exception;
        // ReportOverflowIfAny later turns this count into a warning.
        Interlocked.Increment(ref _dropped);
        return false;
    }

    /// <summary>Асинхронный приём пакета: ждёт места в очереди.</summary>
    public async ValueTask WriteAudioAsync(ReadOnlyMemory<float> samples, long timestamp100ns, AudioPacketFlags flags,
        CancellationToken cancellationToken)
    {
        if (!_host.AcceptsAudio)
        {
            return;
        }

        var buffer = _buffers.Rent(samples.Length);
        samples.Span.CopyTo(buffer);
        bool queued = false;
        // Every path that does not queue the item, including a closed queue or cancellation,
        // returns the buffer in finally. Cancellation still reaches the caller, and nothing here
        // is counted as dropped.
        try
        {
            await _queue.Writer.WriteAsync(
                new CaptureQueueItem(CaptureItemKind.Audio, buffer, samples.Length, timestamp100ns, flags),
                cancellationToken).ConfigureAwait(false);
            queued = true;
        }
        catch (ChannelClosedException)
        {
            // Очередь уже закрыта — пакет больше не нужен.
        }
        finally
        {
            if (!queued)
            {
                _buffers.Return(buffer);
            }
        }
    }

    public void ReportStatus(AudioSourceStatus status)
    {
        Volatile.Write(ref _status, status);
        _host.PublishStatus(Channel, status);
    }

    public void ReportWarning(PipelineWarningCode code, string message) => _host.PublishWarning(code, Channel, message);

    /// <summary>finished/completed callback: один автомат состояния, второй вызов — no-op.</summary>
    public void ReportCompleted(Exception? error)
    {
        // Exchange lets exactly one caller through even if several completion callbacks race.
        if (Interlocked.Exchange(ref _completed, 1) != 0)
        {
            return;   // happens-only-once: второй вызов состояние не меняет
        }

        if (error is not null)
        {
            // A failure is published as Failed status before the host learns that the channel
            // ended.
            ReportStatus(new AudioSourceStatus(AudioSourceState.Failed, Detail: error.Message));
        }

        _host.OnChannelCompleted(Channel, error);
    }

    // --- таймер сессии -----------------------------------------------------

    public void OnTimerTick(long now100ns, TimelineOptions options)
    {
        // Only live channels get idle items, and only after IdleThreshold without a packet.
        // Example: with a 1 s threshold, a tick 1.2 s after the last arrival goes on to queue an
        // idle item.
        if (!_live || now100ns - Volatile.Read(ref _lastArrival100ns) < options.IdleThreshold.Ticks)
        {
            return;
        }

        if (Volatile.Read(ref _idlePending) >= MaxPendingIdle)
        {
            return;   // в очереди уже достаточно idle-сигналов
        }

        // Incrementing before the write keeps the consumer's decrement from running ahead of it;
        // the decrement below undoes it when the queue is full or completed.
        Interlocked.Increment(ref _idlePending);
        // Idle items carry no buffer. Their time is moved back by IdleLag, so AddIdle fills
        // silence only up to that earlier point, or registers a discontinuity if the gap exceeds
        // MaxSilenceFill.
        var item = new CaptureQueueItem(CaptureItemKind.Idle, Buffer: null!, 0, now100ns - options.IdleLag.Ticks,
            AudioPacketFlags.None);
        if (!_queue.Writer.TryWrite(item))
        {
            Interlocked.Decrement(ref _idlePending);
        }
    }

    /// <summary>Сообщает о пакетах, отброшенных с прошлого принятого отчёта.</summary>
    public void ReportOverflowIfAny()
    {
        long dropped = Volatile.Read(ref _dropped);
        // Counts drops since the last accepted warning. If PublishWarning returns false,
        // _reportedDropped stays unchanged and the same drops are reported again on the next call.
        // Example: 10 already reported and 25 in total gives a warning for 15.
        long fresh = dropped - _reportedDropped;
        if (fresh > 0 && _host.PublishWarning(PipelineWarningCode.CaptureOverflow, Channel,
                $"Очередь захвата переполнена: отброшено пакетов — {fresh}; на шкале они заменены тишиной."))
        {
            _reportedDropped = dropped;
        }
    }

    /// <summary>
    /// Each field is read on its own, so the values may come from different points of the consumer
    /// loop.
    /// </summary>
    public ChannelMetrics Snapshot() => new(
        Channel,
        Volatile.Read(ref _status),
        AudioTimestamp.ToTime(Volatile.Read(ref _position)),
        Volatile.Read(ref _dropped),
        Volatile.Read(ref _silenceInserted),
        Volatile.Read(ref _corrections),
        Volatile.Read(ref _discontinuities),
        Volatile.Read(ref _rmsDbfs),
        Volatile.Read(ref _segmentsProduced),
        Volatile.Read(ref _forcedSplits));

    public void Dispose()
    {
        // Stored audio is finished before the dump is closed; failures in completing the stored
        // audio become warnings, not exceptions.
        _vad.Dispose();
        CompleteStoredAudio();
        DisposeDump();
    }

    // --- процессинг (consumer_loop) ----------------------------------------

    void ITimelineSink.Samples(ReadOnlySpan<float> samples, long startIndex)
    {
        // The level reflects only the latest block, not a running average.
        Volatile.Write(ref _rmsDbfs, RmsDbfs(samples));
        // I/O-type dump errors disable only the dump; other exceptions propagate to RunAsync and
        // are passed to the host as a fault.
        if (_dump is not null)
        {
            try
            {
                _dump.WriteSamples(samples);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                DisableDump(ex);
            }
        }

        if (_stored is not null)
        {
            // Any stored-audio failure other than OutOfMemoryException disables that writer alone;
            // the segmenter still receives the samples.
            try
            {
                _stored.WriteSamples(samples);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                DisableStoredAudio(ex);
            }
        }

        // Segmentation runs after both writers, and its exceptions are not caught here.
        _segmenter.Samples(samples, startIndex);
    }

    void ITimelineSink.Silence(int count, long startIndex)
    {
        // For silence the floor level is published directly, without computing an RMS.
        Volatile.Write(ref _rmsDbfs, SilenceDbfs);
        if (_dump is not null)
        {
            try
            {
                _dump.WriteSilence(count);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                DisableDump(ex);
            }
        }

        if (_stored is not null)
        {
            try
            {
                _stored.WriteSilence(count);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                DisableStoredAudio(ex);
            }
        }

        _segmenter.Silence(count, startIndex);
    }

    /// <summary>
    /// Only the segmenter learns of a jump; nothing is written to the dump or the stored audio for
    /// the skipped span.
    /// </summary>
    void ITimelineSink.Discontinuity(long newIndex) => _segmenter.Discontinuity(newIndex);

    private async Task RunAsync(CancellationToken abort)
    {
        try
        {
            // WaitToReadAsync returns false only once the queue is completed and empty, so every
            // queued item is processed first. TryRead drains what is already queued without
            // another await.
            while (await _queue.Reader.WaitToReadAsync(abort).ConfigureAwait(false))
            {
                while (_queue.Reader.TryRead(out var item))
                {
                    Process(item);
                    // Flushing after each item makes offline delivery hold back the next packet
                    // until the host has taken the segments.
                    await FlushSegmentsAsync(abort).ConfigureAwait(false);
                }
            }
            // Complete may emit further segments, and the final snapshot and flush publish them.
            _segmenter.Complete();
            PublishSnapshot();
            await FlushSegmentsAsync(abort).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (abort.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation ends quietly only when abort is set; any other exception, including
            // cancellation from a different token, goes to the host.
            _host.Fault(ex);
        }
        finally
        {
            // Runs on every exit, so the pooled buffers of unread items are returned.
            DrainQueueBuffers();
        }
    }

    private async ValueTask FlushSegmentsAsync(CancellationToken abort)
    {
        if (_pendingSegments.Count == 0)
        {
            return;
        }

        foreach (var segment in _pendingSegments)
        {
            await _host.EnqueueSegmentAsync(segment, abort).ConfigureAwait(false);
        }

        // The list is cleared only after every segment has been handed over.
        _pendingSegments.Clear();
    }

    /// <summary>
    /// Прогревает очередь: заполняет её до ёмкости и сразу вычищает.
    /// </summary>
    private static void PrefillQueue(Channel<CaptureQueueItem> queue, int capacity)
    {
        // Writes default items up to capacity and reads them all back, so the queue starts empty;
        // the TryWrite results are ignored.
        for (var i = 0; i < capacity; i++)
        {
            queue.Writer.TryWrite(default);
        }

        while (queue.Reader.TryRead(out _))
        {
        }
    }

    private void Process(in CaptureQueueItem item)
    {
        if (item.Kind == CaptureItemKind.Audio)
        {
            var buffer = item.Buffer;
            try
            {
                // The item's Count, not the buffer length, bounds the span passed to the timeline.
                _timeline.AddPacket(buffer.AsSpan(0, item.Count), item.Timestamp100ns, item.Flags);
            }
            finally
            {
                // The buffer returns to the pool even when the timeline throws.
                _buffers.Return(buffer);
            }
        }
        else
        {
            // Balances the increment made in OnTimerTick for this idle item.
            Interlocked.Decrement(ref _idlePending);
            _timeline.AddIdle(item.Timestamp100ns);
        }

        PublishSnapshot();
    }

    private void PublishSnapshot()
    {
        // The position is stored as a sample count; Snapshot converts it to time.
        Volatile.Write(ref _position, _timeline.WriteIndex);
        Volatile.Write(ref _silenceInserted, _timeline.SilenceSamplesInserted);
        Volatile.Write(ref _corrections, _timeline.TimelineCorrections);
        Volatile.Write(ref _discontinuities, _timeline.Discontinuities);
        Volatile.Write(ref _segmentsProduced, _segmenter.SegmentsProduced);
        Volatile.Write(ref _forcedSplits, _segmenter.ForcedSplits);
    }

    /// <summary>Закрывает очередь и возвращает в пул буферы непрочитанных пакетов.</summary>
    private void DrainQueueBuffers()
    {
        // Completing the writer first stops further writes, so the read loop below ends.
        _queue.Writer.TryComplete();
        while (_queue.Reader.TryRead(out var stale))
        {
            // Idle items have a null buffer and are skipped.
            if (stale.Buffer is not null)
            {
                _buffers.Return(stale.Buffer);
            }
        }
    }

    /// <summary>
    /// Отключает дамп при ошибке записи, не роняя захват.
    /// </summary>
    private void DisableDump(Exception error)
    {
        // The dump is closed before the warning, so later sink calls skip it.
        DisposeDump();
        _host.PublishWarning(PipelineWarningCode.OutputWriteFailed, Channel,
            "Дамп аудио канала отключён: " + error.Message);
    }

    private void DisableStoredAudio(Exception error)
    {
        // The field is cleared before Dispose, so a throwing Dispose cannot leave the writer in
        // use.
        var writer = _stored;
        _stored = null;
        try
        {
            writer?.Dispose();
        }
        catch (Exception)
        {
            // О сбое сообщает предупреждение ниже.
        }

        _host.PublishWarning(PipelineWarningCode.StoredAudioFailed, Channel,
            "Звук канала не записывается: " + error.Message);
    }

    private void CompleteStoredAudio()
    {
        var writer = _stored;
        _stored = null;
        if (writer is null)
        {
            return;
        }

        try
        {
            // If Complete fails, the writer is disposed and the failure becomes a warning;
            // OutOfMemoryException propagates instead.
            writer.Complete();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            try
            {
                writer.Dispose();
            }
            catch (Exception)
            {
                // О сбое сообщает предупреждение ниже.
            }

            _host.PublishWarning(PipelineWarningCode.StoredAudioFailed, Channel,
                "Звук канала не завершён: " + ex.Message);
        }
    }

    private void DisposeDump()
    {
        var dump = _dump;
        _dump = null;
        try
        {
            // ChannelAudioDump.Dispose writes the final WAV header; only I/O and access errors
            // become warnings here.
            dump?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _host.PublishWarning(PipelineWarningCode.OutputWriteFailed, Channel,
                "Не удалось завершить файл дампа аудио: " + ex.Message);
        }
    }

    private static double RmsDbfs(ReadOnlySpan<float> samples)
    {
        if (samples.IsEmpty)
        {
            return SilenceDbfs;
        }

        double sum = 0;
        foreach (var sample in samples)
        {
            // Squares are summed in double precision.
            sum += sample * (double)sample;
        }

        double rms = Math.Sqrt(sum / samples.Length);
        // Example: a block of constant ±0.5 gives rms 0.5 and 20·log10(0.5) ≈ −6.0 dBFS, while
        // full scale ±1.0 gives 0 dBFS. The 1e-6 cutoff matches the floor, since 20·log10(1e-6) =
        // −120.
        return rms < 1e-6 ? SilenceDbfs : Math.Max(SilenceDbfs, 20 * Math.Log10(rms));
    }
}
